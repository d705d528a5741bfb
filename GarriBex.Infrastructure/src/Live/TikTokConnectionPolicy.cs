using System.Text.RegularExpressions;

namespace GarriBex.Infrastructure.Live;

/// <summary>
/// Normaliza a entrada do streamer e decide quais falhas merecem uma nova tentativa.
/// A biblioteca pública da TikTokLiveSharp encapsula várias exceções no agregador interno.
/// </summary>
public static class TikTokConnectionPolicy
{
    public static string NormalizeUsername(string input)
    {
        var value = (input ?? "").Trim();
        // Only the www form without a scheme is upgraded to a link; "tiktok.com/@x" stays as text
        // and later fails the username regex because of the slash.
        if (value.StartsWith("www.tiktok.com/", StringComparison.OrdinalIgnoreCase)) value = "https://" + value;

        if (value.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                uri.Scheme != "https" ||
                (!uri.Host.Equals("tiktok.com", StringComparison.OrdinalIgnoreCase) &&
                 !uri.Host.Equals("www.tiktok.com", StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Use o @usuário ou o link https://www.tiktok.com/@usuario/live. Não envie links encurtados.");
            var parts = uri.AbsolutePath.Trim('/').Split('/');
            if (parts.Length < 1 || parts.Length > 2 || !parts[0].StartsWith('@') ||
                (parts.Length == 2 && parts[1] != "live"))
                throw new ArgumentException("Copie o link do perfil ou da LIVE, não um vídeo ou nome de exibição.");
            // Percent-escapes are decoded before the regex check, so escaped characters are
            // validated in their real form.
            value = Uri.UnescapeDataString(parts[0]);
        }

        // TrimStart removes every leading '@', so "@@foo" becomes "foo".
        value = value.TrimStart('@');
        // Accepts 1 to 24 characters whose first character is not a dot, and the value must not
        // end with a dot.
        if (!Regex.IsMatch(value, "^[A-Za-z0-9_][A-Za-z0-9_.]{0,23}$", RegexOptions.CultureInvariant) ||
            value.EndsWith('.'))
            throw new ArgumentException("Informe o @usuário do TikTok (letras, números, ponto ou sublinhado), não o nome de exibição.");

        // Lowercasing makes "Foo" and "foo" the same username.
        return value.ToLowerInvariant();
    }

    public static Exception Unwrap(Exception error)
    {
        // Flatten collapses nested aggregates; an aggregate with zero or several inner errors is
        // returned unchanged.
        while (error is AggregateException aggregate && aggregate.Flatten().InnerExceptions.Count == 1)
            error = aggregate.Flatten().InnerExceptions[0];
        return error;
    }

    // Internal/private exceptions are checked by name because they are not part
    // of the documented public contract and intentionally provide no strong Type.
    public static bool CanRetryRoom(Exception error)
    {
        error = Unwrap(error);
        var type = error.GetType().Name;
        // Matches by type name and by message text, after unwrapping, so wrapped errors are still
        // recognized.
        return type is "LiveNotFoundException" or "FailedFetchRoomInfoException" ||
               error.Message.Contains("LiveStream for HostID could not be found", StringComparison.OrdinalIgnoreCase) ||
               error.Message.Contains("Could not find RoomId", StringComparison.OrdinalIgnoreCase);
    }

    public static string Explain(Exception error)
    {
        error = Unwrap(error);
        // ArgumentException text is returned as is, which is how NormalizeUsername's messages
        // reach the user.
        if (error is ArgumentException) return error.Message;
        if (error is TimeoutException or TaskCanceledException)
            return "O TikTok demorou para confirmar a conexão. Verifique sua rede e tente novamente com a LIVE aberta.";
        if (CanRetryRoom(error))
            return "Não foi possível confirmar essa LIVE. Confira o @ e abra a transmissão no navegador. Uma resposta limitada do TikTok também pode causar isso; não significa necessariamente que sua conta está offline.";
        // This check runs before the HttpRequestException check, so an HTTP error mentioning 429
        // or "rate" (case-insensitive substring) gets the rate-limit message.
        if (error.Message.Contains("429") || error.Message.Contains("rate", StringComparison.OrdinalIgnoreCase))
            return "O TikTok limitou as tentativas. Aguarde antes de tentar novamente; evite clicar repetidamente em conectar.";
        if (error is HttpRequestException)
            return "Falha de rede ao acessar o TikTok. Verifique sua conexão e se a LIVE abre no navegador.";
        return "O conector TikTok não confirmou a conexão. Confira se a LIVE abre no navegador e tente novamente. O diagnóstico técnico foi registrado localmente.";
    }
}
