/*
 * Loads connection profiles from a directory of text files made of "Key: value" lines, validating
 * each against rules for its connection mode. LoadAsync scans the directory on a worker thread and
 * passes each file's lines to Parse. Parse returns null for any invalid profile, and LoadAsync
 * counts those as skipped. Bracket is used by Parse to build default web URLs.
 */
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
    private static readonly HashSet<string> Modes = new(StringComparer.OrdinalIgnoreCase) { "Key", "Password", "RDP", "VNC", "WinBox", "RustDesk", "HTTP", "HTTPS" };
    public static Profile? Parse(string id, IEnumerable<string> lines)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            int i = line.IndexOf(':');
            // Splits at the first colon, so values such as URLs keep their own colons; a repeated
            // key overwrites earlier ones, and lines without a key are ignored.
            if (i > 0) d[line[..i]] = line[(i + 1)..].Trim();
        }
        // Empty values count as absent, so the fallback applies to them too.
        string Field(string k, string fallback = "") => d.TryGetValue(k, out var v) && v.Length > 0 ? v : fallback;
        string mode = Field("Mode", "Key");
        string host = Field("Host");
        string user = Field("User");
        // Port has no fallback, so a file without a valid Port always fails; colons are allowed in
        // Host for IPv6 literals.
        if (!Modes.TryGetValue(mode, out var m) || !Regex.IsMatch(host, "^[A-Za-z0-9][A-Za-z0-9.:-]{0,252}$") || !int.TryParse(Field("Port"), out int port) || port is < 1 or > 65535) return null;
        mode = m;
        if ((mode is "Key" or "Password") && !Regex.IsMatch(user, "^[A-Za-z_][A-Za-z0-9_.-]{0,63}$")) return null;
        if (mode == "RDP" && !Regex.IsMatch(user, "^[A-Za-z0-9_.@\\\\-]{0,128}$")) return null;
        if (mode == "WinBox" && !Regex.IsMatch(user, "^[A-Za-z0-9_.@-]{0,128}$")) return null;
        if (mode == "RustDesk" && !Regex.IsMatch(host, "^[A-Za-z0-9][A-Za-z0-9_-]{0,127}$")) return null;
        // VNC and RustDesk profiles must leave User empty.
        if ((mode is "VNC" or "RustDesk") && user.Length > 0) return null;
        string url = Field("Web URL");
        if (mode is "HTTP" or "HTTPS")
        {
            if (url.Length == 0) url = mode.ToLowerInvariant() + "://" + Bracket(host) + ":" + port + "/";
            // Uri keeps IPv6 hosts bracketed, so the brackets are trimmed before comparing with
            // Host; embedded credentials are rejected.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var web) ||
                !web.Scheme.Equals(mode, StringComparison.OrdinalIgnoreCase) ||
                !web.Host.Trim('[', ']').Equals(host, StringComparison.OrdinalIgnoreCase) ||
                web.Port != port || web.UserInfo.Length != 0) return null;
            // Drops any query string and fragment.
            url = web.GetLeftPart(UriPartial.Path);
        }
        string group = Field("Group");
        if (group.Length == 0)
        {
            // A Name of "SSH - Office - web01" yields group "Office"; otherwise the group falls
            // back to "Inne".
            var match = Regex.Match(Field("Name"), "^SSH - (.*?) - ");
            group = match.Success ? match.Groups[1].Value : "Inne";
        }
        return new Profile(
            id, Field("Label", host), group, Field("Device", "Linux"), mode, host, port, user,
            Field("Description"), Field("Location"), Field("Public key"), Field("Key storage"),
            Field("Credential storage"), Field("Vault Login ID"), Field("RustDesk ID"), url,
            Field("Beszel URL"), Field("BravebexDesk URL"), Field("Favorite").Equals("yes", StringComparison.OrdinalIgnoreCase))
        {
            Platform = SshPlatform.Valid(Field("Platform"), mode, Field("Device", "Linux")),
            SerialPort = SerialConsole.ValidPort(Field("Serial port")) ? Field("Serial port") : "",
            SerialBaud = int.TryParse(Field("Serial baud"), out var sb) && SerialConsole.ValidRate(sb) ? sb : 0,
            SerialPreset = Field("Serial preset").Length <= 100 ? Field("Serial preset") : ""
        };
    }
    /// <summary>
    /// Any colon is taken to mean an IPv6 address.
    /// </summary>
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
                // Checked once per file; cancelling throws out of the task instead of returning
                // partial results.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var fi = new FileInfo(path);
                    // Files over 128 KiB and reparse points are skipped unread.
                    if (fi.Length > 128 * 1024 || fi.Attributes.HasFlag(FileAttributes.ReparsePoint)) { skipped++; continue; }
                    Profile? p = Parse(path, File.ReadAllLines(path));
                    if (p != null) list.Add(p); else skipped++;
                }
                catch (IOException) { skipped++; } catch (UnauthorizedAccessException) { skipped++; }
            }
            // Sorted by Group, then Name, ignoring case under the current culture.
            return (list.OrderBy(p => p.Group, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(), skipped);
        }, ct).ConfigureAwait(false);
    }
}
