/*
 * Entry point with three modes: a backup-copy worker, a self-test, or the normal window. The
 * window only starts after a single-instance mutex is acquired and no update mutex is found.
 */
using System.Text.Json;

namespace InfraPilot;

internal static class Program
{
    public const bool Admin = true;
    public static string Edition => "Admin";
    public static string BasePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLENO", "SSHManager");
    public static string SshDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
    [STAThread]
    static void Main(string[] args)
    {
        // Worker mode needs exactly three arguments and returns the copy result as the exit code
        // without initializing any UI.
        if (args.Length == 3 && args[0] == "--backup-copy")
        {
            Environment.ExitCode = NativeBackup.CopyWorker(args[1], args[2]);
            return;
        }
        if (args.Contains("--self-test"))
        {
            ApplicationConfiguration.Initialize();
            // When --expect-user is present, the exit code is 2 and the self-test is not run.
            Environment.ExitCode = args.Contains("--expect-user") ? 2 : SelfTest.Run();
            return;
        }
        Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", null);
        using Mutex mutex = new(false, "Local\\InfraPilotNativeParity" + Edition);
        bool ok;
        // An abandoned mutex means an earlier instance ended while still owning it. Ownership then
        // passes to this call, so start-up continues.
        try { ok = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { ok = true; }
        if (!ok) { MessageBox.Show("InfraPilot jest już otwarty."); return; }
        try
        {
            // If the update mutex exists, an installer is running, so the app stops. The finally
            // block still releases the instance mutex.
            try { using Mutex update = Mutex.OpenExisting("Local\\InfraPilotNativeUpdate" + Edition); MessageBox.Show("Trwa aktualizacja InfraPilot. Uruchom program po zakończeniu instalacji."); return; }
            catch (WaitHandleCannotBeOpenedException) { }
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
        finally { mutex.ReleaseMutex(); }
    }
}
