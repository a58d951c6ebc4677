/*
 * Keeps connection profiles as small UTF-8 text files of "Key: value" lines in one catalog
 * directory. Add and SaveKey build a full line set, parse it with Catalog.Parse to reject bad
 * input, scan the existing .txt files for a duplicate endpoint and then write a new file. Edit,
 * Rename, Favorite, Bind, SaveSerial, RecordLaunch, PromoteNasKey and Credential all go through
 * Update, which rewrites only the named fields and only if the file still parses to the caller's
 * profile. Trash moves files into a timestamped batch folder next to the catalog, and LastTrash
 * with UndoTrash moves the newest batch back. Writes go through a temporary file, and CheckDir
 * refuses directory chains that contain a reparse point.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace InfraPilot;

static class NativeCatalog
{
    /// <summary>
    /// No byte-order mark is written, and invalid characters throw instead of being replaced.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    internal static readonly string[] DeviceTypes =
    {
        "Linux", "Windows", "Computer", "MikroTik", "Switch", "NAS",
        "Hypervisor", "WWW", "Inne SSH", "VNC", "RustDesk"
    };

    /// <summary>
    /// Walks from the given path up to the root and throws if any existing ancestor is a reparse
    /// point, such as a symbolic link or junction; directories that do not exist yet are skipped.
    /// </summary>
    static void CheckDir(string path)
    {
        for (var d = new DirectoryInfo(path); d is not null; d = d.Parent)
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Katalog zawiera dowiązanie. Operacja przerwana.");
    }

    /// <summary>
    /// Trims before checking length, so max limits the trimmed text. Rejecting control characters
    /// also rejects CR and LF, which keeps each value on its own line in the profile file.
    /// </summary>
    static string Safe(string value, int max = 1000)
    {
        value = value.Trim();
        if (value.Length > max || value.Any(char.IsControl))
            throw new InvalidDataException("Nieprawidłowe pole tekstowe.");
        return value;
    }

    /// <summary>
    /// The group is limited to 1–64 ASCII letters, digits, '_', '.' or '-'. For example "web-01"
    /// passes, while "web 01" and an empty string throw.
    /// </summary>
    static string Group(string value)
    {
        value = Safe(value, 64);
        if (!Regex.IsMatch(value, "^[A-Za-z0-9_.-]{1,64}$"))
            throw new InvalidDataException("Grupa: litery ASCII, cyfry, kropka, myślnik, podkreślenie.");
        return value;
    }

    /// <summary>
    /// Checks that id is a full path whose parent is exactly the catalog directory, not a
    /// subfolder, and that it ends in ".txt". The file must exist, be at most 131072 bytes and not
    /// be a reparse point.
    /// </summary>
    static string Existing(string directory, string id)
    {
        string path = Path.GetFullPath(id);
        if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase) ||
            !path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Profil poza katalogiem.");
        CheckDir(directory);
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > 131072 || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Profil nie istnieje lub jest nieprawidłowy.");
        return path;
    }

    /// <summary>
    /// The temp name adds a random suffix in the same folder as the target. With replace,
    /// File.Replace swaps it in without a backup; otherwise File.Move throws if the target already
    /// exists. The finally block removes the temp file only if the swap did not consume it.
    /// </summary>
    static void Write(string path, string[] lines, bool replace)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllLines(temp, lines, Utf8);
            if (replace) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Returns the parsed profile of the newly written file. Any invalid field, unknown mode or
    /// device, or duplicate throws before anything is written.
    /// </summary>
    internal static Profile Add(string directory, string mode, string address, int port, string user, string group, string name, string description, string location, string device, string platform = "")
    {
        if (mode is not ("Password" or "RustDesk" or "RDP" or "VNC" or "WinBox" or "HTTP" or "HTTPS"))
            throw new InvalidDataException("Nieobsługiwany protokół.");
        address = Safe(address, 2048);
        user = Safe(user, 128);
        group = Group(group);
        name = Safe(name, 200);
        description = Safe(description, 1000);
        location = Safe(location, 1000);
        if (!DeviceTypes.Contains(device))
            throw new InvalidDataException("Nieprawidłowy typ urządzenia.");
        // An empty platform skips the check; any other value must come back unchanged from
        // SshPlatform.Valid.
        if (platform.Length > 0 && SshPlatform.Valid(platform, mode, device) != platform)
            throw new InvalidDataException("Nieprawidłowa platforma SSH.");

        string webUrl = "";
        if (mode is "HTTP" or "HTTPS")
        {
            string normalized = address.Contains("://", StringComparison.Ordinal) ? address : mode.ToLowerInvariant() + "://" + address;
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out Uri uri) || uri.Scheme is not ("http" or "https") ||
                uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
                throw new InvalidDataException("Podaj URL HTTP/HTTPS bez loginu, hasła, parametrów i fragmentu.");
            if (!address.Contains("://", StringComparison.Ordinal) && !Regex.IsMatch(address, @"^(?:\[[^\]]+\]|[^/]+?):[0-9]+(?:/|$)"))
                uri = new UriBuilder(uri) { Port = port }.Uri;
            address = uri.Host.Trim('[', ']');
            port = uri.Port;
            mode = uri.Scheme.ToUpperInvariant();
            webUrl = uri.GetLeftPart(UriPartial.Path);
        }
        // RustDesk entries are stored with port 1, and VNC and RustDesk entries with no user, so
        // those fields do not differ between duplicates.
        if (mode == "RustDesk") port = 1;
        if (mode is "VNC" or "RustDesk") user = "";
        if (name.Length == 0) name = address;
        string[] lines =
        {
            $"Name: {mode} - {group} - {address}:{port} - {user}",
            "Label: " + name,
            "Description: " + description,
            "Location: " + location,
            "Group: " + group,
            "Device: " + device,
            "Platform: " + platform,
            "Mode: " + mode,
            "Host: " + address,
            $"Port: {port}",
            "User: " + user,
            "Web URL: " + webUrl,
            "Public key: ",
            "Credential storage: None",
            $"Date: {DateTime.Now:s}"
        };
        // The directory chain is checked before and after creation, so a link that appears while
        // the directory is being created is still caught.
        CheckDir(directory);
        Directory.CreateDirectory(directory);
        CheckDir(directory);
        string path = Path.Combine(directory, "desktop-" + Guid.NewGuid().ToString("N") + ".txt");
        // Parsing the generated lines before writing them rejects input that the catalog reader
        // would not accept.
        var profile = Catalog.Parse(path, lines) ?? throw new InvalidDataException("Sprawdź adres, port i login.");
        // Oversized or linked files are skipped. A match needs the same group, host, port and user
        // (all case-insensitive) and either the same mode, or a new Password profile where a Key
        // profile already exists. Web profiles must also match on the exact URL.
        foreach (var old in Directory.EnumerateFiles(directory, "*.txt"))
        {
            var info = new FileInfo(old);
            if (info.Length > 131072 || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            var p = Catalog.Parse(old, File.ReadAllLines(old));
            if (p is not null && string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.Host, profile.Host, StringComparison.OrdinalIgnoreCase) && p.Port == port &&
                string.Equals(p.User, user, StringComparison.OrdinalIgnoreCase) &&
                (p.Mode == mode || (mode == "Password" && p.Mode == "Key")) &&
                (webUrl.Length == 0 || string.Equals(p.WebUrl, webUrl, StringComparison.Ordinal)))
                throw new InvalidDataException("Taki profil już istnieje.");
        }
        Write(path, lines, false);
        return profile;
    }

    /// <summary>
    /// Group is changeable only for RustDesk profiles whose credential storage is not Local. For
    /// NAS key profiles, the platform and device type must stay as they are.
    /// </summary>
    internal static void Edit(string directory, Profile p, string label, string description, string location, string device, string group, string platform = "")
    {
        label = Safe(label, 200);
        if (label.Length == 0) throw new InvalidDataException("Nazwa nie może być pusta.");
        description = Safe(description, 1000);
        location = Safe(location, 1000);
        if (!DeviceTypes.Contains(device)) throw new InvalidDataException("Nieprawidłowy typ urządzenia.");
        if (SshPlatform.NasKey(p) && (platform != p.Platform || device != p.Type))
            throw new InvalidDataException("Nie zmieniaj platformy profilu klucza NAS.");
        if (platform.Length > 0 && SshPlatform.Valid(platform, p.Mode, device) != platform)
            throw new InvalidDataException("Nieprawidłowa platforma SSH.");
        if (group != p.Group)
        {
            if (p.Mode != "RustDesk" || p.CredentialStorage.Equals("Local", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Grupa jest częścią identyfikatora poświadczeń.");
            group = Group(group);
        }
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Label"] = label, ["Description"] = description, ["Location"] = location, ["Device"] = device, ["Platform"] = platform };
        // Group is written only when it changed, so an unchanged group line is left as it was in
        // the file.
        if (group != p.Group) fields["Group"] = group;
        Update(directory, p, fields);
    }

    internal static void Rename(string directory, Profile p, string label)
    {
        label = Safe(label, 200);
        if (label.Length == 0) throw new InvalidDataException("Nazwa nie może być pusta.");
        Update(directory, p, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Label"] = label });
    }

    internal static void Favorite(string directory, Profile p)
    {
        // Flips the stored flag: a profile currently marked favorite gets "no", otherwise "yes".
        Update(directory, p, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Favorite"] = p.Favorite ? "no" : "yes" });
    }

    internal static void Bind(string directory, Profile p, string url)
    {
        if (url.Length > 0)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme != "https" || u.UserInfo.Length != 0 ||
                u.Query.Length != 0 || u.Fragment.Length != 0 || !Regex.IsMatch(u.AbsolutePath, @"/system/[A-Za-z0-9_-]+$"))
                throw new InvalidDataException("Nieprawidłowy adres hosta Beszel.");
        }
        Update(directory, p, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Beszel URL"] = url });
    }

    /// <summary>
    /// The hub address comes from a Beszel instance that is disposed right after use. Any trailing
    /// slash is removed so the path has exactly one "/system/".
    /// </summary>
    internal static void SaveBeszelBinding(string directory, Profile p, string id)
    {
        using var beszel = new Beszel();
        Bind(directory, p, beszel.Hub.TrimEnd('/') + "/system/" + id);
    }

    internal static void SaveSerial(string directory, Profile p, string port, int baud, string preset)
    {
        if (!SerialConsole.ValidPort(port) || !SerialConsole.ValidRate(baud))
            throw new InvalidDataException("Nieprawidłowe parametry COM.");
        Update(directory, p, new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            ["Serial port"] = port, ["Serial baud"] = baud.ToString(), ["Serial preset"] = Safe(preset,100)});
    }

    internal static void RecordLaunch(string directory, Profile p)
    {
        // The profile stores the launch time in UTC as a round-trip ISO string. The same value is
        // then appended as one JSON line to launch-history.jsonl in the catalog's parent
        // directory.
        string now = DateTime.UtcNow.ToString("o");
        Update(directory, p, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Last launch"] = now });
        string history = Path.Combine(Path.GetDirectoryName(directory) ?? throw new IOException("Brak katalogu."), "launch-history.jsonl");
        // If the history file is a reparse point, only the append is skipped; the Last launch
        // field has already been saved.
        if (File.Exists(history) && File.GetAttributes(history).HasFlag(FileAttributes.ReparsePoint)) return;
        File.AppendAllText(history, System.Text.Json.JsonSerializer.Serialize(new { at = now, p.Group, p.Name, p.Host, p.Mode }) + Environment.NewLine, Utf8);
    }

    internal static Profile SaveKey(string directory, Profile p, string pubPath, string storage, string name)
    {
        CheckDir(directory); Directory.CreateDirectory(directory);
        // The file name comes from a hash of the endpoint, so a second key for the same endpoint
        // targets the same name. Write with replace false then refuses to overwrite it.
        string path = Path.Combine(directory, "native-key-" + WindowsSecrets.Hash(WindowsSecrets.Endpoint(p)) + ".txt");
        var lines = new[] {
            "Name: " + Safe(name), "Label: " + Safe(p.Name, 200), "Description: " + Safe(p.Description),
            "Location: " + Safe(p.Location), "Group: " + Group(p.Group), "Device: " + Safe(p.Type),
            "Platform: " + SshPlatform.Valid(p.Platform, "Key", p.Type), "Mode: Key", "Host: " + Safe(p.Host, 253),
            $"Port: {p.Port}", "User: " + Safe(p.User, 128), "Public key: " + pubPath,
            "Key storage: " + storage, "Vault item: " + name, $"Date: {DateTime.Now:s}" };
        var profile = Catalog.Parse(path, lines) ?? throw new InvalidDataException("Niepoprawny profil klucza.");
        // Any parseable .txt file whose endpoint matches the new key profile's, ignoring case,
        // stops the save.
        foreach (var old in Directory.EnumerateFiles(directory, "*.txt"))
        {
            var other = Catalog.Parse(old, File.ReadAllLines(old));
            if (other is not null && WindowsSecrets.Endpoint(other).Equals(WindowsSecrets.Endpoint(profile), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Taki profil już istnieje. Nie nadpisano.");
        }
        Write(path, lines, false);
        return profile;
    }

    /// <summary>
    /// Turns an existing NAS profile into a Key profile in place and returns it freshly re-read
    /// from disk, so the caller sees the updated fields.
    /// </summary>
    internal static Profile PromoteNasKey(string directory, Profile p, string pubPath, string storage, string name)
    {
        if (!SshPlatform.CanInstallKey(p) || storage is not ("Vault" or "Local")) throw new InvalidDataException("Nieprawidłowy profil NAS.");
        Update(directory, p, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["Mode"] = "Key", ["Name"] = Safe(name), ["Public key"] = pubPath, ["Key storage"] = storage, ["Vault item"] = Safe(name) });
        return Catalog.Parse(p.Id, File.ReadAllLines(p.Id)) ?? throw new InvalidDataException("Nie można odczytać profilu NAS.");
    }

    internal static void Credential(string directory, Profile p, string user, string store, string id)
    {
        user = Safe(user, 128);
        // A Vault store needs id in hyphenated GUID form such as
        // "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx"; for Local and None, id is stored without a
        // format check.
        if (store is not ("Local" or "Vault" or "None") || (store == "Vault" && !Guid.TryParseExact(id, "D", out _)))
            throw new InvalidDataException("Nieprawidłowy magazyn.");
        Update(directory, p, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["User"] = user, ["Credential storage"] = store, ["Vault Login ID"] = id });
    }

    internal static void Trash(string directory, Profile[] profiles)
    {
        // Each profile's file is validated first, and the same file listed twice is moved only
        // once. An empty selection returns without creating any folder.
        string[] files = profiles.Select(p => Existing(directory, p.Id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length == 0) return;
        string root = Path.Combine(Path.GetDirectoryName(directory) ?? throw new IOException(), "DeletedProfiles");
        CheckDir(root); Directory.CreateDirectory(root);
        // The batch name has a fixed-width timestamp plus 32 hex digits, which is the pattern
        // LastTrash looks for.
        string batch = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(batch);
        int moved = 0;
        // If a move fails, the error reports how many files were moved. Those files stay in the
        // batch, so the undo path can find them.
        try { foreach (string file in files) { File.Move(file, Path.Combine(batch, Path.GetFileName(file))); moved++; } }
        catch (Exception exception) { throw new IOException($"Przeniesiono {moved} z {files.Length}. Użyj Cofnij usunięcie.", exception); }
    }

    internal static string? LastTrash(string directory)
    {
        string root = Path.Combine(Path.GetDirectoryName(directory) ?? throw new IOException(), "DeletedProfiles");
        if (!Directory.Exists(root)) return null;
        CheckDir(root);
        // Because the timestamp prefix has a fixed width, sorting ordinally in descending order
        // puts the newest batch first. Only correctly named, non-linked batches that still hold a
        // .txt file are considered.
        return Directory.EnumerateDirectories(root).OrderByDescending(x => x, StringComparer.Ordinal)
            .FirstOrDefault(d => Regex.IsMatch(Path.GetFileName(d), @"^\d{8}-\d{6}-\d{3}-[a-f0-9]{32}$") &&
                !File.GetAttributes(d).HasFlag(FileAttributes.ReparsePoint) && Directory.EnumerateFiles(d, "*.txt").Any());
    }

    internal static int UndoTrash(string directory, string batch)
    {
        // Undo is allowed only for the batch that is currently the newest, so an older batch or
        // one changed in the meantime is rejected.
        if (LastTrash(directory) != batch) throw new IOException("Kosz zmienił się. Ponów.");
        var files = Directory.EnumerateFiles(batch, "*.txt").Select(x => Existing(batch, x)).ToArray();
        CheckDir(directory); Directory.CreateDirectory(directory);
        int restored = 0;
        foreach (var file in files)
        {
            string target = Path.Combine(directory, Path.GetFileName(file));
            // A file whose name already exists in the catalog is left in the batch rather than
            // overwritten. The return value counts only the files moved back.
            if (File.Exists(target)) continue;
            File.Move(file, target); restored++;
        }
        return restored;
    }

    static void Update(string directory, Profile p, Dictionary<string, string> fields)
    {
        string path = Existing(directory, p.Id);
        string[] old = File.ReadAllLines(path);
        // The update is refused when the file no longer parses to the profile the caller holds.
        if (Catalog.Parse(path, old) != p) throw new IOException("Profil zmienił się. Odśwież katalog i ponów.");
        // A line is dropped if the text before its first colon is a field being set, with keys
        // compared case-insensitively. The new values are then appended at the end. For example,
        // "Label: Old" is removed and "Label: New" is added last. Lines without a colon, or
        // starting with one, are kept.
        string[] lines = old.Where(line => { int i = line.IndexOf(':'); return i <= 0 || !fields.ContainsKey(line[..i]); })
            .Concat(fields.Select(x => x.Key + ": " + x.Value)).ToArray();
        if (Catalog.Parse(path, lines) is null) throw new InvalidDataException("Nieprawidłowy profil.");
        Write(path, lines, true);
    }
}
