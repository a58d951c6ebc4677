/*
 * Keeps display names in step between local profile files and the entries of one numbered address
 * book on a remote HTTPS API, pairing them by a numeric ID. Settings are stored in an encrypted
 * file. Run downloads the whole peer list once and pairs each eligible profile with exactly one
 * peer. For each pair, Decide compares both names with a stored per-ID baseline and chooses to
 * pull (rename the local file), push (PUT a new alias) or leave the pair as a conflict. After each
 * applied change the baseline records the agreed name, so a later edit on only one side can be
 * told apart from edits on both. Find and Resolve settle one conflict on the user's choice, and
 * ResetBaseline discards the stored state.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
namespace InfraPilot;

internal static class BravebexSync
{
    /// <summary>
    /// Conflict covers three cases: both sides changed, no usable baseline, or a name that fails
    /// ValidName.
    /// </summary>
    internal enum Direction { Same, Pull, Push, Conflict }

    private static string ConfigPath =>
        Path.Combine(Program.BasePath, "bravebex-sync.dpapi");
    /// <summary>
    /// Each URL and book pair gets its own state file, named from a hash of "url|book", so
    /// switching books never reuses old baselines.
    /// </summary>
    private static string StatePath(Settings s) =>
        Path.Combine(Program.BasePath, "bravebex-sync-" +
                     WindowsSecrets.Hash(s.Url + "|" + s.Book) + ".json");

    /// <summary>
    /// Accepts 1 to 200 characters, with no leading or trailing whitespace and no control
    /// characters. Decide turns any failing name into a conflict, so such a name is never copied to
    /// the other side.
    /// </summary>
    private static bool ValidName(string s) =>
        s is { Length: > 0 and <= 200 } &&
        s == s.Trim() && !s.Any(char.IsControl);

    internal sealed record Settings(
        string Url, string Book, string Token, bool Automatic);

    private static string BaseUrl(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u) ||
            u.Scheme != "https" || u.UserInfo.Length > 0 ||
            u.Query.Length > 0 || u.Fragment.Length > 0 ||
            u.AbsolutePath != "/")
            throw new InvalidDataException(
                "Podaj adres główny HTTPS BravebexDesk, bez ścieżki i parametrów.");
        return u.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// A profile in this mode with an empty RustId falls back to its Host.
    /// </summary>
    private static string RustId(Profile p) =>
        p.RustId.Length == 0 && p.Mode == "RustDesk" ? p.Host : p.RustId;

    /// <summary>
    /// A profile takes part only if its ID is 1 to 32 digits, its Host equals that ID, and its
    /// stored address normalises to the configured Url. A malformed address excludes the profile
    /// rather than failing the run.
    /// </summary>
    private static bool Matches(Profile p, Settings s)
    {
        if (p.Mode != "RustDesk" || !Regex.IsMatch(RustId(p), "^[0-9]{1,32}$") ||
            p.Host != RustId(p)) return false;
        try { return BaseUrl(p.BravebexUrl) == s.Url; }
        catch (InvalidDataException) { return false; }
    }
    /// <summary>
    /// Url must already be in normalised form, so a config edited to include a path is rejected.
    /// Book is 1 to 18 digits with no leading zero, and the token must have the cdk_ prefix.
    /// </summary>
    private static bool Valid(Settings s) => BaseUrl(s.Url) == s.Url &&
        Regex.IsMatch(s.Book, "^[1-9][0-9]{0,17}$") &&
        Regex.IsMatch(s.Token, "^cdk_[A-Za-z0-9_.-]{1,500}$");

    /// <summary>
    /// Returns null only when no config file exists. A file that exists but cannot be read or fails
    /// validation throws, so it is never treated as unconfigured.
    /// </summary>
    internal static Settings? Load()
    {
        if (!File.Exists(ConfigPath)) return null;
        var s = System.Text.Json.JsonSerializer.Deserialize<Settings>(
            WindowsSecrets.ReadHex(ConfigPath));
        if (s == null || !Valid(s))
            throw new InvalidDataException(
                "Nieprawidłowe ustawienia synchronizacji BravebexDesk.");
        return s;
    }

    /// <summary>
    /// Shows a modal dialog and writes the settings when Save succeeds. Returns the new settings
    /// after a save, or null if the dialog is cancelled.
    /// </summary>
    internal static Settings? Configure(Form owner)
    {
        var old = Load();
        using var f = new Form
        {
            Text = "Synchronizacja nazw RustDesk / BravebexDesk",
            ClientSize = new(650, 285),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, Font = owner.Font
        };
        TextBox AddField(string caption, string value, int y, bool secret = false)
        { f.Controls.Add(new Label {
            Text = caption, Location = new(16, y + 3), Size = new(165, 25)});
            var t = new TextBox { Text = value, Location = new(185, y),
                Size = new(445, 27), UseSystemPasswordChar = secret };
            f.Controls.Add(t); return t;
        }
        var url = AddField("Adres HTTPS", old?.Url ?? "https://desk.example", 16);
        var book = AddField("Numer książki adresowej", old?.Book ?? "", 52);
        // The token box always starts empty, so the stored token is never shown.
        var token = AddField("Token API (Manage)", "", 88, true);
        token.PlaceholderText = old == null ? "cdk_..." :
            "Puste = zachowaj token dla tego samego adresu i książki";
        var auto = new CheckBox { Text =
            "Synchronizuj automatycznie co 60 sekund",
            Checked = old?.Automatic == true, Location = new(185, 125),
            AutoSize = true };
        f.Controls.Add(auto);
        f.Controls.Add(new Label { Text =
            "Tylko istniejące profile RustDesk powiązane z tym panelem.\r\n" +
            "Różnice przy pierwszym połączeniu i konflikty rozwiąż w karcie urządzenia.\r\n" +
            "Zmieniane są wyłącznie nazwy w wybranej książce adresowej.",
            Location = new(16, 157), Size = new(620, 72) });
        var save = new Button { Text = "Zapisz", Location = new(395, 240),
            Size = new(110, 32) };
        var cancel = new Button { Text = "Anuluj", DialogResult =
            DialogResult.Cancel, Location = new(515, 240), Size = new(110, 32) };
        f.Controls.Add(save); f.Controls.Add(cancel);
        f.CancelButton = cancel; f.AcceptButton = save;
        Settings? saved = null;
        save.Click += (_, _) => { try {
            var u = BaseUrl(url.Text);
            var b = book.Text.Trim();
            var t = token.Text.Trim();
            // An empty token reuses the old one only when both URL and book are unchanged, so a
            // stored token is never sent to a different address or book.
            if (t.Length == 0 && old?.Url == u && old.Book == b)
                t = old.Token;
            var next = new Settings(u, b, t, auto.Checked);
            if (!Valid(next)) throw new InvalidDataException(
                "Podaj numer książki i token cdk_ z uprawnieniami Address books: Manage (rw).");
            // The file is written only after Valid passes. Any exception shows a message, and the
            // dialog stays open because DialogResult is set only as the last step.
            Directory.CreateDirectory(Program.BasePath);
            WindowsSecrets.Text(ConfigPath, WindowsSecrets.EncryptHex(
                System.Text.Json.JsonSerializer.Serialize(next)));
            saved = next; f.DialogResult = DialogResult.OK;
        } catch (Exception x) {
            MessageBox.Show(f, x.Message, "BravebexDesk"); } };
        // Clears the token text however the dialog ends.
        try { return f.ShowDialog(owner) == DialogResult.OK ?
            saved : null; }
        finally { token.Clear(); }
    }

    /// <summary>
    /// Name prefers a non-blank alias, then the hostname, then the ID. Value equality of the record
    /// lets Push and Resolve detect any field changed since the list was read.
    /// </summary>
    internal sealed record Peer(
        long Id, string RustId, string Alias, string Hostname)
    { public string Name => !string.IsNullOrWhiteSpace(Alias) ? Alias :
        !string.IsNullOrWhiteSpace(Hostname) ? Hostname : RustId; }
    /// <summary>
    /// Holds the last name both sides agreed on for one profile and peer. Local and Remote are
    /// always written equal.
    /// </summary>
    internal sealed record Baseline(
        string ProfileId, long PeerId, string Local, string Remote);
    internal sealed record Result(int Pulled, int Pushed,
        int Conflicts, int Matched, int Skipped, int Deferred);

    /// <summary>
    /// Example with baseline A/A: local B and remote A gives Push; local A and remote B gives Pull;
    /// local B and remote C gives Conflict. Different names with no baseline also give Conflict.
    /// </summary>
    internal static Direction Decide(string local, string remote,
        Baseline? last)
    {
        if (!ValidName(local) || !ValidName(remote))
            return Direction.Conflict;
        if (local == remote) return Direction.Same;
        if (last == null) return Direction.Conflict;
        bool localChanged = local != last.Local;
        bool remoteChanged = remote != last.Remote;
        if (localChanged && !remoteChanged) return Direction.Push;
        if (remoteChanged && !localChanged) return Direction.Pull;
        return Direction.Conflict;
    }

    private static HttpClient Client(Settings s)
    {
        // Redirects are disabled, so the bearer token is sent only to the configured host. Each
        // request times out after 15 seconds.
        var h = new HttpClientHandler { AllowAutoRedirect = false };
        return new HttpClient(h) { BaseAddress = new(s.Url + "/"),
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestHeaders = { Authorization =
                new("Bearer", s.Token), Accept = { new(
                    "application/json") } } };
    }

    /// <summary>
    /// Sends an optional {"alias": ...} body. A success status is required, and the JSON envelope
    /// must have a numeric code of 0 and a data member. The data element is cloned because the
    /// parsed document is disposed on return.
    /// </summary>
    private static async Task<System.Text.Json.JsonElement> Data(
        HttpClient c, HttpMethod method, string path, string? alias,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (alias != null)
            req.Content = System.Net.Http.Json.JsonContent.Create(new { alias });
        using var res = await c.SendAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
            throw new IOException("BravebexDesk: HTTP " + (int)res.StatusCode +
                ". Sprawdź token, uprawnienia i książkę.");
        using var stream = await res.Content.ReadAsStreamAsync(ct)
            .ConfigureAwait(false);
        using var doc = await System.Text.Json.JsonDocument
            .ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("code", out var code) ||
            code.ValueKind != System.Text.Json.JsonValueKind.Number ||
            code.GetInt32() != 0 ||
            !root.TryGetProperty("data", out var data))
            throw new InvalidDataException(
                "Nieprawidłowa odpowiedź API BravebexDesk.");
        return data.Clone();
    }
    /// <summary>
    /// A missing or non-string property reads as an empty string.
    /// </summary>
    private static string StringField(System.Text.Json.JsonElement e,
        string key) => e.TryGetProperty(key, out var v) &&
        v.ValueKind == System.Text.Json.JsonValueKind.String ?
        v.GetString() ?? "" : "";
    private static Peer ParsePeer(System.Text.Json.JsonElement e)
    {
        // Every entry needs a positive integer id, and one bad entry fails the whole list.
        if (!e.TryGetProperty("id", out var id) ||
            !id.TryGetInt64(out var pid) || pid <= 0)
            throw new InvalidDataException(
                "Brak identyfikatora wpisu w książce BravebexDesk.");
        return new Peer(pid, StringField(e, "rustdesk_id"),
            StringField(e, "alias"), StringField(e, "hostname"));
    }
    private static string PathFor(Settings s) =>
        "api/v1/address-books/" + s.Book + "/peers";
    /// <summary>
    /// Reads the entire book in a single GET and rejects anything other than an array of at most
    /// 10000 entries.
    /// </summary>
    private static async Task<Peer[]> Peers(HttpClient c, Settings s,
        CancellationToken ct)
    {
        var data = await Data(c, HttpMethod.Get, PathFor(s), null, ct)
            .ConfigureAwait(false);
        if (data.ValueKind != System.Text.Json.JsonValueKind.Array ||
            data.GetArrayLength() > 10000)
            throw new InvalidDataException(
                "Nieprawidłowa lista wpisów książki.");
        return data.EnumerateArray().Select(ParsePeer).ToArray();
    }

    private static Dictionary<string, Baseline> State(Settings s)
    {
        var path = StatePath(s);
        // A missing file gives an empty map. A file that deserialises to null throws rather than
        // silently resetting the baselines.
        return File.Exists(path) ?
            System.Text.Json.JsonSerializer.Deserialize<Dictionary<string,
                Baseline>>(File.ReadAllText(path)) ?? throw new
                InvalidDataException("Nieprawidłowy stan synchronizacji.") :
            new(StringComparer.Ordinal);
    }
    private static void Save(Settings s, Dictionary<string, Baseline> map) =>
        WindowsSecrets.Text(StatePath(s),
            System.Text.Json.JsonSerializer.Serialize(map));
    /// <summary>
    /// A baseline counts only if it was recorded for this same profile file and this same peer id.
    /// Otherwise the result is null, so differing names become a conflict.
    /// </summary>
    private static Baseline? Last(Dictionary<string, Baseline> map,
        Profile p, Peer peer) => map.TryGetValue(peer.RustId, out var b) &&
        b.ProfileId == p.Id && b.PeerId == peer.Id ? b : null;

    /// <summary>
    /// Re-reads the list and requires exactly one entry with this ID that still equals the peer Run
    /// compared. It then PUTs the alias and checks that the echoed entry keeps the same id and ID
    /// and carries the new alias.
    /// </summary>
    private static async Task Push(HttpClient c, Settings s, Peer old,
        string name, CancellationToken ct)
    {
        var current = (await Peers(c, s, ct).ConfigureAwait(false))
            .Where(x => x.RustId == old.RustId).ToArray();
        if (current.Length != 1 || current[0] != old)
            throw new IOException(
                "Nazwa w BravebexDesk zmieniła się podczas synchronizacji. Ponów.");
        var updated = ParsePeer(await Data(c, HttpMethod.Put,
            PathFor(s) + "/" + old.Id, name, ct).ConfigureAwait(false));
        if (updated.Id != old.Id || updated.RustId != old.RustId ||
            updated.Alias != name)
            throw new IOException("BravebexDesk nie potwierdził zmiany nazwy.");
    }

    /// <summary>
    /// Deleting the state makes every pair with differing names a conflict on the next run.
    /// </summary>
    internal static void ResetBaseline()
    {
        var s = Load();
        if (s == null) return;
        var path = StatePath(s);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// The profile must be a .txt file directly inside directory, with no reparse point on the
    /// file, the directory or any ancestor, and at most 131072 bytes. Re-parsing its lines must
    /// give a profile equal to p, which shows the file has not changed since it was listed.
    /// </summary>
    private static Profile EnsureCurrent(string directory, Profile p)
    {
        string full = Path.GetFullPath(p.Id);
        if (!string.Equals(Path.GetDirectoryName(full),
            Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase) ||
            !full.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Profil poza katalogiem.");
        for (var d = new DirectoryInfo(directory); d != null; d = d.Parent)
            if (d.Exists && d.Attributes.HasFlag(
                FileAttributes.ReparsePoint))
                throw new IOException("Katalog zawiera dowiązanie.");
        var file = new FileInfo(full);
        if (!file.Exists || file.Length > 131072 ||
            file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Nieprawidłowy plik profilu.");
        if (Catalog.Parse(p.Id, File.ReadAllLines(p.Id)) != p)
            throw new IOException(
                "Profil zmienił się. Ponów synchronizację.");
        return p;
    }

    internal static async Task<Result> Run(Settings s, string directory,
        Profile[] profiles, CancellationToken ct)
    {
        if (!Valid(s)) throw new InvalidDataException(
            "Nieprawidłowe ustawienia BravebexDesk.");
        using var c = Client(s);
        var peers = await Peers(c, s, ct).ConfigureAwait(false);
        // Lookups keep every duplicate ID on both sides, so ambiguous pairings can be counted
        // instead of merged.
        var byRustId = peers.ToLookup(x => x.RustId, StringComparer.Ordinal);
        var groups = profiles.Where(p => Matches(p, s))
            .ToLookup(RustId, StringComparer.Ordinal);
        var state = State(s);
        int pulled = 0, pushed = 0, conflicts = 0, matched = 0,
            skipped = 0, deferred = 0;
        bool changed = false;
        foreach (var g in groups)
        {
            ct.ThrowIfCancellationRequested();
            var peerList = byRustId[g.Key].ToArray();
            // An ID held by several profiles or several peers is skipped, and so is a profile that
            // has no peer.
            if (g.Count() != 1 || peerList.Length != 1) { skipped++; continue; }
            var p = g.Single();
            var peer = peerList[0];
            matched++;
            var direction = Decide(p.Name, peer.Name, Last(state, p, peer));
            if (direction == Direction.Conflict) { conflicts++; continue; }
            // At most 5 pushes run per pass. Later pushes are only counted as deferred and wait
            // for the next run, while pulls have no limit.
            if (direction == Direction.Push && pushed >= 5)
                { deferred++; continue; }
            if (direction == Direction.Pull)
            {
                EnsureCurrent(directory, p);
                NativeCatalog.Rename(directory, p, peer.Name); pulled++;
            }
            else if (direction == Direction.Push)
            {
                EnsureCurrent(directory, p);
                await Push(c, s, peer, p.Name, ct).ConfigureAwait(false);
                pushed++;
            }
            // After a pull both sides carry the peer name, and otherwise the local name, so the
            // baseline can store one value for both.
            string name = direction == Direction.Pull ? peer.Name : p.Name;
            var next = new Baseline(p.Id, peer.Id, name, name);
            // A pair that was already Same still gets a baseline if none matched, so later
            // one-sided edits can be attributed. Saving right after each real change keeps
            // completed renames recorded even if a later pair throws.
            if (!state.TryGetValue(g.Key, out var old) || old != next)
            { state[g.Key] = next; changed = true; if (direction != Direction.Same)
                    Save(s, state); }
        }
        // Saves baselines that changed only through Same pairs.
        if (changed) Save(s, state);
        return new Result(pulled, pushed, conflicts, matched, skipped, deferred);
    }

    internal static async Task<Peer> Find(Settings s, Profile p,
        Profile[] profiles, CancellationToken ct)
    {
        // The chosen profile must be eligible, and no other eligible profile may share its ID.
        if (!Matches(p, s) || profiles.Count(x => Matches(x, s) &&
            RustId(x) == RustId(p)) != 1)
            throw new InvalidDataException(
                "Wybierz jednoznaczny profil RustDesk z adresem skonfigurowanego BravebexDesk.");
        using var c = Client(s);
        var found = (await Peers(c, s, ct)).Where(x => x.RustId == RustId(p))
            .ToArray();
        if (found.Length != 1) throw new InvalidDataException(
            "Brak jednoznacznego wpisu w wybranej książce adresowej.");
        return found[0];
    }

    /// <summary>
    /// Applies the user's choice: push sends the local name, otherwise the peer name is pulled. It
    /// first checks that the peer still equals the one shown, and it records the baseline even when
    /// the names were already equal.
    /// </summary>
    internal static async Task Resolve(Settings s, string directory,
        Profile p, Peer peer, bool push, CancellationToken ct)
    {
        if (!Matches(p, s) || peer.RustId != RustId(p) ||
            !ValidName(p.Name) || !ValidName(peer.Name)) throw new
            InvalidDataException("Nieprawidłowe powiązanie lub nazwa.");
        using var c = Client(s);
        var current = (await Peers(c, s, ct).ConfigureAwait(false))
            .Where(x => x.RustId == peer.RustId).ToArray();
        if (current.Length != 1 || current[0] != peer)
            throw new IOException("Wpis zmienił się. Ponów porównanie.");
        EnsureCurrent(directory, p);
        if (push && p.Name != peer.Name)
            await Push(c, s, peer, p.Name, ct).ConfigureAwait(false);
        else if (!push && p.Name != peer.Name)
            NativeCatalog.Rename(directory, p, peer.Name);
        string name = push ? p.Name : peer.Name;
        var state = State(s); state[peer.RustId] = new Baseline(
            p.Id, peer.Id, name, name); Save(s, state);
    }

    /// <summary>
    /// Checks ParsePeer and the name fallback on a fixed entry, then the main Decide cases,
    /// including a name containing a newline.
    /// </summary>
    internal static bool SelfTest()
    {
        using var doc = System.Text.Json.JsonDocument.Parse(
            "{\"id\":7,\"rustdesk_id\":\"123456\",\"alias\":\"PC\",\"hostname\":\"HOST\"}");
        var peer = ParsePeer(doc.RootElement);
        if (peer.Id != 7 || peer.RustId != "123456" ||
            peer.Name != "PC" || (peer with { Alias = "" }).Name != "HOST")
            return false;
        var last = new Baseline("p", 1, "A", "A");
        return Decide("A", "A", null) == Direction.Same &&
            Decide("B", "A", null) == Direction.Conflict &&
            Decide("B", "A", last) == Direction.Push &&
            Decide("A", "B", last) == Direction.Pull &&
            Decide("B", "C", last) == Direction.Conflict &&
            Decide("B", "B", last) == Direction.Same &&
            Decide("A\nB", "A", last) == Direction.Conflict;
    }
}
