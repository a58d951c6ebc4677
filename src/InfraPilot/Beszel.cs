using System.Net.Http.Json;
using System.Text.Json;

namespace InfraPilot;

sealed record HostStatus(string Status, string Name, string Host, double? Cpu, double? Ram, double? Disk, long? Uptime, double? Bytes);

// The Beszel hub's REST API (PocketBase), with the account that "Status Beszel" keeps in Program.BasePath:
// beszel.json {Hub, Email} and the password as EncryptHex in beszel-password.txt.
sealed class Beszel : IDisposable
{
    internal sealed record Account(string Hub, string Email);
    internal static string AccountPath => Path.Combine(Program.BasePath, "beszel.json");
    internal static string PasswordPath => Path.Combine(Program.BasePath, "beszel-password.txt");
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    public string Hub { get; private set; } = "";

    public Beszel() => Load();

    Account? Load()
    {
        var a = File.Exists(AccountPath) ? JsonSerializer.Deserialize<Account>(File.ReadAllText(AccountPath)) : null;
        Hub = a?.Hub ?? "";
        return a;
    }

    // Systems by id with their latest info (cpu, mp = memory %, dp = disk %, u = uptime s, b = network MiB/s).
    public async Task<Dictionary<string, HostStatus>> Fetch(CancellationToken ct)
    {
        var a = Load() ?? throw new InvalidOperationException("Skonfiguruj konto Beszel (Status Beszel).");
        var api = a.Hub.TrimEnd('/') + "/api/collections/";
        using var login = await http.PostAsJsonAsync(api + "users/auth-with-password",
            new { identity = a.Email, password = WindowsSecrets.ReadHex(PasswordPath) }, ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, api + "systems/records?perPage=500");
        request.Headers.TryAddWithoutValidation("Authorization", (await Read(login, ct)).GetProperty("token").GetString());
        using var systems = await http.SendAsync(request, ct);
        var hosts = new Dictionary<string, HostStatus>();
        foreach (var s in (await Read(systems, ct)).GetProperty("items").EnumerateArray())
        {
            var info = s.GetProperty("info");
            double? N(string key) => info.ValueKind == JsonValueKind.Object && info.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
            string S(string key) => s.GetProperty(key).GetString() ?? "";
            hosts[S("id")] = new(S("status"), S("name"), S("host"), N("cpu"), N("mp"), N("dp"), (long?)N("u"), N("b"));
        }
        return hosts;
    }

    static async Task<JsonElement> Read(HttpResponseMessage response, CancellationToken ct)
    {
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>(ct);
    }

    public string? BoundId(Profile p)
    {
        var prefix = Hub.TrimEnd('/') + "/system/";
        return Hub.Length > 0 && p.BeszelUrl.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? p.BeszelUrl.Substring(prefix.Length) : null;
    }

    public void Dispose() => http.Dispose();
}
