namespace InfraPilot;

sealed record Profile(string Id, string Name, string Group, string Type, string Mode, string Host, int Port,
    string User, string Description, string Location, string PublicKey, string KeyStorage,
    string CredentialStorage, string VaultId, string RustId, string WebUrl,
    string BeszelUrl, string BravebexUrl, bool Favorite)
{
    public string Platform { get; init; } = "";
    public string SerialPort { get; init; } = "";
    public int SerialBaud { get; init; }
    public string SerialPreset { get; init; } = "";
    public string Category => Mode switch { "RustDesk" => "RustDesk", "VNC" => "VNC", "HTTP" or "HTTPS" => "Panele WWW",
        _ => Type switch { "Linux" => "Serwery Linux", "Windows" => "Serwery Windows", "Computer" => "Komputery",
            "MikroTik" => "Routery", "Switch" => "Przełączniki", "Hypervisor" => "Wirtualizacja", "NAS" => "NAS", _ => "Inne" } };
    public string Protocol => (Mode switch { "Key" => "SSH", "Password" => "SSH (hasło)", _ => Mode }) +
        ((Mode is "Key" or "Password") && Type is "Linux" or "Hypervisor" or "NAS" ? " / SFTP" : "") +
        (RustId.Length > 0 && Mode != "RustDesk" ? " / RustDesk" : "") +
        (BravebexUrl.Length > 0 ? " / BravebexDesk" : "");
    public string Access => Mode == "Key" ? "Klucz SSH" : !CredentialStorage.Equals("Local", StringComparison.OrdinalIgnoreCase) ? (VaultId.Length <= 0 ? (Mode == "RDP" ? "Windows / RDP" : Mode == "Password" ? "Hasło SSH" : "Klient") :
        "Vaultwarden") : "Lokalnie / DPAPI";
    public string Address => Mode is "HTTP" or "HTTPS" ? WebUrl : Host;
    public bool Matches(string query) => new[] { Name, Group, Type, Platform, Mode, Host, User, Description, Location, WebUrl, RustId }
        .Any(s => s.Contains(query, StringComparison.OrdinalIgnoreCase));
}
