using System.Text.Json;

namespace InfraPilot;

// Printers read over SNMP while the program runs; settings in printers.json (communities and mail secrets DPAPI hex).
sealed class PrinterMonitor : IDisposable
{
    private static string FilePath => Path.Combine(Program.BasePath, "printers.json");
    private readonly Dictionary<string, PrinterStatus> states = [];
    private readonly Dictionary<string, HashSet<string>> mailed = [];
    private readonly System.Windows.Forms.Timer timer = new();
    private readonly CancellationTokenSource life = new();
    public PrinterOptions Options { get; private set; } = new();
    public PrinterMailOptions Mail => Options.Mail ?? new();
    public PrinterTarget[] Targets => Options.Devices ?? [];
    public bool Busy { get; private set; }
    public string LastError { get; private set; } = "";
    public bool Editing { get; set; }
    public event Action? Changed;
    public PrinterMonitor()
    {
        if (File.Exists(FilePath)) Options = JsonSerializer.Deserialize<PrinterOptions>(File.ReadAllText(FilePath)) ?? new();
        timer.Tick += async (_, _) => await Tick(false);
    }
    public PrinterStatus? Get(string id) => states.TryGetValue(id, out PrinterStatus? s) ? s : null;
    public void Save(PrinterOptions options)
    {
        Directory.CreateDirectory(Program.BasePath);
        WindowsSecrets.Text(FilePath, JsonSerializer.Serialize(options));
        Options = options;
        foreach (string id in states.Keys.Except(Targets.Select(t => t.Id)).ToArray()) { states.Remove(id); mailed.Remove(id); }
        Start();
        Changed?.Invoke();
    }
    public void Start()
    {
        timer.Stop();
        if (!Options.Enabled || life.IsCancellationRequested) return;
        timer.Interval = Options.Minutes * 60_000;
        timer.Start();
    }
    public async Task Tick(bool manual)
    {
        if (Busy || life.IsCancellationRequested || !manual && (Editing || !Options.Enabled)) return;
        Busy = true; LastError = ""; Changed?.Invoke();
        try
        {
            foreach (PrinterTarget t in Targets)
            {
                PrinterStatus? old = Get(t.Id);
                try
                {
                    PrinterReading r = await PrinterSnmp.Read(t.Host, PrinterMail.Secret(t.Community), life.Token);
                    string[] tiers = r.Supplies.Select(s => Tier(s.Percent, Options.Warning, Options.Critical)).ToArray();
                    string state = r.Alerts.Length > 0 ? "Alert drukarki" : tiers.Contains("KRYTYCZNY") ? "KRYTYCZNY" : tiers.Contains("NISKI") ? "NISKI" : "OK";
                    states[t.Id] = new(state, r, DateTime.Now, 0, old?.MailState ?? "");
                    if (Options.Enabled) states[t.Id] = states[t.Id] with { MailState = await Alert(t, r) };
                }
                catch (Exception e) when (!life.IsCancellationRequested)
                {
                    string state = e is OperationCanceledException or System.Net.Sockets.SocketException ? "Brak odpowiedzi SNMP" : "Błąd: " + e.Message;
                    int failures = (old?.Failures ?? 0) + 1;
                    states[t.Id] = new(state + " (" + failures + "×)", null, DateTime.Now, failures, old?.MailState ?? "");
                    LastError = t.Name + ": " + state;
                }
                Changed?.Invoke();
            }
        }
        catch (OperationCanceledException) { }
        finally { Busy = false; if (!life.IsCancellationRequested) Changed?.Invoke(); }
    }
    // Mails what is new since the last mail: a supply that fell to NISKI or on to KRYTYCZNY, an alert that appeared.
    private async Task<string> Alert(PrinterTarget t, PrinterReading r)
    {
        var supplies = r.Supplies.Select(s => (s, tier: Tier(s.Percent, Options.Warning, Options.Critical))).Where(x => x.tier is "NISKI" or "KRYTYCZNY")
            .Select(x => (keys: x.tier == "NISKI" ? new[] { x.s.Id + ":NISKI" } : [x.s.Id + ":NISKI", x.s.Id + ":KRYTYCZNY"], line: x.s.Name + ": " + x.s.Percent + "% (" + x.tier + ")"));
        var all = supplies.Concat(r.Alerts.Select(a => (keys: new[] { a }, line: a))).ToArray();
        HashSet<string> before = mailed.TryGetValue(t.Id, out HashSet<string>? m) ? m : [];
        string[] fresh = all.Where(x => !x.keys.All(before.Contains)).Select(x => x.line).ToArray();
        if (fresh.Length == 0) { mailed[t.Id] = [.. all.SelectMany(x => x.keys)]; return Get(t.Id)?.MailState ?? ""; }
        string to = t.To.Length > 0 ? t.To : Mail.To;
        try
        {
            await PrinterMail.Send(Mail, to, "InfraPilot | alert drukarki " + t.Name, t.Name + " (" + t.Host + ")\r\n" + r.Model + "\r\n\r\n" + string.Join("\r\n", fresh), life.Token);
            mailed[t.Id] = [.. all.SelectMany(x => x.keys)];
            return "Wysłano " + DateTime.Now.ToString("g") + " → " + to;
        }
        catch (Exception e) when (!life.IsCancellationRequested)
        {
            LastError = t.Name + ": e-mail nieudany — " + e.Message;
            return "Błąd wysyłki: " + e.Message;
        }
    }
    public static string Tier(int? percent, int warning, int critical) =>
        percent is not { } p ? "NIEZNANY" : p <= critical ? "KRYTYCZNY" : p <= warning ? "NISKI" : "OK";
    public static bool ValidIp(string text) =>
        System.Net.IPAddress.TryParse(text, out System.Net.IPAddress? a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && a.ToString() == text;
    public void Dispose() { life.Cancel(); timer.Dispose(); }
}
