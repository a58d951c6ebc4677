namespace InfraPilot;

static class NativeOnboarding
{
    internal static Task<(string Pub, string Priv)> Generate(bool encrypted, CancellationToken ct) => throw new NotImplementedException();
    internal static string Fp(string pub) => throw new NotImplementedException();
    internal static bool AgentContains(string listing, string pub) => throw new NotImplementedException();
    internal static string Resource(string name) => throw new NotImplementedException();
    internal static Task<Profile> Deploy(Form owner, NativeVault vault, Profile candidate, string keyUser, string rootMethod, string keyStorage, bool manual, CancellationToken ct, string? password = null, string operationId = "") => throw new NotImplementedException();
    internal static Task<Profile> DeployNas(Form owner, NativeVault vault, Profile p, string storage, CancellationToken ct) => throw new NotImplementedException();
    internal static Task Policy(Form owner, Profile p, string mode, CancellationToken ct, string operationId = "") => throw new NotImplementedException();
    internal static Task Offboard(Form owner, Profile p) => throw new NotImplementedException();
}
