using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using GarriBex.Desktop.Views;
using GarriBex.Infrastructure.Logging;

namespace GarriBex.Desktop;

public partial class App : Application
{
    /// <summary>Set by restart and update: the new instance or the updater must outlive this one.</summary>
    private static int _preserveSiblingProcesses;
    private static int _watchdogStarted;
    private AppServices? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            _services = new AppServices();
            await _services.InitializeAsync();
            // A saved session is restored only when the server still accepts it; the services then
            // start as after a sign-in. Otherwise the page opens on the sign-in form.
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                if (await _services.Auth.EnsureValidSessionAsync(_services.DeviceId, timeout.Token))
                    await _services.StartAuthorizedAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Auth", "Não foi possível restaurar a sessão salva; novo login necessário.", ex);
            }
            MainWindow = new WebShellWindow(_services);
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            AppLogger.Error("App", "Falha ao iniciar o GarriBex Studio.", ex);
            MessageBox.Show($"O GarriBex Studio não pôde ser iniciado.\n\n{ex.Message}", "GarriBex Studio", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        BeginForcedShutdownWatchdog();
        if (_services is not null)
        {
            // Disposal runs in a nested dispatcher frame, so its continuations and the audio
            // player's dispatcher calls still run on this thread while exit waits for it.
            var frame = new DispatcherFrame();
            _services.DisposeAsync().AsTask().ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Ends the process if shutdown has not finished 8 seconds after this call, together with the
    /// other studio processes unless restart or update asked to keep them. Only the first call
    /// starts the watchdog.
    /// </summary>
    public static void BeginForcedShutdownWatchdog()
    {
        if (Interlocked.Exchange(ref _watchdogStarted, 1) != 0) return;
        new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(8));
            AppLogger.Info("Shutdown", "O encerramento passou do limite; o processo será finalizado.");
            using var current = Process.GetCurrentProcess();
            if (Volatile.Read(ref _preserveSiblingProcesses) == 0)
                foreach (var sibling in Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != current.Id))
                    try { sibling.Kill(); } catch { }
            current.Kill();
        }) { IsBackground = true, Name = "GarriBex shutdown watchdog" }.Start();
    }

    /// <summary>
    /// Called before a restart or an update starts its process, so a forced shutdown of this one
    /// leaves the new studio instance and the updater running.
    /// </summary>
    public static void PreserveSiblingProcessesForRestartOrUpdate() => Volatile.Write(ref _preserveSiblingProcesses, 1);
}
