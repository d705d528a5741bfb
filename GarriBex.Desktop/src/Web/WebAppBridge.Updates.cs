/*
 * Checks for application updates and hands an available update to an external updater, after which
 * the app shuts itself down.
 */
using GarriBex.Core.Models;
using GarriBex.Core.Updates;

namespace GarriBex.Desktop.Web;

public sealed partial class WebAppBridge : IDisposable
{
    /// <summary>
    /// force is passed straight to the update service, and the result is flattened into plain
    /// fields.
    /// </summary>
    private async Task<object> CheckUpdatesAsync(bool force)
    {
        var info=await _services.Updates.CheckAsync(_services.Settings.AppVersion,force);
        return new{success=info.Success,available=info.Available,currentVersion=info.CurrentVersion,version=info.Version,channel=info.Channel,required=info.Required,title=info.Title,changelog=info.Changelog,downloadUrl=info.DownloadUrl,sha256=info.Sha256,sizeBytes=info.SizeBytes,publishedAt=info.PublishedAt,message=info.Message};
    }

    private object InstallUpdate()
    {
        // This uses the last check result instead of checking again, so a check must have found an
        // update first.
        var info=_services.Updates.Last;
        if(!info.Available)throw new InvalidOperationException("Nenhuma atualização disponível. Verifique novamente.");
        App.PreserveSiblingProcessesForRestartOrUpdate();
        var target=_services.Updates.LaunchUpdater(info,_services.Settings.AppVersion);
        // Shutdown runs on the UI dispatcher after a 600 ms delay, so this method returns its
        // response first. Any exception during shutdown is ignored.
        _= Task.Run(async()=>{await Task.Delay(600);try{System.Windows.Application.Current.Dispatcher.Invoke(()=>System.Windows.Application.Current.Shutdown());}catch{}});
        return new{started=true,required=info.Required,version=info.Version,target,message="Updater iniciado. O Studio será fechado para substituir os arquivos com segurança."};
    }
}
