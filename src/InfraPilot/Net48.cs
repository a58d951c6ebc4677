// .NET 8 members that the code calls and that net48 (run here with Mono) and the Polyfill package lack.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace InfraPilot
{
    static class Net48
    {
        internal static readonly bool Mono = Type.GetType("Mono.Runtime") is not null;
        static readonly ConditionalWeakTable<ProcessStartInfo, Arguments> ArgumentLists = new();
        static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

        // Mono splits ProcessStartInfo.Arguments like a POSIX shell, Windows like CommandLineToArgvW.
        sealed class Arguments(ProcessStartInfo owner) : Collection<string>
        {
            protected override void InsertItem(int index, string item) { base.InsertItem(index, item); owner.Arguments = string.Join(" ", this.Select(Quote)); }
            static string Quote(string a) => Mono ? "'" + a.Replace("'", "'\\''") + "'"
                : a.Length > 0 && !a.Any(c => char.IsWhiteSpace(c) || c == '"') ? a
                : "\"" + System.Text.RegularExpressions.Regex.Replace(a, @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";
        }

        extension(ProcessStartInfo psi)
        {
            public Collection<string> ArgumentList => ArgumentLists.GetValue(psi, key => new Arguments(key));
            public Encoding? StandardInputEncoding
            {
                get => (Encoding?)typeof(ProcessStartInfo).GetProperty("StandardInputEncoding")?.GetValue(psi);
                set => typeof(ProcessStartInfo).GetProperty("StandardInputEncoding")?.SetValue(psi, value);
            }
        }

        extension(Environment)
        {
            public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
            // The --backup-copy relaunch needs InfraPilot.exe, not the Mono host that runs it.
            public static string? ProcessPath => typeof(Program).Assembly.Location;
        }

        extension(Path)
        {
            public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
        }

        // .NET 8 on Linux derives with OpenSSL; Mono's managed PBKDF2 takes seconds for the backup's 600 000 rounds.
        [DllImport("libcrypto.so.3")] static extern IntPtr EVP_sha256();
        [DllImport("libcrypto.so.3")] static extern int PKCS5_PBKDF2_HMAC(byte[] pass, int passLength, byte[] salt, int saltLength, int iterations, IntPtr digest, int length, byte[] key);

        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hash, int length)
            {
                var key = new byte[length];
                var secret = Encoding.UTF8.GetBytes(password);
                try { if (Mono && hash == HashAlgorithmName.SHA256 && PKCS5_PBKDF2_HMAC(secret, secret.Length, salt, salt.Length, iterations, EVP_sha256(), length, key) == 1) return key; }
                catch (DllNotFoundException) { }
                finally { CryptographicOperations.ZeroMemory(secret); }
                using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hash);
                return kdf.GetBytes(length);
            }
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] data)
            {
                using var hmac = new HMACSHA256(key);
                return hmac.ComputeHash(data);
            }
        }

        extension(Aes aes)
        {
            public byte[] EncryptCbc(byte[] plain, byte[] iv, PaddingMode padding) => Cbc(aes, plain, iv, padding, true);
            public byte[] DecryptCbc(byte[] cipher, byte[] iv, PaddingMode padding) => Cbc(aes, cipher, iv, padding, false);
        }

        static byte[] Cbc(Aes aes, byte[] data, byte[] iv, PaddingMode padding, bool encrypt)
        {
            aes.Mode = CipherMode.CBC; aes.Padding = padding;
            using var transform = encrypt ? aes.CreateEncryptor(aes.Key, iv) : aes.CreateDecryptor(aes.Key, iv);
            return transform.TransformFinalBlock(data, 0, data.Length);
        }

        extension(string text)
        {
            public string Replace(string oldValue, string newValue, StringComparison comparison)
            {
                var result = new StringBuilder();
                int start = 0, at;
                while ((at = text.IndexOf(oldValue, start, comparison)) >= 0) { result.Append(text, start, at - start).Append(newValue); start = at + oldValue.Length; }
                return result.Append(text, start, text.Length - start).ToString();
            }
        }

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension(Dns)
        {
            public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct) => Dns.GetHostAddressesAsync(host).WaitAsync(ct);
        }

        extension(System.Net.Sockets.TcpListener listener)
        {
            public async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(CancellationToken ct)
            {
                using (ct.Register(listener.Stop))
                    try { return await listener.AcceptTcpClientAsync(); }
                    catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            }
        }

        extension(SmtpClient smtp)
        {
            public async Task SendMailAsync(MailMessage message, CancellationToken ct)
            {
                using (ct.Register(smtp.SendAsyncCancel)) await smtp.SendMailAsync(message);
            }
        }

        // Mono's TextBox has no cue banner: a grey label stands in while the box is empty and unfocused.
        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var label) ? label.Text : "";
                set
                {
                    var label = Placeholders.GetValue(box, key =>
                    {
                        var l = new Label { Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Cursor = Cursors.IBeam };
                        void Sync() => l.Visible = key.TextLength == 0 && !key.Focused;
                        key.TextChanged += (_, _) => Sync(); key.GotFocus += (_, _) => Sync(); key.LostFocus += (_, _) => Sync(); Sync();
                        l.Click += (_, _) => key.Focus();
                        key.Controls.Add(l);
                        return l;
                    });
                    label.Text = value;
                }
            }
        }
    }

    // Mono's shell-execute runs executables only; .NET 8 on Linux hands URLs, mailto: and folders to xdg-open.
    class Process : System.Diagnostics.Process
    {
        public static new Process? Start(ProcessStartInfo info)
        {
            if (info.UseShellExecute && Net48.Mono && !Executable(info.FileName))
                info = new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { info.FileName } };
            var process = new Process { StartInfo = info };
            return process.Start() ? process : null;
        }

        static bool Executable(string file) => !Directory.Exists(file) && (file.Contains('/')
            ? Runnable(file)
            : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => d.Length > 0 && Runnable(Path.Combine(d, file))));

        // As .NET 8 on Linux: a file without the execute permission is a document for the opener.
        static bool Runnable(string file) => File.Exists(file) && access(file, 1) == 0;
        [DllImport("libc")] static extern int access(string path, int mode);
    }

    // TcpListener is not IDisposable on net48.
    sealed class TcpListener(IPAddress address, int port) : System.Net.Sockets.TcpListener(address, port), IDisposable
    {
        public void Dispose() => Stop();
    }
}

namespace System.Runtime.CompilerServices
{
    static class RuntimeHelpers
    {
        // Array ranges (array[a..b]) compile to this .NET Core member.
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
