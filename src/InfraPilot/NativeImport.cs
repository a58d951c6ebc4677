/*
 * Turns exported data, either vault JSON items or a CSV table, into Candidate connection profiles,
 * then lets the user choose which ones to keep in a modal checklist. Both parsers send each
 * address through Web, which accepts only http or https URLs. Csv falls back to a protocol column
 * for plain hosts. Select takes the combined arrays and returns the checked subset, so parsing and
 * choosing can be called separately.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using static InfraPilot.NativeVault;

namespace InfraPilot;

static class NativeImport
{
    private static Candidate? Web(string raw, string name, string group)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.UserInfo.Length > 0) return null;
        var address = u.GetLeftPart(UriPartial.Path);
        return new(name.Trim().Length == 0 ? u.Host : name.Trim(), address, u.Scheme.ToUpperInvariant(), u.Port, "", group, "WWW");
    }

    /// <summary>
    /// Keeps only items whose type is "1" and whose deletedDate is empty. Each item can add several
    /// candidates: one per login URI, plus one per text field (type "0") whose name matches the
    /// URL-like labels.
    /// </summary>
    public static Candidate[] FromVault(JsonArray items, string group)
    {
        if (items.Count > 20000) throw new InvalidDataException("Za dużo wpisów.");
        var result = new List<Candidate>();
        foreach (var item in items)
        {
            if (Text(item, "type") != "1" || Text(item, "deletedDate").Length > 0) continue;
            var n = Text(item, "name");
            // Captures n and group, so every address from one item shares that item's name.
            void Add(string raw)
            {
                var c = Web(raw, n, group);
                if (c != null) result.Add(c);
            }
            if (item?["login"]?["uris"] is JsonArray uris) foreach (var u in uris) Add(Text(u, "uri"));
            if (item?["fields"] is JsonArray fields)
                foreach (var f in fields) if (Text(f, "type") == "0" && Regex.IsMatch(Text(f, "name"), @"^(URL|URI|WWW|Website|Adres WWW|Panel WWW|Panel URL)$", RegexOptions.IgnoreCase)) Add(Text(f, "value"));
        }
        // Ordinal dedupe on the address keeps the first candidate seen, so a later item with the
        // same URL is dropped even if its name differs.
        return result.DistinctBy(x => x.Address, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The size check runs before any reading. The first line is read separately only to pick the
    /// delimiter: a semicolon anywhere in it selects ";", otherwise ",". TextFieldParser then
    /// reopens the file from the start.
    /// </summary>
    public static Candidate[] Csv(string path, string group)
    {
        if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new InvalidDataException("CSV przekracza 10 MB.");
        using var sr = new StreamReader(path);
        var first = sr.ReadLine() ?? throw new InvalidDataException("Pusty CSV.");
        using var p = new TextFieldParser(path) { Delimiters = new[] { first.Contains(';') ? ";" : "," }, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = true };
        var hdr = p.ReadFields() ?? throw new InvalidDataException("Brak nagłówka CSV.");
        var ret = new List<Candidate>();
        for (var rows = 0; !p.EndOfData; rows++)
        {
            // Counts data rows only, because the header was consumed above.
            if (rows >= 10000) throw new InvalidDataException("Limit 10000 wierszy.");
            var row = p.ReadFields() ?? Array.Empty<string>();
            // Header names match case-insensitively, and the leftmost matching column wins. A
            // missing column or a row shorter than the header yields "".
            string Get(string[] names) { var i = Array.FindIndex(hdr, x => names.Contains(x, StringComparer.OrdinalIgnoreCase)); return i < 0 || i >= row.Length ? "" : row[i]; }
            var raw = Get(new[] { "Host", "IP", "Address", "Hostname", "URL", "URI", "IP / DNS" });
            var name = Get(new[] { "Name", "Nazwa", "Label", "Alias" });
            var mode = Get(new[] { "Protocol", "Protokol", "Mode", "Type" }).ToUpperInvariant();
            var user = Get(new[] { "User", "Login", "Username", "Uzytkownik" });
            var rowGroup = Get(new[] { "Group", "Grupa", "Client", "Klient" }); if (rowGroup.Length == 0) rowGroup = group;
            if (raw.Length == 0) continue;
            // A URL-shaped address becomes a web candidate even if the row names another protocol.
            if (Web(raw, name, rowGroup) is { } w) { ret.Add(w); continue; }
            // Folds aliases into the stored mode names; "SSH", "SFTP" and "PASSWORD" all become
            // "Password". Rows with any other mode are skipped on the next line.
            if (mode is "SSH" or "SFTP" or "PASSWORD") mode = "Password"; else if (mode == "RUSTDESK") mode = "RustDesk"; else if (mode == "WINBOX") mode = "WinBox";
            if (mode is not ("Password" or "RustDesk" or "RDP" or "VNC" or "WinBox" or "HTTP" or "HTTPS")) continue;
            // An unparsable or empty Port falls back to the mode's default, e.g. "RDP" becomes
            // 3389. "Password" ends on 22.
            var port = int.TryParse(Get(new[] { "Port" }), out var pp) ? pp : mode == "RDP" ? 3389 : mode == "VNC" ? 5900 : mode == "RustDesk" ? 1 : mode == "WinBox" ? 8291 : mode == "HTTP" ? 80 : mode == "HTTPS" ? 443 : 22;
            var device = mode == "RDP" ? "Windows" : mode is "RustDesk" or "VNC" ? "Computer" : mode == "WinBox" ? "MikroTik" : mode is "HTTP" or "HTTPS" ? "WWW" : "Linux";
            ret.Add(new(name.Length == 0 ? raw : name, raw, mode, port, user, rowGroup, device));
        }
        return ret.ToArray();
    }

    /// <summary>
    /// Every row starts checked. Cancel or closing the dialog returns an empty array. OK returns
    /// the checked rows' candidates through their Tag.
    /// </summary>
    public static Candidate[] Select(Form owner, Candidate[] data)
    {
        using var f = new Form { Text = "Import – wybierz profile (nie zmienia serwerów ani sejfu)", Width = 950, Height = 580, StartPosition = FormStartPosition.CenterParent };
        using var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, CheckBoxes = true };
        foreach (var col in new[] { ("Nazwa", 220), ("Adres", 300), ("Protokół", 90), ("Grupa", 140) }) list.Columns.Add(col.Item1, col.Item2);
        list.BeginUpdate();
        foreach (var candidate in data) { var item = new ListViewItem(new[] { candidate.Name, candidate.Address, candidate.Mode, candidate.Group }) { Tag = candidate, Checked = true }; list.Items.Add(item); }
        list.EndUpdate();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48 };
        var all = new Button { Text = "Zaznacz wszystkie", AutoSize = true }; var none = new Button { Text = "Odznacz", AutoSize = true };
        var ok = new Button { Text = "Importuj zaznaczone", AutoSize = true, DialogResult = DialogResult.OK }; var cancel = new Button { Text = "Anuluj", AutoSize = true, DialogResult = DialogResult.Cancel };
        all.Click += (_, _) => { foreach (ListViewItem x in list.Items) x.Checked = true; }; none.Click += (_, _) => { foreach (ListViewItem x in list.Items) x.Checked = false; };
        buttons.Controls.AddRange(new Control[] { all, none, ok, cancel }); f.Controls.Add(list); f.Controls.Add(buttons); f.AcceptButton = ok; f.CancelButton = cancel;
        return f.ShowDialog(owner) == DialogResult.OK ? list.CheckedItems.Cast<ListViewItem>().Select(x => x.Tag).OfType<Candidate>().ToArray() : Array.Empty<Candidate>();
    }

    internal sealed record Candidate(string Name, string Address, string Mode, int Port, string User, string Group, string Device);
}
