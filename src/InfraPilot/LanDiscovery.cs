namespace InfraPilot;

sealed record ScanHost(string Ip, string Name, string Ports);

static class LanDiscovery
{
    internal static string DefaultRange() => throw new NotImplementedException();
    internal static Task Scan(string range, CancellationToken ct, IProgress<ScanHost> progress) => throw new NotImplementedException();
    internal static Task Wake(string range, string mac, CancellationToken ct) => throw new NotImplementedException();
}
