namespace InfraPilot;

static class NativeCredentials
{
    internal static (string User, string Store, string Password)? Dialog(Form owner, Profile p) => throw new NotImplementedException();
    internal static void Rdp(Form owner, Profile p, string password, Profile[] profiles) => throw new NotImplementedException();
    internal static Task<bool> Putty(Profile p, string password, CancellationToken ct) => throw new NotImplementedException();
}
