/*
 * Appends one UTF-8 line per SSH diagnostic event to a daily UTC-dated file under the Logs folder.
 * Control characters are stripped from each field, and each field is cut to 300 characters. A
 * shared lock serializes writers. Any exception, including a null field, is swallowed, so callers
 * never see logging fail.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace InfraPilot;

internal static class SshDiagnostics
{
    static readonly object Gate = new();
    internal static string Folder => Path.Combine(Program.BasePath, "Logs");

    internal static void Write(string operation, string phase, string detail = "")
    {
        static string Clean(string s) => new(s.Where(a => !char.IsControl(a)).Take(300).ToArray());
        if (string.IsNullOrEmpty(operation)) return;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "ssh-" + DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log"),
                    $"{DateTimeOffset.UtcNow:O} | {Clean(operation)} | {Clean(phase)} | {Clean(detail)}\n", new UTF8Encoding(false));
                // After each write, matching files last written more than 30 days ago are deleted,
                // and a file that cannot be deleted is skipped.
                foreach (string f in Directory.EnumerateFiles(Folder, "ssh-????-??-??.log"))
                    if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-30)) try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception) { }
    }
}
