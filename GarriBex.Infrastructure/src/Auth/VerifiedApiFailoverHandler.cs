/*
 * Routes HTTPS /api/v1/ requests meant for the configured primary API and moves them to a fallback
 * origin only after the fallback passes a health and identity check. SendAsync decides for each
 * request whether to pass it through, send a copy to the primary, or rewrite it onto the fallback.
 * ValidatePreviewAsync runs the check and sets the shared _usePreview flag. After that, later API
 * requests go straight to the fallback, and OriginChanged reports the new origin.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace GarriBex.Infrastructure.Auth;

public sealed class VerifiedApiFailoverHandler : DelegatingHandler
{
    public event Action<string>? OriginChanged;
    public const string PreviewOrigin = "https://preview-api.example";
    private readonly Uri _primary, _preview; private readonly SemaphoreSlim _healthGate=new(1,1); private DateTimeOffset _healthValidUntil;
    /// <summary>
    /// Volatile because concurrent requests read it without the gate; this class only ever sets it
    /// to true.
    /// </summary>
    private volatile bool _usePreview; public string ActiveOrigin => _usePreview ? _preview.GetLeftPart(UriPartial.Authority) : _primary.GetLeftPart(UriPartial.Authority);
    /// <summary>
    /// The primary origin is the configured API; the fallback must be an authorized HTTPS origin and
    /// defaults to the preview origin when none is configured.
    /// </summary>
    public VerifiedApiFailoverHandler(string primaryOrigin, string? fallbackOrigin)
    {
        _primary = new Uri(primaryOrigin.TrimEnd('/') + "/", UriKind.Absolute);
        // ValidateOrigin receives only the preview host, so a configured fallback on any other
        // host throws ArgumentException here.
        _preview = ValidateOrigin(string.IsNullOrWhiteSpace(fallbackOrigin) ? PreviewOrigin : fallbackOrigin, new Uri(PreviewOrigin).IdnHost);
        // Only connecting to a server is limited to 5 seconds, so a slow but healthy answer is not
        // taken for a dead primary; the connect timeout is told apart from the caller cancelling
        // by checking the caller's token in the catch filters.
        InnerHandler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(5) };
    }
    private static Uri ValidateOrigin(string value, params string[] allowedHosts)
    {
        // Accepts only a bare HTTPS origin on the default port, with path "/", no user info, query
        // or fragment, and an IDN host in allowedHosts; a port like 8443 or a path like /x fails.
        if(!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme!=Uri.UriSchemeHttps||!u.IsDefaultPort||u.AbsolutePath!="/"||u.UserInfo.Length!=0||u.Query.Length!=0||u.Fragment.Length!=0||!allowedHosts.Contains(u.IdnHost,StringComparer.OrdinalIgnoreCase))throw new ArgumentException("A API aceita somente as origens HTTPS GarriBex autorizadas.");
        return new Uri(u.GetLeftPart(UriPartial.Authority)+"/",UriKind.Absolute);
    }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)
    {
        var target=request.RequestUri;
        // Anything outside the versioned API on the two known hosts is sent unchanged, with no
        // failover.
        if(target is null || target.Scheme != Uri.UriSchemeHttps || !target.AbsolutePath.StartsWith("/api/v1/", StringComparison.Ordinal) || (!target.IdnHost.Equals(_primary.IdnHost, StringComparison.OrdinalIgnoreCase) && !target.IdnHost.Equals(_preview.IdnHost, StringComparison.OrdinalIgnoreCase))) return await base.SendAsync(request,cancellationToken).ConfigureAwait(false);
        // A request aimed directly at the fallback goes out only if the fallback has already
        // passed the check or passes it now; it is sent as is, not copied.
        if(target.IdnHost.Equals(_preview.IdnHost, StringComparison.OrdinalIgnoreCase)){ if(!_usePreview&&!await ValidatePreviewAsync(cancellationToken).ConfigureAwait(false))throw new HttpRequestException("O servidor de demonstração não passou pela verificação de identidade.");return await base.SendAsync(request,cancellationToken).ConfigureAwait(false);}
        if(_usePreview) return await SendCopyAsync(request,OnOrigin(_preview,target),cancellationToken).ConfigureAwait(false);
        // The primary gets a copy so the original message stays unsent and can be copied again for
        // the fallback, since one message can be sent only once.
        var primaryCopy=await CloneAsync(request,target,cancellationToken).ConfigureAwait(false);
        // Only transport failures and timeouts are caught; an HTTP error status from the primary
        // is returned as a normal response and triggers no failover.
        try{ using(primaryCopy) return await base.SendAsync(primaryCopy,cancellationToken).ConfigureAwait(false); }
        catch(HttpRequestException) when(!cancellationToken.IsCancellationRequested){ if(!await ValidatePreviewAsync(cancellationToken).ConfigureAwait(false))throw; }
        catch(TaskCanceledException) when(!cancellationToken.IsCancellationRequested){ if(!await ValidatePreviewAsync(cancellationToken).ConfigureAwait(false))throw new HttpRequestException("O servidor principal não respondeu e o endereço de demonstração não passou pela verificação."); }
        return await SendCopyAsync(request,OnOrigin(_preview,target),cancellationToken).ConfigureAwait(false);
    }
    private async Task<bool> ValidatePreviewAsync(CancellationToken cancellationToken)
    {
        if(_usePreview)return true; if(DateTimeOffset.UtcNow<_healthValidUntil)return true;
        await _healthGate.WaitAsync(cancellationToken).ConfigureAwait(false); try{
        // The fast-path test is repeated after taking the gate, because another caller may have
        // finished a check while this one waited.
        if(_usePreview||DateTimeOffset.UtcNow<_healthValidUntil)return true;
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(_preview,"/api/v1/health.php"));
        // base.SendAsync goes straight to the inner handler, so the probe is not routed back
        // through this handler's failover logic.
        using var response=await base.SendAsync(request,timeout.Token).ConfigureAwait(false);
        if(!response.IsSuccessStatusCode)return false;
        var body=await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        if(body.Length>65536)return false;
        var health=JsonDocument.Parse(body); using var _=health;
        // Every field must match: success is JSON true, the service name is fixed, host equals the
        // fallback's IDN host, officialWebsite without a trailing slash equals the fallback
        // authority, and the database and schema report ready.
        var root=health.RootElement; if(!(root.TryGetProperty("success",out var success)&&success.ValueKind==JsonValueKind.True&&Read(root,"service")=="GarriBex Studio API"&&Read(root,"host").Equals(_preview.IdnHost,StringComparison.OrdinalIgnoreCase)&&Read(root,"officialWebsite").TrimEnd('/').Equals(_preview.GetLeftPart(UriPartial.Authority),StringComparison.OrdinalIgnoreCase)&&Read(root,"database")=="connected"&&Read(root,"schema")=="ready"))return false;
        // Only a passing check changes state; a failing one sets nothing, so the next primary
        // failure probes again.
        _usePreview=true;_healthValidUntil=DateTimeOffset.UtcNow.AddMinutes(5);try{OriginChanged?.Invoke(ActiveOrigin);}catch{}return true;}
        catch(Exception ex) when(ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException){return false;}
        finally{_healthGate.Release();}
    }
    /// <summary>
    /// A missing property reads as empty, which then fails the comparisons.
    /// </summary>
    private static string Read(JsonElement root,string name)=>root.TryGetProperty(name,out var value)?value.ToString():string.Empty;
    /// <summary>
    /// For example, a requested /api/v1/items?page=2 keeps that path and query on the fallback
    /// authority.
    /// </summary>
    private static Uri OnOrigin(Uri origin,Uri requested)=>new Uri(origin.GetLeftPart(UriPartial.Authority)+requested.PathAndQuery);
    private async Task<HttpResponseMessage> SendCopyAsync(HttpRequestMessage original,Uri uri,CancellationToken ct){using var copy=await CloneAsync(original,uri,ct).ConfigureAwait(false);return await base.SendAsync(copy,ct).ConfigureAwait(false);}    
    private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage original,Uri uri,CancellationToken ct)
    {
        var copy=new HttpRequestMessage(original.Method,uri){Version=original.Version,VersionPolicy=original.VersionPolicy};
        foreach(var h in original.Headers)copy.Headers.TryAddWithoutValidation(h.Key,h.Value);
        if(original.Content is not null)
        {
            // The whole body is buffered into a byte array so each copy gets its own content;
            // large uploads are held in memory.
            var bytes=await original.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);copy.Content=new ByteArrayContent(bytes);
            foreach(var h in original.Content.Headers)copy.Content.Headers.TryAddWithoutValidation(h.Key,h.Value);
        }
        return copy;
    }
}
