/*
 * Builds the built-in script catalog from embedded shell resources and generated diagnostics.
 * Items reads each script body through Read while it builds the list. Every id gets the "factory-"
 * prefix that IsFactory checks for. Admin mode adds maintenance entries before the read-only ones
 * that both modes share. SelfTest builds both catalogs and checks their counts and consistency.
 */
using System.Reflection;

namespace InfraPilot;

static class FactoryScripts
{
    /// <summary>
    /// Loads the embedded resource named "InfraPilot.Assets." plus the file name. A missing
    /// resource throws InvalidDataException, so one absent script makes the whole Items call fail.
    /// </summary>
    static string Read(string file)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InfraPilot.Assets." + file)
            ?? throw new InvalidDataException("Brak skryptu: " + file);
        using var reader = new StreamReader(stream);
        // Line endings become LF, e.g. "a\r\nb" turns into "a\nb", so no carriage returns reach a
        // Linux shell.
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

    /// <summary>
    /// This is an ordinal prefix check. Ids built by Items always carry this prefix, diagnostics
    /// included, e.g. "factory-diag-smart".
    /// </summary>
    public static bool IsFactory(string id) => id.StartsWith("factory-", StringComparison.Ordinal);

    internal static SavedScript[] Items(bool admin)
    {
        var list = new List<SavedScript>();
        // The 12 admin-only entries come first. With the 9 shared ones below, they give the 21
        // that SelfTest expects.
        if (admin)
        {
            Add("apt-refresh", "[APT] 01. Odśwież listy pakietów", "Debian/Ubuntu. Root, Terminal (TTY). Aktualizuje cache; nie instaluje pakietów.");
            Add("apt-upgrade", "[APT] 02. Aktualizacja systemu", "Debian/Ubuntu. Root, Terminal (TTY). Symulacja przed upgrade, potwierdzenie, bez automatycznego restartu.");
            Add("apt-full", "[APT] 03. Pełna aktualizacja pakietów", "Debian/Ubuntu. Terminal (TTY). dist-upgrade może usunąć pakiety; nie zmienia wydania dystrybucji. Wymaga kopii.");
            Add("tools", "[APT] 04. Pakiet narzędzi administratora", "mc, htop, nano, tmux, screen, curl, wget, rsync, unzip, lsof, dnsutils, tcpdump, smartmontools, ncdu, jq, CA. Terminal (TTY).");
            Add("disk-tools", "[APT] 05. Narzędzia do dysków i LVM", "cloud-guest-utils (growpart), lvm2, xfsprogs, e2fsprogs, util-linux, fdisk. Terminal (TTY).");
            // Unlike the Add entries, this body comes from a file without the "daily-" prefix.
            AddScript("dpkg-repair", "[APT] 06. Napraw niedokończone dpkg", "Root Debian/Ubuntu, Terminal (TTY). Wymaga aktualnej kopii, może restartować usługi.", Read("service-dpkg-repair.sh"));
            Add("kernel", "[JĄDRO] Aktualizacja zainstalowanego metapakietu", "Tylko standardowe jądro Debian amd64/arm64 lub Ubuntu generic. Nie usuwa starego jądra; bez restartu. Terminal (TTY).");
            Add("disk-growpart", "[DYSK] 01. Rozszerz partycję growpart", "Kopia danych poza hostem, wybór dysku i numeru, dry-run, lokalna kopia tablicy, wpisanie celu. Nie zmienia FS. Terminal (TTY).");
            Add("lvm-pv", "[DYSK] 02. LVM – powiększ PV", "Po rozszerzeniu dysku/partycji. Wybór PV, symulacja, potwierdzenie. Terminal (TTY).");
            Add("lvm-lv", "[DYSK] 03. LVM – powiększ LV", "Tylko zwykły liniowy LV. Wybór ścieżki i przyrostu GiB, symulacja, potwierdzenie. Terminal (TTY).");
            Add("disk-fs", "[DYSK] 04. Powiększ system plików ext4 / XFS", "Po zwiększeniu urządzenia blokowego. Wybierz zamontowany FS, potwierdź urządzenie. Bez fsck, bez zmniejszania. Terminal (TTY).");
            Add("docker-logs", "[DOCKER] Logi wybranego kontenera", "Ostatnie 200 linii. Wybór nazwy w Terminal (TTY). Logi mogą zawierać dane poufne.");
        }
        // The nine entries from here on are built in both modes, and every one of their names
        // starts with "[ODCZYT]".
        Add("disk-usage", "[ODCZYT] Duże katalogi i zajętość dysku", "Odczyt df oraz du na /; może obciążyć dysk.");
        Add("reboot-check", "[ODCZYT] Czy potrzebny restart?", "Wersja jądra, uptime, reboot-required oraz opcjonalny needrestart w trybie listowania.");
        Diag("overview", "Szybki przegląd Linux", "Host, dyski, RAM, usługi, sieć.");
        Diag("storage", "Dyski, RAID, ZFS", "Partycje, inode, macierze. Bez zmian.");
        Diag("smart", "SMART dysków", "Odczyt SMART, bez uruchamiania self-testów.");
        Diag("services", "Usługi i błędy", "Uszkodzone jednostki, ostatnie błędy.");
        Diag("network", "Sieć i porty", "Interfejsy, trasy i nasłuchujące porty.");
        Diag("packages", "APT / dpkg – stan pakietów", "Lista aktualizacji z cache i audyt pakietów.");
        Diag("docker", "Docker – status i miejsce", "Kontenery, healthcheck, wykorzystanie przestrzeni. Bez prune.");
        return list.ToArray();

        // These local functions append to the captured list. Add maps id "kernel" to resource
        // "daily-kernel.sh".
        void Add(string id, string name, string desc) => AddScript(id, name, desc, Read("daily-" + id + ".sh"));
        void AddScript(string id, string name, string desc, string code) => list.Add(new("factory-" + id, name, desc, code));
        // Diagnostics are generated by LinuxServiceCenter instead of read from resources. Each
        // gets a "diag-" part in its id and a "[ODCZYT] " prefix on its name.
        void Diag(string id, string name, string desc) => AddScript("diag-" + id, "[ODCZYT] " + name, desc,
            LinuxServiceCenter.DiagnosticScript(new LinuxServiceCenter.Procedure(id, name, desc, false)));
    }

    internal static bool SelfTest()
    {
        var admin = Items(true);
        var user = Items(false);
        // Contains relies on SavedScript's equality, because the two Items calls build separate
        // objects. A missing resource throws here instead of returning false.
        return admin.Length == 21 && user.Length == 9 && admin.Select(x => x.Id).Distinct().Count() == admin.Length
            && admin.All(x => IsFactory(x.Id) && x.Code.Length > 0) && user.All(x => x.Name.StartsWith("[ODCZYT]", StringComparison.Ordinal))
            && user.All(x => admin.Contains(x));
    }
}
