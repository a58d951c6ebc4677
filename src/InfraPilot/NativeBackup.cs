/*
 * Builds, encrypts, copies and mails backups of the host catalog. Create reads every profile from
 * the Hosts directory, optionally adds locally stored secrets, and serializes them to JSON
 * together with scripts. Encrypt turns that JSON into a password-derived AES-CBC plus HMAC-SHA256
 * container, and Decrypt reverses it. The container is written under Backups, then optionally
 * handed to a child run of the same executable for an external copy, and a status line is saved.
 * Draft lets the user send the finished file.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace InfraPilot;

internal static class NativeBackup
{
    /// <summary>
    /// Eight-byte header at the start of every container; Decrypt rejects input whose first eight
    /// bytes differ.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("IPBK0001");
    /// <summary>
    /// Layout is magic(8) | salt(16) | IV(16) | ciphertext | HMAC(32), Base64-encoded. The HMAC
    /// covers the header, salt and IV too, and a fresh salt and IV make each output unique.
    /// </summary>
    public static string Encrypt(string plain, string pw)
    {
        if (string.IsNullOrEmpty(pw)) throw new ArgumentException("Brak hasła kopii.");
        var salt = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(16);
        // One PBKDF2 run yields 64 bytes, split into a 32-byte AES-256 key and a separate 32-byte
        // HMAC key.
        var derived = Rfc2898DeriveBytes.Pbkdf2(pw, salt, 600_000, HashAlgorithmName.SHA256, 64);
        var plainBytes = Encoding.UTF8.GetBytes(plain);
        var enc = derived[..32];
        var mac = derived[32..];
        // The finally block zeroes the keys and the UTF-8 plaintext bytes even when encryption or
        // the size check throws.
        try {
            using var aes = Aes.Create();
            aes.Key = enc;
            // PKCS7 always adds 1 to 16 bytes, so the ciphertext is at least one whole 16-byte
            // block, which Decrypt's length checks rely on.
            var cipher = aes.EncryptCbc(plainBytes, iv, PaddingMode.PKCS7);
            var all = new List<byte>();
            all.AddRange(Magic); all.AddRange(salt); all.AddRange(iv); all.AddRange(cipher);
            // The cap counts the 32-byte tag appended next and equals Decrypt's upper bound, so
            // anything written here can be read back.
            var data = all.ToArray(); if (data.Length + 32 > 23068672) throw new InvalidDataException("Kopia przekracza limit formatu.");
            var hmac = HMACSHA256.HashData(mac, data);
            var outp = new byte[data.Length + hmac.Length];
            data.CopyTo(outp, 0); hmac.CopyTo(outp, data.Length);
            return Convert.ToBase64String(outp);
        } finally { foreach (var b in new[] { derived, plainBytes, enc, mac }) CryptographicOperations.ZeroMemory(b); }
    }
    public static string Decrypt(string encoded, string pw)
    {
        var data = Convert.FromBase64String(encoded);
        // 72 is the fixed overhead (8+16+16+32), so the minimum is 88 bytes and the rest must be
        // whole blocks. For example, 120 bytes leaves 48, which is three blocks.
        if (data.Length < 72 + 16 || data.Length > 23068672 || (data.Length - 72) % 16 != 0 || !data.AsSpan(0, 8).SequenceEqual(Magic))
            throw new CryptographicException("Nieprawidłowy format kopii.");
        // Salt, iteration count and hash must match Encrypt exactly, or every existing backup
        // becomes unreadable.
        var derived = Rfc2898DeriveBytes.Pbkdf2(pw, data[8..24], 600_000, HashAlgorithmName.SHA256, 64);
        var enc = derived[..32]; var mac = derived[32..];
        try {
            // The tag is compared in constant time before decrypting, so padding is never checked
            // on unauthenticated data. A wrong password and a damaged file give the same error.
            var expected = HMACSHA256.HashData(mac, data[..^32]);
            if (!CryptographicOperations.FixedTimeEquals(expected, data[^32..])) throw new CryptographicException("Błędne hasło lub uszkodzona kopia.");
            using var aes = Aes.Create();
            aes.Key = enc;
            var plain = aes.DecryptCbc(data[40..^32], data[24..40], PaddingMode.PKCS7);
            // The strict decoder throws on invalid UTF-8, and the decrypted bytes are wiped either
            // way.
            try { return new UTF8Encoding(false, true).GetString(plain); } finally { CryptographicOperations.ZeroMemory(plain); }
        } finally { foreach (var b in new[] { derived, enc, mac }) CryptographicOperations.ZeroMemory(b); }
    }
    static string Base => Program.BasePath;
    static string Dir => Path.Combine(Base, "Backups");
    public static string PasswordFile => Path.Combine(Base, "infrapilot-backup-dpapi.txt");
    public static bool Configured => File.Exists(PasswordFile);

    /// <summary>
    /// Returns the local backup path. Catalog changes, bad local keys and cancellation before the
    /// local write all throw. A failure of the external copy only lands in the status text.
    /// snapshotReady runs once the local file exists.
    /// </summary>
    public static async Task<string> Create(bool localOnly, CancellationToken ct, Action? snapshotReady = null)
    {
        return await Task.Run(async () =>
        {
            var first = await Catalog.LoadAsync(Path.Combine(Base, "Hosts"), ct);
            // A skipped profile aborts the backup, so hosts are never silently omitted.
            if (first.Skipped > 0 || first.Profiles.Length == 0) throw new InvalidDataException("Pusty lub niepełny katalog. Nie zapisano kopii.");
            // Local keys and passwords are included only while this flag file exists; otherwise
            // Key and Password stay empty.
            bool includeLocalSecrets = File.Exists(Path.Combine(Base, "backup-local-secrets.flag"));
            var entries = new List<object>();
            foreach (var p in first.Profiles)
            {
                ct.ThrowIfCancellationRequested();
                var fields = Fields(p.Id);
                string Value(string k) => fields.GetValueOrDefault(k, "");
                // Re-parses the file after its fields were read, so an edit made meanwhile aborts
                // the run instead of mixing old and new values.
                if (Catalog.Parse(p.Id, File.ReadAllLines(p.Id)) != p) throw new IOException("Katalog zmienił się podczas odczytu.");
                var publicKey = p.Mode == "Key" ? WindowsSecrets.PublicKey(p) : "";
                string key = "", cred = "";
                if (includeLocalSecrets && p.KeyStorage == "Local")
                {
                    var source = WindowsSecrets.LocalKeyPath(publicKey);
                    // Reparse points are refused so a link cannot redirect the read.
                    if (!File.Exists(source) || File.GetAttributes(source).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Brak lokalnego klucza.");
                    key = File.ReadAllText(source);
                    AssertEncryptedKey(key, publicKey);
                }
                if (includeLocalSecrets && p.CredentialStorage == "Local") cred = WindowsSecrets.ReadHex(WindowsSecrets.LocalPasswordPath(p));
                entries.Add(new { KeyStorage = p.KeyStorage, CredentialStorage = p.CredentialStorage, Key = key, Password = cred, Id = Value("Name"), Name = p.Name, Description = p.Description, Location = p.Location, Type = p.Type, Platform = p.Platform, Mode = p.Mode, User = p.User, Group = p.Group, Host = p.Host, Port = p.Port, PublicKey = publicKey, Created = Value("Date"), Favorite = p.Favorite, RustId = p.RustId, BravebexUrl = p.BravebexUrl, BeszelUrl = p.BeszelUrl, VaultId = p.VaultId, LastLaunch = Value("Last launch"), WebUrl = p.WebUrl, SerialPort = p.SerialPort, SerialBaud = p.SerialBaud, SerialPreset = p.SerialPreset });
            }
            var doc = new { Tool = "JALLENO-Remote-Catalog", Version = 5, CreatedUtc = DateTime.UtcNow.ToString("o"), Entries = entries, Scripts = NativeScripts.Read() };
            // The backup password is stored hex-encoded in the password file.
            var encrypted = Encrypt(JsonSerializer.Serialize(doc), WindowsSecrets.ReadHex(PasswordFile));
            // Checked again after the costly key derivation, before anything is written.
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Dir);
            // Seconds-resolution local time plus eight GUID hex digits keeps same-second backups
            // distinct.
            var name = "InfraPilot-Catalog-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + ".ipbackup";
            var path = Path.Combine(Dir, name);
            WindowsSecrets.Text(path, encrypted);
            var status = "Lokalny OK: " + name + " | wpisy: " + entries.Count;
            snapshotReady?.Invoke();
            var destinationFile = Path.Combine(Base, "backup-destination.txt");
            var destination = localOnly || !File.Exists(destinationFile) ? "" : File.ReadAllText(destinationFile).Trim();
            if (destination.Length > 0) try {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                // ArgumentList passes path and destination as separate arguments, so spaces need
                // no quoting.
                var psi = new ProcessStartInfo(Environment.ProcessPath ?? throw new IOException("Brak pliku EXE")) { UseShellExecute = false, CreateNoWindow = true };
                foreach (var a in new[] { "--backup-copy", path, destination }) psi.ArgumentList.Add(a);
                using var proc = Process.Start(psi) ?? throw new IOException("Brak procesu kopii.");
                // On the 30-second timeout or caller cancellation, the child's process tree is
                // killed. WaitForExitAsync then throws, and the catch records only the exception
                // type name.
                using var reg = timeout.Token.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
                await proc.WaitForExitAsync(timeout.Token);
                if (proc.ExitCode != 0) throw new IOException("Kopia zewnętrzna niepotwierdzona.");
            status += " | zewnętrzny OK (SHA256)"; } catch (Exception ex) { status += " | błąd celu: " + ex.GetType().Name; } else status += " | zewnętrzny nieustawiony";
            // Overwritten on each run, so it describes only the latest backup.
            WindowsSecrets.Text(Path.Combine(Base, "backup-status.txt"), status);
            return path;
        }, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Exit codes are 0 when the copy was made and verified, 1 on any exception, 2 for rejected
    /// paths and 3 for a hash mismatch.
    /// </summary>
    public static int CopyWorker(string source, string dest)
    {
        try {
            if (!Path.IsPathFullyQualified(dest) || dest.StartsWith(@"\\?\") || dest.StartsWith(@"\\.\")) return 2;
            var src = Path.GetFullPath(source);
            // The source must sit directly in Backups, end in .ipbackup and not be a reparse
            // point. The destination directory must already exist.
            if (!string.Equals(Path.GetDirectoryName(src), Path.GetFullPath(Dir), StringComparison.OrdinalIgnoreCase)
                || !Path.GetExtension(src).Equals(".ipbackup", StringComparison.OrdinalIgnoreCase)
                || File.GetAttributes(src).HasFlag(FileAttributes.ReparsePoint)
                || !Directory.Exists(dest)) return 2;
            var outp = Path.Combine(dest, Path.GetFileName(src));
            // Refuses to copy a file onto itself, which happens when the destination is Backups
            // itself.
            if (string.Equals(Path.GetFullPath(outp), src, StringComparison.OrdinalIgnoreCase)) return 2;
            // A unique temporary name means a partial copy never appears under the final name.
            var tmp = outp + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.Copy(src, tmp, overwrite: false);
                using (var a = File.OpenRead(src)) using (var b = File.OpenRead(tmp))
                    if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(a), SHA256.HashData(b))) return 3;
                // Move without overwrite throws if the name already exists, and the outer catch
                // turns that into 1. After a successful move, the finally finds no temporary file
                // left.
                File.Move(tmp, outp);
                return 0;
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        } catch { return 1; }
    }
    /// <summary>
    /// Throws unless the text is an armored OpenSSH private key that is bcrypt-protected with a
    /// cipher other than none and holds exactly one key whose public blob equals pub's Base64 part.
    /// </summary>
    internal static void AssertEncryptedKey(string text, string pub)
    {
        if (text.Length > 65536) throw new InvalidDataException("Klucz za duży.");
        var b64 = string.Concat(text.Split('\n').Select(x => x.Trim()).Where(x => !x.StartsWith("-----")));
        var data = Convert.FromBase64String(b64);
        // Parsing starts after the 15-byte "openssh-key-v1\0" magic.
        int i = 15;
        // Reads one big-endian length-prefixed string and advances i. A negative length or one
        // running past the end throws.
        byte[] Field() { if (i + 4 > data.Length) throw new InvalidDataException(); int n = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(i,4)); i += 4; if (n < 0 || n > data.Length - i) throw new InvalidDataException(); var b = data.AsSpan(i,n).ToArray(); i += n; return b; }
        if (data.Length < 30 || !data.AsSpan(0,15).SequenceEqual(Encoding.ASCII.GetBytes("openssh-key-v1\0"))) throw new InvalidDataException("Nieznany klucz OpenSSH.");
        var cipher = Encoding.ASCII.GetString(Field()); var kdf = Encoding.ASCII.GetString(Field());
        if (cipher == "none" || kdf != "bcrypt") throw new InvalidDataException("Klucz nie jest szyfrowany.");
        // Skips the KDF options, then requires a key count of exactly 1.
        _ = Field(); if (i+4>data.Length || BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(i,4)) != 1) throw new InvalidDataException("Nieprawidłowa liczba kluczy."); i += 4;
        // pub is split as "type base64 comment", and its second token is compared byte for byte
        // with the stored public key.
        if (!Field().SequenceEqual(Convert.FromBase64String(pub.Split(' ')[1]))) throw new InvalidDataException("Klucz nie odpowiada profilowi.");
    }
    /// <summary>
    /// Parses "key: value" lines, splitting at the first colon. Keys compare case-insensitively and
    /// the last duplicate wins, so "Date: a" followed by "date: b" gives "b".
    /// </summary>
    static Dictionary<string, string> Fields(string path) => File.ReadAllLines(path).Where(x => x.IndexOf(':') > 0).GroupBy(x => x[..x.IndexOf(':')], StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last()[(g.Last().IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// First tries a COM mail draft with the file attached. If the ProgID is missing or anything
    /// throws, it falls back to a mailto draft and selects the file in Explorer.
    /// </summary>
    public static void Draft(Form owner, string path)
    {
        dynamic? outlook = null, mail = null;
        // Item type 0 is a mail item. The return after Display skips the fallback, while the
        // finally still releases both COM objects.
        try { var t = Type.GetTypeFromProgID("Outlook.Application"); if (t != null) { outlook = Activator.CreateInstance(t); if (outlook != null) { mail = outlook.CreateItem(0); if (mail != null) { mail.Subject = "InfraPilot – zaszyfrowana kopia katalogu"; mail.Body = "Zaszyfrowana kopia InfraPilot. Hasło przekazywane osobno."; mail.Attachments.Add(path); mail.Display(); return; } } } }
        catch { }
        finally { if (mail != null && Marshal.IsComObject(mail)) Marshal.ReleaseComObject(mail); if (outlook != null && Marshal.IsComObject(outlook)) Marshal.ReleaseComObject(outlook); }
        // A mailto link cannot carry attachments, so the body only names the file.
        using var mailto = Process.Start(new ProcessStartInfo("mailto:?subject=" + Uri.EscapeDataString("InfraPilot – zaszyfrowana kopia katalogu") + "&body=" + Uri.EscapeDataString("Zaszyfrowana kopia InfraPilot. Hasło przekazywane osobno. Dołącz plik: " + Path.GetFileName(path))) { UseShellExecute = true });
        using var explorer = Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        MessageBox.Show(owner, "Dołącz zaznaczony plik. Wiadomość nie została wysłana.");
    }
}
