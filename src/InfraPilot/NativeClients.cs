using System.Text;

namespace InfraPilot;

static class NativeClients
{
    internal static void Connect(Profile p, bool manual = false) => throw new NotImplementedException();
    internal static bool NeedsLegacy(Profile p) => throw new NotImplementedException();
    internal static void OpenTerminal(Profile p, string command) => throw new NotImplementedException();
    internal static void OpenSshTab(Profile p) => throw new NotImplementedException();
    internal static Task EnsureAgent(Profile p, CancellationToken ct) => throw new NotImplementedException();
    internal static Task<string> AgentListing(CancellationToken ct) => throw new NotImplementedException();
    internal static Task<(int Code, string Output)> Remote(Profile p, string command, byte[]? stdin, CancellationToken ct) => throw new NotImplementedException();
    internal static Task SftpBatch(Profile p, string[] commands, CancellationToken ct, int seconds = 120) => throw new NotImplementedException();
    internal static string SftpIdentity(Profile p) => throw new NotImplementedException();
    internal static string[] SftpSubsystemArgs(Profile p) => throw new NotImplementedException();
    internal static Task<string> ReadConfiguration(Profile p, string command, CancellationToken ct) => throw new NotImplementedException();
    internal static Task<Profile> ResolveSynologyRoot(Profile p, string recordsPath, CancellationToken ct) => throw new NotImplementedException();
    internal static Task Sftp(Profile p, CancellationToken ct) => throw new NotImplementedException();
    internal static Task<string> ReadPrivateForProfile(Profile p, string file, CancellationToken ct) => throw new NotImplementedException();
    internal static void OpenBitwardenDesktop() => throw new NotImplementedException();
    internal static void Legacy() => throw new NotImplementedException();
}
