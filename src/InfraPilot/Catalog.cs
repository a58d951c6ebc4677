using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace InfraPilot;

internal static class Catalog
{
    private static readonly HashSet<string> Modes = new(System.StringComparer.OrdinalIgnoreCase) { "Key", "Password", "RDP", "VNC", "WinBox", "RustDesk", "HTTP", "HTTPS" };
    public static Profile? Parse(string id, IEnumerable<string> lines)
    {
        var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            int i = line.IndexOf(':');
            if (i > 0) d[line[..i]] = line[(i + 1)..].Trim();
        }
        string Q(string k, string fallback = "") => d.TryGetValue(k, out var v) && v.Length > 0 ? v : fallback;
        string mode = Q("Mode", "Key");
        string host = Q("Host");
        string user = Q("User");
        if (!Modes.TryGetValue(mode, out var m) || !Regex.IsMatch(host, "^[A-Za-z0-9][A-Za-z0-9.:-]{0,252}$") || !int.TryParse(Q("Port"), out int port) || port is < 1 or > 65535) return null;
        mode = m;
        if ((mode is "Key" or "Password") && !Regex.IsMatch(user, "^[A-Za-z_][A-Za-z0-9_.-]{0,63}$")) return null;
        if (mode == "RDP" && !Regex.IsMatch(user, "^[A-Za-z0-9_.@\\\\-]{0,128}$")) return null;
        if (mode == "WinBox" && !Regex.IsMatch(user, "^[A-Za-z0-9_.@-]{0,128}$")) return null;
        if (mode == "RustDesk" && !Regex.IsMatch(host, "^[A-Za-z0-9][A-Za-z0-9_-]{0,127}$")) return null;
        if ((mode is "VNC" or "RustDesk") && user.Length > 0) return null;
        string url = Q("Web URL");
        if (mode is "HTTP" or "HTTPS")
        {
            if (url.Length == 0) url = mode.ToLowerInvariant() + "://" + Bracket(host) + ":" + port + "/";
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var web) ||
                !web.Scheme.Equals(mode, System.StringComparison.OrdinalIgnoreCase) ||
                !web.Host.Trim('[', ']').Equals(host, System.StringComparison.OrdinalIgnoreCase) ||
                web.Port != port || web.UserInfo.Length != 0) return null;
            url = web.GetLeftPart(System.UriPartial.Path);
        }
        string group = Q("Group");
        if (group.Length == 0)
        {
            var match = Regex.Match(Q("Name"), "^SSH - (.*?) - ");
            group = match.Success ? match.Groups[1].Value : "Inne";
        }
        var profile = new Profile(
            id, Q("Label", host), group, Q("Device", "Linux"), mode, host, port, user,
            Q("Description"), Q("Location"), Q("Public key"), Q("Key storage"),
            Q("Credential storage"), Q("Vault Login ID"), Q("RustDesk ID"), url,
            Q("Beszel URL"), Q("BravebexDesk URL"), Q("Favorite").Equals("yes", System.StringComparison.OrdinalIgnoreCase))
        {
            Platform = SshPlatform.Valid(Q("Platform"), mode, Q("Device", "Linux")),
            SerialPort = SerialConsole.ValidPort(Q("Serial port")) ? Q("Serial port") : "",
            SerialBaud = int.TryParse(Q("Serial baud"), out var sb) && SerialConsole.ValidRate(sb) ? sb : 0,
            SerialPreset = Q("Serial preset").Length <= 100 ? Q("Serial preset") : ""
        };
        return profile;
    }
    public static string Bracket(string h) => h.Contains(':') ? "[" + h + "]" : h;

    public static async Task<(Profile[] Profiles, int Skipped)> LoadAsync(string directory, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            if (!Directory.Exists(directory)) return (Array.Empty<Profile>(), 0);
            var list = new List<Profile>();
            int skipped = 0;
            foreach (string path in Directory.EnumerateFiles(directory, "*.txt", SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Length > 128 * 1024 || fi.Attributes.HasFlag(FileAttributes.ReparsePoint)) { skipped++; continue; }
                    Profile? p = Parse(path, File.ReadAllLines(path));
                    if (p != null) list.Add(p); else skipped++;
                }
                catch (IOException) { skipped++; } catch (UnauthorizedAccessException) { skipped++; }
            }
            return (list.OrderBy(p => p.Group, System.StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Name, System.StringComparer.CurrentCultureIgnoreCase).ToArray(), skipped);
        }, ct).ConfigureAwait(false);
    }
}
