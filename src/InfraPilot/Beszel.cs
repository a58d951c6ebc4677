namespace InfraPilot;

sealed record HostStatus(string Status, string Name, string Host, double? Cpu, double? Ram, double? Disk, long? Uptime, double? Bytes);

sealed class Beszel : IDisposable
{
    public string Hub { get; private set; } = "";
    public Task<Dictionary<string, HostStatus>> Fetch(CancellationToken ct) => throw new NotImplementedException();
    public string? BoundId(Profile p) => throw new NotImplementedException();
    public void Dispose() { }
}
