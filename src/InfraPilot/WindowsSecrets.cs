using System.Security.Cryptography;
using System.Text;

namespace InfraPilot;

static class WindowsSecrets
{
    static readonly UTF8Encoding Utf8 = new(false);

    internal static byte[] Transform(byte[] data, bool encrypt) => encrypt
        ? ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    // ConvertFrom-SecureString format of the PowerShell edition: hex of DPAPI over UTF-16LE.
    internal static string EncryptHex(string text)
    {
        var plain = Encoding.Unicode.GetBytes(text);
        try { return Convert.ToHexString(Transform(plain, true)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal static string ReadHex(string path)
    {
        if (!File.Exists(path)) return "";
        var plain = Transform(Convert.FromHexString(File.ReadAllText(path).Trim()), false);
        try { return Encoding.Unicode.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    internal static void Text(string path, string text) => Atomic(path, Utf8.GetBytes(text));

    internal static void Atomic(string path, byte[] data)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, data);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Utf8.GetBytes(text))).ToLowerInvariant();

    internal static string Endpoint(Profile p) =>
        $"{(p.Mode is "Key" or "Password" ? "SSH" : p.Mode)} - {p.Group} - {(p.Mode is "HTTP" or "HTTPS" ? p.WebUrl : p.Host)}:{p.Port} - {p.User}";

    internal static string LocalPasswordPath(Profile p) => Path.Combine(Program.BasePath, "Credentials", Hash(Endpoint(p)) + ".txt");

    internal static string LocalKeyPath(string publicKey) => Path.Combine(Program.BasePath, "Keys", Hash(NormalizeKey(publicKey)) + ".key");

    internal static string PublicKey(Profile p)
    {
        if (p.PublicKey.Length == 0 || !File.Exists(p.PublicKey)) throw new FileNotFoundException("Brak klucza publicznego profilu.");
        return NormalizeKey(File.ReadAllText(p.PublicKey));
    }

    internal static string NormalizeKey(string text)
    {
        var parts = text.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts[0] != "ssh-ed25519") throw new InvalidDataException("Wymagany klucz ssh-ed25519.");
        var blob = Convert.FromBase64String(parts[1]);
        var type = Encoding.ASCII.GetBytes("ssh-ed25519");
        if (blob.Length != 4 + type.Length + 4 + 32 || blob[3] != type.Length || !blob.AsSpan(4, type.Length).SequenceEqual(type) || blob[4 + type.Length + 3] != 32)
            throw new InvalidDataException("Nieprawidłowy klucz ED25519.");
        return "ssh-ed25519 " + Convert.ToBase64String(blob);
    }
}
