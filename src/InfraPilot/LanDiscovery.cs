using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace InfraPilot;

sealed record ScanHost(string Ip, string Name, string Ports);

// TCP scan of an IPv4 range (CIDR) and Wake-on-LAN to its broadcast address.
static class LanDiscovery
{
    private static readonly int[] Ports = [21, 22, 23, 80, 443, 445, 515, 631, 3389, 8080, 8291, 9100];

    // The subnet of the first working network card (not loopback; a wider one as its /24, scans take /22 at most),
    // else a common home/office one.
    internal static string DefaultRange()
    {
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)))
            {
                uint mask = Number(a.IPv4Mask);
                int bits = 32 - (int)Math.Log(~mask + 1.0, 2);
                if (bits < 22) { bits = 24; mask = uint.MaxValue << 8; }
                if (bits < 31) return Address(Number(a.Address) & mask) + "/" + bits;
            }
        return "192.168.1.0/24";
    }

    private static (uint First, uint Last) Range(string range)
    {
        string[] p = range.Trim().Split('/');
        if (p.Length != 2 || !PrinterMonitor.ValidIp(p[0]) || !int.TryParse(p[1], out int bits) || bits is < 22 or > 32)
            throw new InvalidDataException("Podaj podsieć IPv4 w formacie CIDR, np. 192.168.1.0/24 (od /22 do /32).");
        uint mask = uint.MaxValue << (32 - bits), network = Number(IPAddress.Parse(p[0])) & mask;
        return (network, network | ~mask);
    }

    internal static async Task Scan(string range, CancellationToken ct, IProgress<ScanHost> progress)
    {
        (uint first, uint last) = Range(range);
        if (last - first > 1) { first++; last--; }
        using SemaphoreSlim gate = new(32);
        List<Task> all = [];
        for (uint n = first; n <= last && n >= first; n++)
        {
            await gate.WaitAsync(ct);
            IPAddress ip = Address(n);
            all.Add(Task.Run(async () =>
            {
                try
                {
                    bool?[] open = await Task.WhenAll(Ports.Select(port => Probe(ip, port, ct)));
                    if (open.All(x => x is null)) return;
                    string name = await Name(ip);
                    ct.ThrowIfCancellationRequested();
                    progress.Report(new(ip.ToString(), name, string.Join(", ", Ports.Where((_, i) => open[i] == true))));
                }
                finally { gate.Release(); }
            }, ct));
        }
        await Task.WhenAll(all);
    }

    // true: open; false: refused (the host is there); null: no answer.
    private static async Task<bool?> Probe(IPAddress ip, int port, CancellationToken ct)
    {
        using TcpClient c = new(AddressFamily.InterNetwork);
        Task connect = c.ConnectAsync(ip, port);
        if (await Task.WhenAny(connect, Task.Delay(800, ct)) != connect)
        {
            _ = connect.ContinueWith(t => t.Exception, TaskScheduler.Default);
            ct.ThrowIfCancellationRequested();
            return null;
        }
        try { await connect; return true; }
        catch (SocketException e) { return e.SocketErrorCode == SocketError.ConnectionRefused ? false : null; }
    }

    private static async Task<string> Name(IPAddress ip)
    {
        Task<IPHostEntry> lookup = Dns.GetHostEntryAsync(ip);
        if (await Task.WhenAny(lookup, Task.Delay(2000)) != lookup) { _ = lookup.ContinueWith(t => t.Exception, TaskScheduler.Default); return ""; }
        try { string name = (await lookup).HostName; return name == ip.ToString() ? "" : name; }
        catch (SocketException) { return ""; }
    }

    internal static async Task Wake(string range, string mac, CancellationToken ct)
    {
        if (!Regex.IsMatch(mac, "^[0-9A-Fa-f]{2}([:-]?)[0-9A-Fa-f]{2}(\\1[0-9A-Fa-f]{2}){4}$"))
            throw new InvalidDataException("Nieprawidłowy adres MAC (np. 00:11:22:AA:BB:CC).");
        byte[] address = Convert.FromHexString(mac.Replace(":", "").Replace("-", "")), packet = new byte[102];
        for (int i = 0; i < 6; i++) packet[i] = 0xFF;
        for (int i = 6; i < packet.Length; i++) packet[i] = address[(i - 6) % 6];
        ct.ThrowIfCancellationRequested();
        using UdpClient udp = new(AddressFamily.InterNetwork) { EnableBroadcast = true };
        await udp.SendAsync(packet, packet.Length, new IPEndPoint(Address(Range(range).Last), 9));
    }

    private static uint Number(IPAddress a) { byte[] b = a.GetAddressBytes(); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
    private static IPAddress Address(uint n) => new([(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n]);
}
