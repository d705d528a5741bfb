/*
 * Takes the plan file path given after --plan and opens the updater window for it, or shows an
 * error and exits with code 2.
 */
using System;
using System.IO;
using System.Windows;

namespace GarriBex.Updater;

public partial class App
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string plan = "";
        // Stops before the last argument so i + 1 stays in range.
        for (int i = 0; i < e.Args.Length - 1; i++)
            if (string.Equals(e.Args[i], "--plan", StringComparison.OrdinalIgnoreCase)) plan = e.Args[i + 1];
        if (string.IsNullOrWhiteSpace(plan) || !File.Exists(plan))
        {
            MessageBox.Show("O plano de atualização não foi encontrado.", "GarriBex Updater", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }
        MainWindow = new UpdaterWindow(plan);
        MainWindow.Show();
    }
}
