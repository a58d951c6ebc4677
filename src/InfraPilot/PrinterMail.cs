/*
 * Sends plain-text mail either through the Gmail API with OAuth or through SMTP with STARTTLS, and
 * runs the one-time browser sign-in that yields the stored refresh token. SignIn runs a loopback
 * PKCE authorization-code flow and hands back the refresh token passed through
 * WindowsSecrets.EncryptHex. Send later passes that hex string back through Secret to trade it for
 * an access token. Stored secrets are hex strings decoded by Secret just before use, and both
 * paths share the static HttpClient.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InfraPilot;

/// <summary>
/// Mode "Gmail OAuth" selects the API path and any other value selects SMTP; Password, ClientSecret
/// and RefreshToken hold hex strings that are read through Secret.
/// </summary>
internal sealed record PrinterMailOptions(
    string Mode = "SMTP",
    string Host = "",
    int Port = 587,
    string From = "",
    string To = "",
    string Login = "",
    string Password = "",
    string ClientId = "",
    string ClientSecret = "",
    string RefreshToken = "");

internal static class PrinterMail
{
    /// <summary>
    /// Shared by the token endpoint and Gmail send, so each of those requests is capped at 25
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Unpadded URL-safe Base64, e.g. 32 bytes give 44 chars with one '=', which is trimmed to 43.
    /// </summary>
    private static string Base64Url(byte[] x) =>
        Convert.ToBase64String(x).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// An empty input returns "" without calling Transform; otherwise the hex-decoded bytes are
    /// transformed, read as UTF-16, and zeroed even if decoding throws.
    /// </summary>
    internal static string Secret(string x)
    {
        if (x.Length == 0) return "";
        var p = WindowsSecrets.Transform(Convert.FromHexString(x), false);
        try { return Encoding.Unicode.GetString(p); }
        finally { CryptographicOperations.ZeroMemory(p); }
    }

    private static string Escape(string x) => Uri.EscapeDataString(x);

    /// <summary>
    /// Splitting at the first '=' lets values contain '=', pieces without '=' are dropped, and a
    /// repeated key makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Query(string value) =>
        value.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2))
            .Where(x => x.Length == 2)
            .ToDictionary(x => WebUtility.UrlDecode(x[0]), x => WebUtility.UrlDecode(x[1]));

    /// <summary>
    /// A non-success status throws with only the code; the caller owns and disposes the returned
    /// JsonDocument.
    /// </summary>
    private static async Task<JsonDocument> Token(Dictionary<string, string> data, CancellationToken ct)
    {
        using var form = new FormUrlEncodedContent(data);
        using var res = await Http.PostAsync("https://oauth2.googleapis.com/token", form, ct);
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException($"Google OAuth: HTTP {(int)res.StatusCode}. Sprawdź zgodę i konfigurację klienta.");
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Rejects any client ID without the desktop-app suffix before opening a socket or browser.
    /// </summary>
    internal static async Task<string> SignIn(string clientId, string encryptedClientSecret, CancellationToken ct)
    {
        if (!clientId.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal))
            throw new InvalidDataException("Wymagany klient OAuth typu Desktop app.");

        // Caps the whole sign-in, including the user's time in the browser, at three minutes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(3));
        var token = deadline.Token;

        // Port 0 lets the OS pick a free loopback port, which then becomes the redirect URI.
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        var redirect = $"http://127.0.0.1:{port}/";
        // The 48-byte verifier becomes 64 chars; its SHA-256 (32 bytes) becomes the 43-char S256
        // challenge.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var url = "https://accounts.google.com/o/oauth2/v2/auth?response_type=code" +
            "&client_id=" + Escape(clientId) +
            "&redirect_uri=" + Escape(redirect) +
            "&scope=" + Escape("https://www.googleapis.com/auth/gmail.send") +
            "&access_type=offline&prompt=consent&code_challenge_method=S256&code_challenge=" + challenge +
            "&state=" + state;
        using var proc = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        string code = "";
        // Each accepted connection is closed by its usings; malformed requests, other paths and
        // wrong state are skipped until a valid callback arrives.
        while (code.Length == 0)
        {
            using var connection = await server.AcceptTcpClientAsync(token);
            using var stream = connection.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
            // A client silent for 5 seconds is dropped, but once the overall deadline fires the
            // cancellation propagates instead.
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            readTimeout.CancelAfter(5000);
            string line;
            try { line = await reader.ReadLineAsync(readTimeout.Token) ?? ""; }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { continue; }
            var request = line.Split(' ');
            if (request.Length < 2 || request[0] != "GET" || !request[1].StartsWith("/?", StringComparison.Ordinal)) continue;
            // The request target is joined to the redirect base so Uri can extract its query
            // string.
            var query = Query(new Uri(redirect.TrimEnd('/') + request[1]).Query);
            if (!query.TryGetValue("state", out var returned) || returned != state) continue;
            // A callback with matching state but no code, such as a declined consent, ends sign-in
            // with an exception.
            if (!query.TryGetValue("code", out var value) || string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException("Google: zgoda anulowana.");
            code = value;
            // Content-Length 38 is the byte count of the ASCII body text.
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nConnection: close\r\nContent-Length: 38\r\n\r\nInfraPilot: return to the application.");
            await stream.WriteAsync(response, token);
        }

        // The code exchange must repeat the same redirect URI and send the verifier matching the
        // challenge.
        using var result = await Token(new() {
            ["client_id"] = clientId,
            ["client_secret"] = Secret(encryptedClientSecret),
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["redirect_uri"] = redirect,
            ["grant_type"] = "authorization_code"
        }, token);
        // A missing or empty refresh token throws, since Send cannot work without one.
        if (!result.RootElement.TryGetProperty("refresh_token", out var refreshElement) ||
            refreshElement.GetString() is not { Length: > 0 } refreshToken)
            throw new InvalidOperationException("Google nie zwrócił refresh token.");
        return WindowsSecrets.EncryptHex(refreshToken);
    }

    /// <summary>
    /// Recipients may be separated by ';' or ','; blanks are removed, and an invalid address throws
    /// from MailAddress.
    /// </summary>
    internal static async Task Send(PrinterMailOptions o, string to, string subject, string body, CancellationToken ct)
    {
        var from = new MailAddress(o.From);
        var recipients = to.Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0)
            .Select(x => new MailAddress(x)).ToArray();
        if (recipients.Length == 0) throw new InvalidDataException("Brak odbiorcy");
        if (o.Mode == "Gmail OAuth")
        {
            // Each Gmail send first trades the stored refresh token for a fresh access token.
            using var doc = await Token(new() {
                ["client_id"] = o.ClientId,
                ["client_secret"] = Secret(o.ClientSecret),
                ["refresh_token"] = Secret(o.RefreshToken),
                ["grant_type"] = "refresh_token"
            }, ct);
            var token = doc.RootElement.GetProperty("access_token").GetString()
                ?? throw new InvalidDataException("Brak access token");
            // The subject is an RFC 2047 UTF-8 Base64 word and the body is Base64 wrapped at 76
            // chars, so non-ASCII text survives.
            var mime = "From: " + from.Address + "\r\nTo: " + string.Join(", ", recipients.Select(x => x.Address)) +
                "\r\nSubject: =?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(subject)) +
                "?=\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8" +
                "\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(body), Base64FormattingOptions.InsertLineBreaks);
            using var req = new HttpRequestMessage(HttpMethod.Post,
                "https://gmail.googleapis.com/gmail/v1/users/me/messages/send") {
                Content = JsonContent.Create(new { raw = Base64Url(Encoding.UTF8.GetBytes(mime)) })
            };
            req.Headers.Authorization = new("Bearer", token);
            using var response = await Http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Gmail API: HTTP " + (int)response.StatusCode);
            return;
        }

        // SmtpClient with EnableSsl negotiates STARTTLS, so implicit-TLS port 465 is refused up
        // front.
        if (o.Port == 465)
            throw new InvalidDataException("SMTP: użyj portu STARTTLS 587 lub 25, nie 465.");
        using var msg = new MailMessage { From = from, Subject = subject, Body = body, SubjectEncoding = Encoding.UTF8, BodyEncoding = Encoding.UTF8 };
        foreach (var x in recipients) msg.To.Add(x);
        using var smtp = new SmtpClient(o.Host, o.Port) { EnableSsl = true, UseDefaultCredentials = false, DeliveryMethod = SmtpDeliveryMethod.Network };
        if (o.Login.Length > 0) smtp.Credentials = new NetworkCredential(o.Login, Secret(o.Password));
        // Limits the SMTP send to 25 seconds while still honouring the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(25_000);
        await smtp.SendMailAsync(msg, deadline.Token);
    }
}
