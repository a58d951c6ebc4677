/*
 * Maps the four supported platform names to a device type, NAS or Hypervisor. It also decides
 * which SSH actions to offer from a profile's mode, type, platform and user, plus an admin flag.
 */
namespace InfraPilot;

internal static class SshPlatform
{
    internal static readonly string[] Names = ["Synology DSM", "QNAP QTS / QuTS hero", "Proxmox VE", "VMware ESXi"];

    internal static string Device(string platform) => platform switch
    {
        "Synology DSM" or "QNAP QTS / QuTS hero" => "NAS",
        "Proxmox VE" or "VMware ESXi" => "Hypervisor",
        _ => "",
    };

    internal static bool IsNas(string platform) => platform is "Synology DSM" or "QNAP QTS / QuTS hero";

    internal static bool NasKey(Profile p) => p.Mode == "Key" && p.Type == "NAS" && IsNas(p.Platform);
    internal static bool CanInstallKey(Profile p) => p.Mode == "Password" && p.Type == "NAS" && IsNas(p.Platform);
    /// <summary>
    /// Root key install is only offered to admins on a Synology NAS profile whose user is not
    /// already root.
    /// </summary>
    internal static bool CanInstallRootKey(Profile p, bool admin)
        => admin && p.Type == "NAS" && p.Platform == "Synology DSM" && p.User != "root" && p.Mode is "Password" or "Key";
    internal static bool CanDeployNas(Profile p, bool admin) => CanInstallKey(p) || CanInstallRootKey(p, admin);

    /// <summary>
    /// Returns the platform only when the mode is Password or Key, and Key is used only with a NAS
    /// platform, and the device matches the platform's type. For example, Proxmox VE with Key gives
    /// an empty string.
    /// </summary>
    internal static string Valid(string platform, string mode, string device)
        => mode is "Password" or "Key" && (mode == "Password" || IsNas(platform)) && Device(platform).Length > 0 && Device(platform) == device
            ? platform : "";
        /// <summary>
        /// Suggests root as the first login only for admins on a hypervisor platform, and gives
        /// empty otherwise.
        /// </summary>
        internal static string InitialLogin(string platform, bool admin)
        => admin && platform is "Proxmox VE" or "VMware ESXi" ? "root" : "";
    internal static bool CanRoot(Profile p, bool admin)
        => admin && p.Mode is "Password" or "Key" && p.Platform == "Synology DSM" && p.User != "root";
}
