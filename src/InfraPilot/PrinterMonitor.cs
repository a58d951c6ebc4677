namespace InfraPilot;

sealed class PrinterMonitor : IDisposable
{
    public PrinterOptions Options { get; private set; } = new();
    public PrinterMailOptions Mail => throw new NotImplementedException();
    public PrinterTarget[] Targets => Options.Devices ?? [];
    public bool Busy { get; private set; }
    public string LastError { get; private set; } = "";
    public bool Editing { get; set; }
    public event Action? Changed;
    public PrinterStatus? Get(string id) => throw new NotImplementedException();
    public void Save(PrinterOptions options) => throw new NotImplementedException();
    public void Start() { }
    public Task Tick(bool manual) => throw new NotImplementedException();
    public static string Tier(int? percent, int warning, int critical) => throw new NotImplementedException();
    public static bool ValidIp(string text) => throw new NotImplementedException();
    public void Dispose() { }
}
