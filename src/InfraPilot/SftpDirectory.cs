/*
 * Speaks the SFTP version 3 wire protocol over the standard input and output of an OpenSSH ssh.exe
 * child process to list a remote directory, upload a file by exclusive create, and rename a remote
 * path. Browse, UploadExclusive and RenameNoReplace each start one ssh process, hand its pipes to
 * Read, WriteFileProtocol or RenameProtocol, then close stdin and require a zero exit code. Each
 * protocol method first sends INIT and checks for VERSION 3. It then exchanges length-prefixed
 * packets built by Packet, PutU32 and PutBlob and parsed through Reader, which throws IOException
 * on any short or oversized field. SelfTest replays scripted server replies from memory streams to
 * check parsing and request order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
namespace InfraPilot;

// Response ids are always verified before trusting the payload.
internal static class SftpDirectory
{
    /// <summary>
    /// Strict UTF-8 without a byte order mark: throwOnInvalidBytes makes a malformed name or path
    /// from the server throw DecoderFallbackException instead of decoding with replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Result of Read: Path is the server's REALPATH answer for the requested target, and Entries
    /// excludes . and .. and any repeated names.
    /// </summary>
    internal sealed record Listing(string Path, FileExplorer.Entry[] Entries);

    /// <summary>
    /// Forward-only cursor over one packet body whose 4-byte length prefix is already removed. All
    /// integers are big-endian as SFTP requires, and each read checks the remaining length first,
    /// so a truncated packet throws IOException rather than an index error.
    /// </summary>
    internal sealed class Reader(byte[] data)
    {
        private byte[] bytes = data;
        private int offset;
        internal int Remaining => bytes.Length - offset;
        internal byte Byte() { Need(1); return bytes[offset++]; }
        private void Need(int n)
        {
            // Negative counts are refused too, covering any length that went negative when cast to
            // int.
            if (n < 0 || n > Remaining) throw new IOException("Niepełny pakiet SFTP.");
        }
        internal uint U32()
        {
            Need(4);
            var v = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));
            offset += 4;
            return v;
        }
        internal ulong U64()
        {
            Need(8);
            var v = BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(offset, 8));
            offset += 8;
            return v;
        }
        internal byte[] Blob()
        {
            var length = U32();
            // The cap is checked on the uint before the int cast, so a length such as 0xFFFFFFFF
            // is refused here instead of turning negative; Need then catches lengths that fit the
            // cap but exceed the bytes left.
            if (length > MaxPacket) throw new IOException("Za długie pole SFTP.");
            Need((int)length);
            var value = bytes.AsSpan(offset, (int)length).ToArray();
            offset += (int)length;
            return value;
        }
        internal string Text() => Utf8.GetString(Blob());
        /// <summary>
        /// Parses a version 3 ATTRS block in field order, keeping only size, file type and
        /// modification time as display strings. The uid/gid pair and the access time are read and
        /// dropped so the cursor stays aligned. Absent fields yield empty strings and kind '?'.
        /// </summary>
        internal (char Kind, string Size, string Modified) Attrs()
        {
            var flags = U32();
            // Only the four standard v3 flag bits and the extended bit are accepted; any other bit
            // would mean fields of unknown layout follow, so parsing cannot continue.
            if ((flags & ~0x8000000Fu) != 0) throw new IOException("Nieobsługiwane atrybuty SFTP v3.");
            var size = "";
            var modified = "";
            var kind = '?';
            if ((flags & 1) != 0) size = U64().ToString(System.Globalization.CultureInfo.InvariantCulture);
            if ((flags & 2) != 0) { U32(); U32(); }
            if ((flags & 4) != 0)
            {
                var permissions = U32();
                // Masks the POSIX file type bits: a directory becomes 'd', a regular file '-', a
                // symbolic link 'l', and sockets, devices and the rest '?'.
                kind = (permissions & 61440) switch { 16384 => 'd', 32768 => '-', 40960 => 'l', _ => '?' };
            }
            if ((flags & 8) != 0)
            {
                // The time pair is access time then modification time; only the second is shown,
                // converted to the local zone.
                U32();
                var time = DateTimeOffset.FromUnixTimeSeconds(U32()).ToLocalTime();
                modified = time.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            if ((flags & 0x80000000u) != 0)
            {
                var count = U32();
                // Each extension is a name and a data string, and both are skipped; the count cap
                // fails fast on a nonsense count.
                if (count > 65536) throw new IOException("Za dużo atrybutów SFTP.");
                for (uint i = 0; i < count; i++) { Blob(); Blob(); }
            }
            return (kind, size, modified);
        }
        /// <summary>
        /// Called after the last expected field, so trailing bytes are a protocol error rather than
        /// being ignored.
        /// </summary>
        internal void End() { if (Remaining != 0) throw new IOException("Nadmiarowe dane pakietu SFTP."); }
    }

    /// <summary>
    /// Applies both to a whole received packet and to any single string field.
    /// </summary>
    private const int MaxPacket = 4 * 1024 * 1024;
    private static void PutU32(Stream s, uint n)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, n);
        s.Write(b);
    }
    private static void PutBlob(Stream s, byte[] b)
    {
        PutU32(s, (uint)b.Length);
        s.Write(b);
    }
    /// <summary>
    /// Builds a packet body of type byte, 32-bit id and an optional string; Send adds the outer
    /// length. For INIT the id slot carries the protocol version instead.
    /// </summary>
    private static byte[] Packet(byte type, uint id, byte[]? blob = null)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(type); PutU32(ms, id);
        if (blob is not null) PutBlob(ms, blob);
        return ms.ToArray();
    }
    /// <summary>
    /// Writes the 4-byte big-endian length, then the body, then flushes, so the child process sees
    /// the full request before the caller waits for a reply.
    /// </summary>
    private static async Task Send(Stream stream, byte[] body, CancellationToken ct)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)body.Length);
        await stream.WriteAsync(length, ct);
        await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
    }
    /// <summary>
    /// Reads exactly one framed packet; ReadExactlyAsync throws EndOfStreamException if the stream
    /// ends mid-packet. A zero length is rejected because every packet needs a type byte, and the 4
    /// MiB cap bounds the allocation.
    /// </summary>
    private static async Task<Reader> Receive(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (length is < 1 or > MaxPacket) throw new IOException("Nieprawidłowy pakiet SFTP. Sprawdź podsystem SFTP serwera.");
        var body = new byte[(int)length];
        await stream.ReadExactlyAsync(body, ct);
        return new Reader(body);
    }
    /// <summary>
    /// Expects a STATUS reader positioned just after the code, which the caller has already read.
    /// It consumes the error message and language tag, demands nothing follows, then builds the
    /// exception with the operation label.
    /// </summary>
    private static IOException StatusError(Reader r, string operation, uint code)
    {
        var message = r.Text(); r.Text(); r.End();
        return new IOException($"{operation}: SFTP kod {code}. {message}");
    }
    /// <summary>
    /// One strictly sequential round trip: one request out, one response in. The returned reader is
    /// positioned after the id, so callers read the payload next.
    /// </summary>
    private static async Task<(byte Type, Reader Reader)> Request(Stream input, Stream output, byte type, uint id, byte[]? blob, CancellationToken ct)
    {
        await Send(input, Packet(type, id, blob), ct);
        var response = await Receive(output, ct);
        var responseType = response.Byte();
        if (response.U32() != id) throw new IOException("Niezgodny identyfikator odpowiedzi SFTP.");
        return (responseType, response);
    }
    internal static FileExplorer.Entry[] ReadNames(Reader r)
    {
        // Parses a NAME payload: a count, then per entry the filename, a long listing text that is
        // discarded, and ATTRS. With 120 bytes left after the count at most 10 entries can fit, so
        // a count of 11 is refused before the loop runs.
        var count = r.U32();
        // Minimum SFTP name entry: two empty strings and v3 attrs flags.
        if (count > 100000 || count > r.Remaining / 12)
            throw new IOException("Nieprawidłowa liczba wpisów SFTP.");
        var result = new List<FileExplorer.Entry>();
        for (uint i = 0; i < count; i++)
        {
            var name = r.Text(); r.Blob();
            var (kind, size, modified) = r.Attrs();
            // Dot entries are still fully parsed above, so the cursor reaches the next entry
            // before they are skipped.
            if (name is "." or "..") continue;
            // A listed name must be one non-empty path component; one holding a slash or NUL is
            // refused because it could not name a single entry of this directory.
            if (name.Length == 0 || name.Contains('/') || name.Contains('\0'))
                throw new IOException("Nieprawidłowa nazwa w odpowiedzi SFTP.");
            result.Add(new FileExplorer.Entry(name, kind, size, modified));
        }
        r.End(); return [.. result];
    }
    /// <summary>
    /// Runs a full listing session: INIT, REALPATH with id 1, OPENDIR with id 2, then READDIR with
    /// ids 3, 4 and so on until a STATUS with code 1, and finally CLOSE with the next unused id.
    /// With one batch of names the ids go 3 for the names, 4 for the end status and 5 for CLOSE, as
    /// SelfTest replays.
    /// </summary>
    internal static async Task<Listing> Read(Stream input, Stream output, string target, CancellationToken ct)
    {
        // INIT carries version 3 in the field where other packets put an id, so Request's id check
        // does not apply and the VERSION reply is parsed by hand.
        await Send(input, Packet(1, 3), ct);
        var version = await Receive(output, ct);
        if (version.Byte() != 2 || version.U32() != 3) throw new IOException("Serwer nie obsługuje SFTP v3.");
        // Extension name and data pairs announced by the server are skipped; none are used.
        while (version.Remaining > 0) { version.Blob(); version.Blob(); }
        var real = await Request(input, output, 16, 1, Utf8.GetBytes(target), ct);
        if (real.Type == 101) throw StatusError(real.Reader, "Ścieżka", real.Reader.U32());
        // REALPATH must answer with exactly one name, which becomes the resolved path.
        if (real.Type != 104 || real.Reader.U32() != 1) throw new IOException("Nieprawidłowa odpowiedź REALPATH.");
        string resolved = real.Reader.Text(); real.Reader.Blob(); real.Reader.Attrs(); real.Reader.End();
        // The resolved path goes through FileExplorer.RemotePath before it is sent in OPENDIR and
        // returned in the Listing.
        FileExplorer.RemotePath(resolved);
        var open = await Request(input, output, 11, 2, Utf8.GetBytes(resolved), ct);
        if (open.Type == 101) throw StatusError(open.Reader, "Otwarcie katalogu", open.Reader.U32());
        if (open.Type != 102) throw new IOException("Nieprawidłowa odpowiedź OPENDIR.");
        // The handle is an opaque byte string reused verbatim in every READDIR and in CLOSE.
        var handle = open.Reader.Blob(); open.Reader.End();
        var entries = new List<FileExplorer.Entry>();
        uint id = 3;
        // The ordinal set drops a name that a later batch repeats, keeping the first entry seen.
        var unique = new HashSet<string>(StringComparer.Ordinal);
        // The batch counter is a safety guard.
        for (int batch = 0; ; batch++)
        {
            if (batch >= 10000) throw new IOException("Przekroczono limit odczytu katalogu.");
            var response = await Request(input, output, 12, id++, handle, ct);
            if (response.Type == 101)
            {
                var code = response.Reader.U32();
                // Status code 1 is end of directory and the normal way out of the loop; any other
                // status, including 0, is an error here.
                if (code == 1) break;
                throw StatusError(response.Reader, "Odczyt katalogu", code);
            }
            if (response.Type != 104) throw new IOException("Nieprawidłowa odpowiedź READDIR.");
            foreach (var entry in ReadNames(response.Reader))
                if (unique.Add(entry.Name))
                {
                    entries.Add(entry);
                    // The count check runs only for newly added names, so duplicates never count
                    // toward the 100000 limit.
                    if (entries.Count > 100000) throw new IOException("Katalog zawiera ponad 100 000 pozycji.");
                }
        }
        // CLOSE takes the id after the last READDIR and must get a STATUS; a nonzero code is
        // reported with the server's message.
        var close = await Request(input, output, 4, id, handle, ct);
        if (close.Type != 101) throw new IOException("Nieprawidłowa odpowiedź CLOSE.");
        uint closeCode = close.Reader.U32();
        if (closeCode != 0) throw StatusError(close.Reader, "Zamknięcie katalogu", closeCode);
        return new Listing(resolved, [.. entries]);
    }
    /// <summary>
    /// Uploads one local file over a fresh ssh process running the SFTP subsystem. It requires a
    /// key-based profile, prepares identity and agent through NativeClients, refuses Windows
    /// reparse points such as symbolic links and junctions, and bounds the whole transfer to one
    /// hour through a linked token.
    /// </summary>
    internal static async Task UploadExclusive(Profile p, string local, string remote, IProgress<long> progress, CancellationToken ct)
    {
        if (p.Mode != "Key") throw new InvalidOperationException("Wymagany profil SSH z kluczem.");
        FileExplorer.RemotePath(remote);
        NativeClients.SftpIdentity(p);
        await NativeClients.EnsureAgent(p, ct);
        if (File.GetAttributes(local).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Nie wysyłamy dowiązań Windows.");
        // Linking to ct keeps caller cancellation working; the when filter below tells the two
        // apart, so only the one-hour timer becomes TimeoutException.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromHours(1));
        // Opened for asynchronous reads with a 64 KiB buffer; FileShare.Read lets others read but
        // not write the file during the upload.
        using var file = new FileStream(local, FileMode.Open, FileAccess.Read,
            FileShare.Read, 65536, true);
        // Starts the Windows OpenSSH client by absolute path, so no other ssh.exe found on PATH is
        // started instead.
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OpenSSH", "ssh.exe")) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false)
        };
        foreach (var arg in NativeClients.SftpSubsystemArgs(p)) psi.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(psi) ??
            throw new IOException("Nie uruchomiono SSH/SFTP.");
        // stderr is drained from the start so the child cannot stall on a full error pipe while
        // the protocol runs on stdin and stdout.
        var stderr = process.StandardError.ReadToEndAsync(limit.Token);
        try
        {
            await WriteFileProtocol(process.StandardInput.BaseStream,
                process.StandardOutput.BaseStream, file, remote, progress, limit.Token);
            // Closing stdin ends the SFTP session so ssh can exit; if anything throws before exit,
            // the finally block kills the still-running process tree.
            process.StandardInput.Close();
            await process.WaitForExitAsync(limit.Token);
            string error = await stderr;
            if (process.ExitCode != 0)
                throw new IOException($"SSH/SFTP: kod {process.ExitCode}. {error.Trim()}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("Przekroczono czas wysyłania SFTP (60 minut)."); }
        finally { try { if (!process.HasExited) process.Kill(true); } catch { } }
    }
    /// <summary>
    /// Uploads file to remote over an already started SFTP channel: INIT, OPEN with exclusive
    /// create, pipelined WRITEs, then CLOSE. Progress only reports bytes the server has
    /// acknowledged.
    /// </summary>
    internal static async Task WriteFileProtocol(Stream input, Stream output, Stream file, string remote, IProgress<long> progress, CancellationToken ct)
    {
        await Send(input, Packet(1, 3), ct);
        var version = await Receive(output, ct);
        if (version.Byte() != 2 || version.U32() != 3) throw new IOException("Wymagany SFTP v3.");
        while (version.Remaining > 0) { version.Blob(); version.Blob(); }
        using var body = new MemoryStream();
        // The OPEN request with id 1 is built by hand because it carries an ATTRS block after the
        // path.
        body.WriteByte(3); PutU32(body, 1); PutBlob(body, Utf8.GetBytes(remote));
        // Open flags 0x2A combine WRITE, CREAT and EXCL, so the open fails with a STATUS if remote
        // already exists; the ATTRS that follow set only permissions, 384 being octal 600, owner
        // read and write.
        PutU32(body, 0x0000002A); PutU32(body, 4); PutU32(body, 384);
        await Send(input, body.ToArray(), ct);
        var opened = await Receive(output, ct);
        // The id is checked before the type is acted on, so a STATUS for a different request is
        // not taken as this OPEN's failure.
        byte type = opened.Byte(); if (opened.U32() != 1) throw new IOException("Nieprawidłowa odpowiedź OPEN.");
        if (type == 101) throw StatusError(opened, "Tworzenie pliku tymczasowego", opened.U32());
        if (type != 102) throw new IOException("Nieprawidłowy uchwyt SFTP.");
        var handle = opened.Blob(); opened.End();
        // WRITE ids start at 2 and rise by one per chunk; CLOSE takes the next id after the last
        // WRITE.
        uint id = 2;
        long offset = 0, confirmed = 0;
        var buffer = new byte[32768];
        var report = System.Diagnostics.Stopwatch.StartNew();
        bool eof = false;
        while (!eof)
        {
            // Each round sends up to 16 WRITEs of at most 32 KiB before waiting, keeping up to 512
            // KiB in flight; ReadAsync may return fewer bytes, and offset follows the bytes
            // actually read.
            var pending = new Dictionary<uint, int>();
            for (int i = 0; i < 16; i++)
            {
                int read = await file.ReadAsync(buffer, ct);
                if (read == 0) { eof = true; break; }
                // The chunk is copied into its own packet and sent before the buffer is refilled,
                // so reusing one buffer never alters a chunk already sent.
                using (var write = new MemoryStream())
                {
                    write.WriteByte(6); PutU32(write, id); PutBlob(write, handle);
                    var off = new byte[8];
                    BinaryPrimitives.WriteUInt64BigEndian(off, (ulong)offset);
                    write.Write(off); PutU32(write, (uint)read);
                    write.Write(buffer, 0, read);
                    await Send(input, write.ToArray(), ct);
                }
                // pending maps each outstanding id to its byte count, credited to confirmed once
                // acknowledged.
                pending.Add(id, read); id++; offset += read;
            }
            // Statuses may arrive in any order; Remove both matches the id and rejects unknown or
            // repeated ids. For a 32769-byte file the round sends id 2 with 32768 bytes at offset
            // 0 and id 3 with 1 byte at offset 32768, reaches end of file, and accepts statuses 3
            // then 2.
            while (pending.Count > 0)
            {
                var status = await Receive(output, ct);
                if (status.Byte() != 101 || !pending.Remove(status.U32(), out var size))
                    throw new IOException("Nieprawidłowe potwierdzenie WRITE.");
                var code = status.U32();
                if (code != 0) throw StatusError(status, "Zapis", code);
                status.Text(); status.Text(); status.End();
                confirmed += size;
            }
            // Progress is throttled to one report per 250 ms, checked only after a whole round is
            // acknowledged.
            if (report.ElapsedMilliseconds >= 250) { progress.Report(confirmed); report.Restart(); }
        }
        // CLOSE must succeed too, so the transfer counts as done only after the server confirms
        // the handle closed; the final Report gives the exact total.
        var close = await Request(input, output, 4, id, handle, ct);
        if (close.Type != 101) throw new IOException("Nieprawidłowa odpowiedź CLOSE.");
        var closeCode = close.Reader.U32();
        if (closeCode != 0) throw StatusError(close.Reader, "Zamknięcie pliku", closeCode);
        close.Reader.Text(); close.Reader.Text(); close.Reader.End();
        progress.Report(confirmed);
    }
    /// <summary>
    /// Renames source to destination in one short ssh SFTP session under a 90-second limit, with
    /// the same profile checks and process handling as UploadExclusive; both paths go through
    /// FileExplorer.RemotePath first.
    /// </summary>
    internal static async Task RenameNoReplace(Profile p, string source, string destination, CancellationToken ct)
    {
        if (p.Mode != "Key") throw new InvalidOperationException("Wymagany profil SSH z kluczem.");
        FileExplorer.RemotePath(source);
        FileExplorer.RemotePath(destination);
        NativeClients.SftpIdentity(p);
        await NativeClients.EnsureAgent(p, ct);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(90));
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OpenSSH", "ssh.exe")) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false)
        };
        foreach (var arg in NativeClients.SftpSubsystemArgs(p)) psi.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(psi) ?? throw new IOException("Nie uruchomiono SSH/SFTP.");
        var stderr = process.StandardError.ReadToEndAsync(limit.Token);
        try
        {
            await RenameProtocol(process.StandardInput.BaseStream,
                process.StandardOutput.BaseStream, source, destination, limit.Token);
            process.StandardInput.Close();
            await process.WaitForExitAsync(limit.Token);
            string error = await stderr;
            if (process.ExitCode != 0) throw new IOException("Nie potwierdzono zmiany nazwy: " + error.Trim());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("Nie potwierdzono zmiany nazwy. Odśwież katalog."); }
        finally { try { if (!process.HasExited) process.Kill(true); } catch { } }
    }
    /// <summary>
    /// Sends INIT, then one RENAME with type 18 and id 1 carrying the old and new paths, and
    /// requires a STATUS with id 1 and code 0; a nonzero code surfaces the server's message through
    /// StatusError.
    /// </summary>
    internal static async Task RenameProtocol(Stream input, Stream output, string source, string destination, CancellationToken ct)
    {
        await Send(input, Packet(1, 3), ct);
        var version = await Receive(output, ct);
        if (version.Byte() != 2 || version.U32() != 3) throw new IOException("Wymagany SFTP v3.");
        while (version.Remaining > 0) { version.Blob(); version.Blob(); }
        using var body = new MemoryStream();
        body.WriteByte(18);
        PutU32(body, 1);
        PutBlob(body, Utf8.GetBytes(source));
        PutBlob(body, Utf8.GetBytes(destination));
        await Send(input, body.ToArray(), ct);
        var response = await Receive(output, ct);
        if (response.Byte() != 101 || response.U32() != 1) throw new IOException("Nieprawidłowa odpowiedź RENAME.");
        var code = response.U32();
        if (code != 0) throw StatusError(response, "Zmiana nazwy", code);
        response.Text(); response.Text(); response.End();
    }
    /// <summary>
    /// Lists target through one ssh SFTP session limited to 90 seconds, returning Read's result
    /// only after ssh exits with code 0, and logs the entry count through SshDiagnostics.
    /// </summary>
    internal static async Task<Listing> Browse(Profile p, string target, CancellationToken ct)
    {
        if (p.Mode != "Key") throw new InvalidOperationException("Wymagany profil SSH z kluczem.");
        NativeClients.SftpIdentity(p);
        await NativeClients.EnsureAgent(p, ct);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(90));
        var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OpenSSH", "ssh.exe")) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false)
        };
        foreach (var arg in NativeClients.SftpSubsystemArgs(p)) psi.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(psi) ?? throw new IOException("Nie uruchomiono podsystemu SSH/SFTP.");
        var stderr = process.StandardError.ReadToEndAsync(limit.Token);
        try
        {
            var result = await Read(process.StandardInput.BaseStream,
                process.StandardOutput.BaseStream, target, limit.Token);
            process.StandardInput.Close();
            await process.WaitForExitAsync(limit.Token);
            string error = await stderr;
            if (process.ExitCode != 0) throw new IOException($"SSH/SFTP: kod {process.ExitCode}. {error.Trim()}");
            SshDiagnostics.Write("sftp", "directory.ok", result.Entries.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return result;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TimeoutException("Odczyt katalogu SFTP przekroczył 90 sekund."); }
        catch (EndOfStreamException ex)
        {
            // When the stream ended before a reply, stderr text is added only if ssh has already
            // exited and its error output was fully read, so building the message never waits on
            // the pipe.
            string error = process.HasExited && stderr.IsCompletedSuccessfully ? stderr.Result.Trim() : "";
            throw new IOException("Serwer zakończył podsystem SFTP przed odpowiedzią. " + error, ex);
        }
        finally { try { if (!process.HasExited) process.Kill(true); } catch { } }
    }
    /// <summary>
    /// Offline self-check using memory streams in place of the ssh pipes. outputSide is loaded with
    /// the server's replies in order and inputSide records what the client sent, so each scenario
    /// checks both parsing and the exact request sequence.
    /// </summary>
    internal static void SelfTest()
    {
        using var s = new MemoryStream();
        PutU32(s, 3);
        // Appends one NAME entry with ATTRS flags 0x0D, meaning size, permissions and the time
        // pair; the long listing text is arbitrary and must be ignored.
        void name(string n, uint mode, ulong size)
        {
            PutBlob(s, Utf8.GetBytes(n)); PutBlob(s, Utf8.GetBytes("dowolny format 29 lis 2026")); PutU32(s, 0x0D);
            Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, size); s.Write(b);
            PutU32(s, mode); PutU32(s, 0); PutU32(s, 1795946400);
        }
        // Three entries are written under the count of 3, including '.', which ReadNames must
        // skip, leaving two.
        name(".", 16877, 4096); name("katalog z odstępem", 16877, 4096); name("źródło.tar.gz", 33152, 49152);
        var entries = ReadNames(new Reader(s.ToArray()));
        if (entries.Length != 2 || entries[0].Kind != 'd' || entries[0].Name != "katalog z odstępem"
            || entries[1].Name != "źródło.tar.gz" || entries[1].Kind != '-' || entries[1].Size != "49152")
            throw new InvalidDataException("SFTP binary metadata");
        // Dropping the last byte must make the parser throw IOException; reaching the next
        // statement means truncated input was accepted.
        try { _ = ReadNames(new Reader(s.ToArray()[..^1])); throw new InvalidOperationException("Truncated SFTP accepted"); }
        catch (IOException) { }

        using var outputSide = new MemoryStream();
        using var inputSide = new MemoryStream();
        // Frames a scripted server reply into outputSide, adding the 4-byte length as Send would.
        void packet(byte type, uint id, Action<Stream>? payload = null)
        {
            using var body = new MemoryStream();
            body.WriteByte(type); PutU32(body, id); payload?.Invoke(body);
            PutU32(outputSide, (uint)body.Length); body.Position = 0; body.CopyTo(outputSide);
        }
        void status(uint id, uint code) => packet(101, id, b => { PutU32(b, code); PutBlob(b, []); PutBlob(b, []); });
        // Replies for a listing session: VERSION 3, a one-name REALPATH answer of /root, a handle,
        // one NAME batch for READDIR id 3, end of directory for id 4, and success for CLOSE id 5.
        packet(2, 3);
        packet(104, 1, b => { PutU32(b, 1); PutBlob(b, Utf8.GetBytes("/root")); PutBlob(b, []); PutU32(b, 0); });
        packet(102, 2, b => PutBlob(b, [0, 1, 2, 3]));
        packet(104, 3, b => b.Write(s.ToArray()));
        status(4, 1); status(5, 0);
        outputSide.Position = 0;
        var listing = Read(inputSide, outputSide, ".", CancellationToken.None).GetAwaiter().GetResult();
        // outputSide must be fully consumed, showing Read neither stopped early nor skipped a
        // reply.
        if (listing.Path != "/root" || listing.Entries.Length != 2 || outputSide.Position != outputSide.Length)
            throw new InvalidDataException("SFTP session transcript");
        inputSide.Position = 0;
        // Expected requests in order: INIT, REALPATH, OPENDIR, two READDIRs and CLOSE, with
        // nothing after them.
        foreach (byte expectedType in new byte[] { 1, 16, 11, 12, 12, 4 })
        {
            var request = Receive(inputSide, CancellationToken.None).GetAwaiter().GetResult();
            if (request.Byte() != expectedType) throw new InvalidDataException("SFTP request sequence");
        }
        if (inputSide.Position != inputSide.Length) throw new InvalidDataException("Unexpected SFTP requests");
        // Both streams are emptied and rewound between scenarios so each starts from a clean
        // transcript.
        outputSide.SetLength(0); outputSide.Position = 0;
        inputSide.SetLength(0); inputSide.Position = 0;
        packet(2, 3);
        status(1, 0);
        outputSide.Position = 0;
        RenameProtocol(inputSide, outputSide, "/root/a b", "/root/c d",
            CancellationToken.None).GetAwaiter().GetResult();
        inputSide.Position = 0;
        var renameInit = Receive(inputSide, CancellationToken.None).GetAwaiter().GetResult();
        if (renameInit.Byte() != 1 || renameInit.U32() != 3) throw new InvalidDataException("RENAME init");
        var rename = Receive(inputSide, CancellationToken.None).GetAwaiter().GetResult();
        if (rename.Byte() != 18 || rename.U32() != 1 || rename.Text() != "/root/a b" ||
            rename.Text() != "/root/c d") throw new InvalidDataException("RENAME request");
        rename.End();
        outputSide.SetLength(0); outputSide.Position = 0;
        inputSide.SetLength(0); inputSide.Position = 0;
        packet(2, 3);
        // Status code 4 in answer to RENAME must raise IOException.
        status(1, 4);
        outputSide.Position = 0;
        try
        {
            RenameProtocol(inputSide, outputSide, "/root/a", "/root/b",
                CancellationToken.None).GetAwaiter().GetResult();
            throw new InvalidOperationException("RENAME failure accepted");
        }
        catch (IOException) { }

        // One-connection upload: SFTP v3 exclusive create, pipelined writes,
        // ordered statuses and close verification.
        outputSide.SetLength(0); outputSide.Position = 0;
        inputSide.SetLength(0); inputSide.Position = 0;
        packet(2, 3);
        packet(102, 1, b => PutBlob(b, [5, 6]));
        // Acknowledgements are scripted out of order, 3 before 2, to exercise the pending lookup;
        // status 4 answers CLOSE.
        status(3, 0); status(2, 0); status(4, 0);
        outputSide.Position = 0;
        // 32769 bytes forces one full 32 KiB chunk and a one-byte second chunk, whose value 0x42
        // is checked at offset 32768.
        byte[] payload = new byte[32769];
        payload[32768] = 0x42;
        using var sourceFile = new MemoryStream(payload);
        var progress = new TestReporter();
        WriteFileProtocol(inputSide, outputSide, sourceFile, "/root/test.part", progress,
            CancellationToken.None).GetAwaiter().GetResult();
        if (progress.Last != payload.Length || outputSide.Position != outputSide.Length)
            throw new InvalidDataException("SFTP upload acknowledgement");
        inputSide.Position = 0;
        var uploadInit = Receive(inputSide, CancellationToken.None).GetAwaiter().GetResult();
        if (uploadInit.Byte() != 1 || uploadInit.U32() != 3) throw new InvalidDataException("SFTP upload init");
        var openRequest = Receive(inputSide, CancellationToken.None).GetAwaiter().GetResult();
        if (openRequest.Byte() != 3 || openRequest.U32() != 1 || openRequest.Text() != "/root/test.part" ||
            openRequest.U32() != 0x2A || openRequest.U32() != 4 || openRequest.U32() != 384)
            throw new InvalidDataException("SFTP exclusive create");
        openRequest.End();
        for (uint id = 2; id <= 3; id++)
        {
            var write = Receive(inputSide, CancellationToken.None).GetAwaiter().GetResult();
            if (write.Byte() != 6 || write.U32() != id || !write.Blob().SequenceEqual<byte>([5, 6]) ||
                (long)write.U64() != (id == 2 ? 0 : 32768))
                throw new InvalidDataException("SFTP upload write");
            var written = write.Blob();
            if (written.Length != (id == 2 ? 32768 : 1) || (id == 3 && written[0] != 0x42))
                throw new InvalidDataException("SFTP payload");
            write.End();
        }
        var uploadClose = Receive(inputSide, CancellationToken.None).GetAwaiter().GetResult();
        if (uploadClose.Byte() != 4 || uploadClose.U32() != 4 || !uploadClose.Blob().SequenceEqual<byte>([5, 6]) ||
            inputSide.Position != inputSide.Length) throw new InvalidDataException("SFTP upload close");

        // Nonzero status is a hard SFTP failure.
        outputSide.SetLength(0); outputSide.Position = 0;
        inputSide.SetLength(0); inputSide.Position = 0;
        // Here OPEN gets a failure status, as an existing file would under exclusive create, and
        // the upload must throw before sending any WRITE.
        packet(2, 3);
        status(1, 4);
        outputSide.Position = 0;
        sourceFile.Position = 0;
        try
        {
            WriteFileProtocol(inputSide, outputSide, sourceFile, "/root/existing", progress,
                CancellationToken.None).GetAwaiter().GetResult();
            throw new InvalidOperationException("SFTP exclusive create failure accepted");
        }
        catch (IOException) { }
    }
    /// <summary>
    /// Progress sink that keeps only the last reported value, so the test can compare it with the
    /// file length.
    /// </summary>
    private sealed class TestReporter : IProgress<long>
    {
        public long Last;
        public void Report(long value) => Last = value;
    }
}
