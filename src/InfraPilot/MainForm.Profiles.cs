/*
 * Handles the catalogue side of the main form: importing, adding and editing profiles, storing
 * profile credentials either in a local DPAPI-protected file or in the vault, locking and
 * unlocking the vault, and launching native clients. Most methods that change the catalogue share
 * one shape. They check CanEditCatalog, set catalogEditBusy, and run file work through Task.Run
 * with life.Token. Their finally blocks then set backupPending, stamp lastChange, set dirty with
 * Interlocked, await Reload, clear catalogEditBusy and refresh the vault button. EnsureVault is
 * the gate before vault access, and SaveCredentialsCore is the credential save path reused by
 * editing, adding and NAS key installation.
 */
using System.Text.Json.Nodes;

namespace InfraPilot;

internal sealed partial class MainForm : Form {
    /// <summary>
    /// Imports profiles either from the vault item list (www true) or from a chosen CSV file. The
    /// user then picks a subset, and each picked candidate is added to the catalogue file.
    /// Cancellation through life.Token ends quietly; any other error is shown unless the form is
    /// closing.
    /// </summary>
    async Task ImportNative(bool www) {
        if (!CanEditCatalog()) {
            return;
        }
        // The default target group is "WWW" for a vault import. For a CSV import it is the current
        // scope group, or "IMPORT" when that is empty: scope.Group "LAB" suggests "LAB", while an
        // empty scope suggests "IMPORT". A blank answer aborts before anything is marked busy.
        var group = NativeScripts.Ask(this, "Grupa docelowa", www ? "WWW" : scope.Group.Length > 0 ? scope.Group : "IMPORT");
        if (string.IsNullOrWhiteSpace(group)) {
            return;
        }
        // The early returns inside the try below still pass through finally, so the busy flag is
        // cleared and dirty is set even when nothing was imported.
        catalogEditBusy = true;
        try {
            NativeImport.Candidate[] allCandidates;
            if (www) {
                await EnsureVault();
                var items = await vault.List(life.Token);
                // Candidate building runs off the UI thread. Only the vault listing itself is
                // awaited directly after EnsureVault has unlocked it.
                allCandidates = await Task.Run(() => NativeImport.FromVault(items, group), life.Token);
            } else {
                using var dialog = new OpenFileDialog { Filter = "CSV|*.csv" };
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                allCandidates = await Task.Run(() => NativeImport.Csv(dialog.FileName, group), life.Token);
            }
            if (allCandidates.Length == 0) {
                MessageBox.Show(this, "Nie znaleziono pasujących profili.");
                return;
            }
            var chosen = NativeImport.Select(this, allCandidates);
            if (chosen.Length == 0) {
                return;
            }
            // Each write runs on a worker thread. A candidate the writer rejects with
            // InvalidDataException counts as skipped and the loop goes on. For example, 5 chosen
            // with 1 rejected reports "Dodano: 4 | pominięto: 1". Any other exception stops the
            // loop and reaches the outer handler, and records already written stay in the
            // catalogue.
            var totals = await Task.Run(() => {
                var added = 0;
                var skipped = 0;
                foreach (var candidate in chosen) {
                    // Checked per candidate, so a shutdown stops the import between writes rather
                    // than in the middle of one.
                    life.Token.ThrowIfCancellationRequested();
                    try {
                        NativeCatalog.Add(RecordsPath, candidate.Mode,
                            candidate.Address, candidate.Port, candidate.User, candidate.Group,
                            candidate.Name, "Import " + (www ? "WWW" : "CSV"), "", candidate.Device,
                            "");
                        added++;
                    } catch (InvalidDataException) {
                        skipped++;
                    }
                }
                return (added, skipped);
            }, life.Token);
            // Only reached when the loop finished. It flags a backup and the change time before
            // the catalogue is reloaded and the counts are shown.
            backupPending = true;
            lastChange = DateTime.UtcNow;
            Interlocked.Exchange(ref dirty, 1);
            await Reload();
            MessageBox.Show(this, $"Dodano: {totals.added} | pominięto: {totals.skipped}");
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            if (!closing) {
                MessageBox.Show(this, exception.Message, "Import");
            }
        } finally {
            catalogEditBusy = false;
            Interlocked.Exchange(ref dirty, 1);
            VaultButton();
        }
    }
    /// Sets the vault toolbar button caption from the current lock state.
    void VaultButton() {
        if (closing || closed) {
            return;
        }
        // The button is found by its original caption key, which stays fixed while its Text
        // switches. It reads as a lock action when either the vault or the bridge reports being
        // unlocked.
        if (toolbarButtons.TryGetValue("Odblokuj sejf", out var button)) {
            button.Text = vault.Unlocked || bridge.Unlocked ? "Zablokuj CLI" : "Odblokuj CLI";
        }
    }
    /// <summary>
    /// Called before every vault access in this file. It throws instead of unlocking while the
    /// bridge is deploying or busy, so callers show the message through their own catch.
    /// </summary>
    async Task EnsureVault() {
        if (bridge.Deployment || bridge.Busy) {
            throw new InvalidOperationException("Trwa operacja administracyjna. Zakończ ją przed odblokowaniem sejfu.");
        }
        // A running bridge is stopped only when the vault is still locked. An already unlocked
        // vault leaves the bridge running.
        if (!vault.Unlocked && bridge.Running) {
            await bridge.Stop();
        }
        await vault.Ensure(this, life.Token);
        VaultButton();
    }
    /// <summary>
    /// Locks when anything is unlocked, or when lockOnly forces it even if nothing reports
    /// unlocked; otherwise it unlocks through EnsureVault.
    /// </summary>
    async Task ToggleVault(bool lockOnly = false) {
        if (!CanEditCatalog()) {
            return;
        }
        catalogEditBusy = true;
        try {
            if (vault.Unlocked || bridge.Unlocked || lockOnly) {
                await bridge.Stop();
                // The bridge is stopped first. Forget runs in finally, so the in-memory vault
                // state is dropped even if the Lock call throws.
                try {
                    await vault.Lock(life.Token);
                } finally {
                    vault.Forget();
                }
            } else {
                await EnsureVault();
            }
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, "Vaultwarden");
        } finally {
            catalogEditBusy = false;
            VaultButton();
        }
    }
    /// <summary>
    /// Key profiles are accepted only when SshPlatform.NasKey allows them. The finally block
    /// reloads the catalogue even after a cancelled or failed save, because the record may already
    /// have been written.
    /// </summary>
    async Task CredentialNative(Profile target) {
        if ((target.Mode == "Key" && !SshPlatform.NasKey(target)) || !CanEditCatalog()) {
            return;
        }
        catalogEditBusy = true;
        try {
            if (await SaveCredentialsCore(target) is not null && !closing) {
                MessageBox.Show(this, "Zapisano ustawienia poświadczeń profilu.", "InfraPilot");
            }
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            if (!closing) {
                MessageBox.Show(this, exception.Message, "Zapis niepotwierdzony");
            }
        } finally {
            backupPending = true;
            lastChange = DateTime.UtcNow;
            Interlocked.Exchange(ref dirty, 1);
            await Reload();
            catalogEditBusy = false;
            VaultButton();
        }
    }
    /// Shared save path for Login / hasło and for credential storage migration.
    /// It does not start a connection or close the dialog.
    async Task<Profile?> SaveCredentialsCore(Profile target) {
        // A null result means the dialog was cancelled. Otherwise it yields the login, the chosen
        // store ("Local", "Vault" or another value meaning detach) and the typed password.
        var submitted = NativeCredentials.Dialog(this, target);
        if (submitted is null) {
            return null;
        }
        var (user, store, password) = submitted.Value;
        // A key profile that NasKey accepts keeps its login; only the other settings can change.
        if (SshPlatform.NasKey(target) && user != target.User) {
            throw new InvalidDataException("Nie zmieniaj loginu profilu klucza. Utwórz osobny profil dla innego konta.");
        }
        // The vault item link is kept only when the login is unchanged, so an entry saved for the
        // old login is not carried over to a new one.
        var candidate = target with {
            User = user,
            VaultId = user == target.User ? target.VaultId : ""
        };
        // RDP and Password profiles need a non-empty login; other modes may leave it empty.
        if (target.Mode is "RDP" or "Password" && user.Length == 0) {
            throw new InvalidDataException("Podaj login.");
        }
        // Rejects a save whose endpoint, compared case-insensitively, matches another profile's.
        // The profile's own Id is excluded, so saving the same endpoint again is allowed.
        if (profiles.Any(other => other.Id != target.Id &&
                string.Equals(WindowsSecrets.Endpoint(other), WindowsSecrets.Endpoint(candidate),
                    StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidDataException("Taki profil już istnieje.");
        }
        var itemId = "";
        // For Local, a blank password reuses the secret already stored for the candidate's path.
        // Keeping the login and leaving the password empty re-encrypts the existing one; a changed
        // login with no file there fails with "Podaj hasło."
        if (store == "Local") {
            if (password.Length == 0) {
                password = WindowsSecrets.ReadHex(WindowsSecrets.LocalPasswordPath(candidate));
            }
            if (password.Length == 0) {
                throw new InvalidDataException("Podaj hasło.");
            }
            var path = WindowsSecrets.LocalPasswordPath(candidate);
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new IOException());
            WindowsSecrets.Text(path, WindowsSecrets.EncryptHex(password));
            // Reads the file back and compares it with the plain password, so a DPAPI write that
            // cannot be decrypted fails the save before the record is changed.
            if (WindowsSecrets.ReadHex(path) != password) {
                throw new IOException("Nie potwierdzono DPAPI.");
            }
        } else if (store == "Vault") {
            // HTTP profiles need explicit consent before a login is put in the vault; a refusal
            // returns null with nothing written.
            if (target.Mode == "HTTP" && MessageBox.Show(this,
                    "Panel HTTP nie szyfruje logowania. Kontynuować?", "WWW", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes) {
                return null;
            }
            await EnsureVault();
            // The returned vault item id is stored in the record. For Local and for detach, itemId
            // stays empty.
            itemId = await vault.SaveLogin(this, candidate, password, life.Token);
        } else if (MessageBox.Show(this,
                "Odłączyć zapisane poświadczenia od profilu? Wpis Vaultwarden pozostanie.",
                "InfraPilot", MessageBoxButtons.YesNo) != DialogResult.Yes) {
            // Any store other than Local or Vault means detach. Declining the prompt returns null
            // before the record is touched, and the vault entry itself is never deleted here.
            return null;
        }
        // The record update uses the original target plus the new login, store and item id. It
        // runs only after the secret was stored or the detach was confirmed.
        await Task.Run(() => NativeCatalog.Credential(RecordsPath, target, user, store, itemId));
        // The old local secret file is removed when the profile leaves Local storage or changes
        // login, since the file path is derived from the profile. A failed delete is ignored.
        if (target.CredentialStorage == "Local") {
            if (store != "Local" || target.User != user) {
                try {
                    File.Delete(WindowsSecrets.LocalPasswordPath(target));
                } catch {
                    // A record change is authoritative; stale DPAPI cleanup must not undo it.
                }
            }
        }
        // Re-reads the record from the path held in target.Id. The returned profile reflects what
        // was actually written, and a record that no longer parses is reported as an unconfirmed
        // save.
        return Catalog.Parse(target.Id, File.ReadAllLines(target.Id))
            ?? throw new InvalidDataException("Nie potwierdzono zapisu profilu.");
    }
    /// <summary>
    /// Local profiles decrypt their stored file. Every other storage value goes to the vault, which
    /// is unlocked first if needed.
    /// </summary>
    async Task<string> Secret(Profile target) {
        if (target.CredentialStorage == "Local") {
            return WindowsSecrets.ReadHex(WindowsSecrets.LocalPasswordPath(target));
        }
        await EnsureVault();
        return await vault.Password(target, life.Token);
    }
    /// <summary>
    /// Resolves the root key profile for a Synology target and launches SSH with it. The launch is
    /// recorded directly while this method holds the busy flag.
    /// </summary>
    async Task ConnectSynologyRoot(Profile target) {
        if (!CanEditCatalog()) {
            return;
        }
        catalogEditBusy = true;
        try {
            status.Text = "Synology: szukam klucza root…";
            var rootProfile = await NativeClients.ResolveSynologyRoot(target, RecordsPath, life.Token);
            NativeClients.Connect(rootProfile, false);
            NativeCatalog.RecordLaunch(RecordsPath, rootProfile);
            status.Text = "Uruchomiono SSH root przez klucz (bez hasła NAS).";
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            if (!closing) {
                MessageBox.Show(this, exception.Message, "Synology SSH root");
            }
        } finally {
            backupPending = true;
            lastChange = DateTime.UtcNow;
            Interlocked.Exchange(ref dirty, 1);
            await Reload();
            catalogEditBusy = false;
            VaultButton();
        }
    }
    /// Opens the native protocol client for one profile.
    async Task ConnectNative(Profile target) {
        // Profiles that CanRoot accepts go through the root key path instead of their own
        // credentials.
        if (SshPlatform.CanRoot(target, true)) {
            await ConnectSynologyRoot(target);
            return;
        }
        var recorded = false;
        // Legacy clients get the password injected: RDP through NativeCredentials.Rdp, SSH through
        // PuTTY. This holds the catalogue busy flag while the secret is fetched.
        if (NativeClients.NeedsLegacy(target)) {
            if (!CanEditCatalog()) {
                return;
            }
            catalogEditBusy = true;
            try {
                var password = await Secret(target);
                if (target.Mode == "RDP") {
                    NativeCredentials.Rdp(this, target, password, profiles);
                } else if (!await NativeCredentials.Putty(target, password, life.Token)) {
                    MessageBox.Show(this, "PuTTY nie odebrał hasła. Otworzę SSH w trybie ręcznym; hasło można znaleźć w sejfie.");
                    NativeClients.Connect(target, true);
                }
                recorded = true;
            } catch (OperationCanceledException) {
            } catch (Exception exception) {
                // On failure the user may fall back to a manual connection. Only a successful
                // fallback marks the launch as recorded.
                if (!closing &&
                    MessageBox.Show(this, exception.Message + "\r\nPołączyć ręcznie?", "InfraPilot",
                        MessageBoxButtons.YesNo) == DialogResult.Yes) {
                    try {
                        NativeClients.Connect(target, true);
                        recorded = true;
                    } catch (Exception fallback) {
                        MessageBox.Show(this, fallback.Message);
                    }
                }
            } finally {
                catalogEditBusy = false;
                VaultButton();
            }
        } else {
            try {
                // Key profiles wait until the SSH agent is usable. Giving up in WaitAgent cancels
                // the connection without an error.
                if (target.Mode == "Key" && !await WaitAgent(target)) {
                    return;
                }
                NativeClients.Connect(target);
                recorded = true;
            } catch (Exception exception) {
                if (!closing) {
                    MessageBox.Show(this, exception.Message, "InfraPilot");
                }
            }
        }
        // The launch is recorded only when no bridge, catalogue or backup operation is running and
        // the form is not closing; otherwise it is not recorded at all.
        if (recorded && !bridge.Busy && !bridge.Deployment && !catalogEditBusy && !nativeBackupBusy && !closing) {
            await NativeEdit(() => NativeCatalog.RecordLaunch(RecordsPath, target));
        }
    }
    /// <summary>
    /// An automatic run (manual false) only checks the SSH agent, and only when profiles depend on
    /// it or on the vault. A manual run also checks the CLI vault and offers login or unlock. A
    /// second call while one is running returns at once.
    /// </summary>
    async Task StartupVault(bool manual) {
        if (checkingVault || closing || closed) {
            return;
        }
        // Key profiles whose key is not stored locally are the ones that need the agent.
        var keys = profiles.Where(profile => profile.Mode == "Key" &&
            !profile.KeyStorage.Equals("Local", StringComparison.OrdinalIgnoreCase)).ToArray();
        // An automatic run does nothing when no key profile needs the agent and no profile keeps
        // its password in the vault.
        if (!manual && keys.Length == 0 && !profiles.Any(profile => profile.CredentialStorage == "Vault")) {
            return;
        }
        checkingVault = true;
        try {
            if (keys.Length > 0 || manual) {
                string listing;
                try {
                    listing = await NativeClients.AgentListing(life.Token);
                    // At least one listed key must appear in the agent listing. A profile whose
                    // public key cannot be read counts as absent; for example, 3 vault keys with
                    // none listed raise the IOException below.
                    if (keys.Length > 0 && !keys.Any(profile => {
                            try {
                                return NativeOnboarding.AgentContains(listing, WindowsSecrets.PublicKey(profile));
                            } catch {
                                return false;
                            }
                        })) {
                        throw new IOException("Agent nie udostępnia żadnego klucza z katalogu.");
                    }
                    if (!closing) {
                        status.Text = "Bitwarden SSH Agent: klucze dostępne.";
                    }
                } catch (Exception exception) when (exception is not OperationCanceledException) {
                    if (closing) {
                        return;
                    }
                    try {
                        NativeClients.OpenBitwardenDesktop();
                        status.Text = "Odblokuj Bitwarden Desktop i zsynchronizuj sejf.";
                    } catch (Exception openException) {
                        MessageBox.Show(this, exception.Message + "\r\n" + openException.Message,
                            "Bitwarden Desktop");
                    }
                    // After offering the desktop app, an automatic run stops here. A manual run
                    // goes on to check the CLI vault.
                    if (!manual) {
                        return;
                    }
                }
            }
            if (!manual || closing) {
                return;
            }
            string state;
            try {
                state = await vault.Status(life.Token);
            } catch (Exception exception) when (exception is not OperationCanceledException) {
                if (!closing) {
                    MessageBox.Show(this, exception.Message + "\r\nSejf > Konto CLI. SSH może działać niezależnie.", "Sejf • CLI");
                }
                return;
            }
            // An unauthenticated CLI can only be fixed by logging in, so unlock is not offered in
            // that case.
            if (state == "unauthenticated") {
                if (MessageBox.Show(this, "Bitwarden CLI nie jest zalogowany. Uruchomić logowanie?",
                        "Sejf", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                    await Execute("vault-login", Array.Empty<Profile>(), "", false);
                }
                return;
            }
            // Offers unlock when either the local vault object or the CLI status says locked.
            if (!vault.Unlocked || state != "unlocked") {
                if (MessageBox.Show(this, "Sejf CLI jest zablokowany. Odblokować teraz?",
                        "Sejf", MessageBoxButtons.YesNo) == DialogResult.Yes) {
                    await EnsureVault();
                }
            }
            if (!closing) {
                VaultButton();
                status.Text = vault.Unlocked ? "Sejf CLI odblokowany." : "Sejf CLI zablokowany (tryb ograniczony).";
            }
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            if (!closing) {
                MessageBox.Show(this, exception.Message, "Sejf");
            }
        } finally { checkingVault = false; }
    }
    /// <summary>
    /// Retries EnsureAgent until it succeeds, the user chooses anything other than Retry, the token
    /// is cancelled or the form starts closing. Only success returns true.
    /// </summary>
    async Task<bool> WaitAgent(Profile target) {
        var opened = false;
        while (!closing) {
            try {
                await NativeClients.EnsureAgent(target, life.Token);
                return true;
            } catch (OperationCanceledException) {
                return false;
            } catch (Exception exception) {
                // The desktop app is launched at most once per call, and only for keys not stored
                // locally. Retries after that only show the prompt again.
                if (!opened && !target.KeyStorage.Equals("Local", StringComparison.OrdinalIgnoreCase)) {
                    opened = true;
                    try {
                        NativeClients.OpenBitwardenDesktop();
                    } catch (Exception openException) {
                        if (!closing) {
                            MessageBox.Show(this, openException.Message, "Bitwarden Desktop");
                        }
                    }
                }
                if (closing) {
                    return false;
                }
                var choice = MessageBox.Show(this, exception.Message +
                    "\r\nOdblokuj Bitwarden Desktop, zsynchronizuj i naciśnij Ponów.",
                    "SSH Agent", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Warning);
                if (choice != DialogResult.Retry) {
                    return false;
                }
            }
        }
        // Reached only when closing became true between attempts.
        return false;
    }
    /// <summary>
    /// Opens SSH in a tab once the agent is ready. A false result from WaitAgent ends quietly.
    /// </summary>
    async Task OpenSshTab(Profile target) {
        try {
            if (await WaitAgent(target)) {
                NativeClients.OpenSshTab(target);
            }
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            if (!closing) {
                MessageBox.Show(this, exception.Message, "SSH w karcie");
            }
        }
    }
    /// Edits an existing record through the native C# catalogue writer.
    async Task EditNativeProfile(bool rename) {
        // The selection is captured once, so later selection changes do not redirect the edit.
        var target = selected;
        if (target is null) {
            MessageBox.Show(this, "Wybierz urządzenie.");
            return;
        }
        if (!CanEditCatalog()) {
            return;
        }
        // The dialog gets every existing group name for suggestions and starts from the target's
        // own group and data.
        using var editor = new NativeProfileDialog(profiles.Select(profile => profile.Group), target.Group, null, target, rename);
        if (editor.ShowDialog(this) != DialogResult.OK) {
            return;
        }
        // The edited values are copied into locals that the NativeEdit lambdas capture.
        var label = editor.LabelText;
        var description = editor.Description;
        var location = editor.LocationText;
        var device = editor.Device;
        var group = editor.GroupName;
        var platform = editor.Platform;
        if (rename) {
            await NativeEdit(() => NativeCatalog.Rename(RecordsPath, target, label));
        } else {
            await NativeEdit(() => NativeCatalog.Edit(RecordsPath, target, label, description, location, device, group, platform));
        }
    }
    /// <summary>
    /// Handles two separate paths. The "SSH — klucz" mode deploys a new key profile through
    /// onboarding; every other mode adds a record, then optionally saves credentials and installs a
    /// NAS key.
    /// </summary>
    async Task AddNativeProfile(string? mode = null, Profile? seed = null) {
        if (!CanEditCatalog()) {
            return;
        }
        using var editor = new NativeProfileDialog(profiles.Select(profile => profile.Group), scope.Group, mode, null, false, seed);
        if (editor.ShowDialog(this) != DialogResult.OK) {
            return;
        }
        if (editor.Mode == "SSH — klucz") {
            var keyUser = editor.User;
            var keyGroup = editor.GroupName;
            var keyHost = editor.Host;
            // An empty label falls back to the host name.
            var keyLabel = editor.LabelText.Length == 0 ? editor.Host : editor.LabelText;
            var keyPort = editor.Port;
            // Control characters are rejected because the candidate below is built from "Key:
            // value" lines. A newline in a field would otherwise add or override record lines.
            if (Array.Exists(new[] { keyUser, keyGroup, keyHost, keyLabel, editor.Description, editor.LocationText }, value => value.Any(char.IsControl))) {
                MessageBox.Show(this, "Niedozwolony znak w polu.");
                return;
            }
            // This temporary profile, with User root and Device Linux, is used only to validate
            // the fields and check for a duplicate endpoint. The real login (keyUser) is passed
            // separately to Deploy.
            var candidate = Catalog.Parse("candidate", ["Mode: Key", "Host: " + keyHost, "Port: " + keyPort, "User: root", "Group: " + keyGroup, "Label: " + keyLabel, "Description: " + editor.Description, "Location: " + editor.LocationText, "Device: Linux"]);
            if (candidate is null || profiles.Any(profile => WindowsSecrets.Endpoint(profile).Equals(
                    WindowsSecrets.Endpoint(candidate), StringComparison.OrdinalIgnoreCase))) {
                MessageBox.Show(this, "Nieprawidłowy lub istniejący profil SSH.");
                return;
            }
            catalogEditBusy = true;
            var savedKey = false;
            // A 12-character hex id ties together all diagnostic entries for this onboarding run.
            var operationId = Guid.NewGuid().ToString("N")[..12];
            try {
                // Logging in as root forces the "root" method; otherwise the method chosen in the
                // dialog is used.
                var rootMethod = keyUser == "root" ? "root" : editor.RootMethod;
                SshDiagnostics.Write(operationId, "onboarding.start",
                    candidate.Host + ":" + candidate.Port);
                if (editor.KeyStorage == "Vault") {
                    await EnsureVault();
                }
                SshDiagnostics.Write(operationId, "onboarding.vault_ready");
                var deployed = await NativeOnboarding.Deploy(this, vault, candidate, keyUser,
                    rootMethod, editor.KeyStorage, false, life.Token, null, operationId);
                // Set only once Deploy returns. The error message then tells the user the key
                // profile exists and warns about the state of the SSH policy.
                savedKey = true;
                SshDiagnostics.Write(operationId, "onboarding.profile_saved");
                backupPending = true;
                lastChange = DateTime.UtcNow;
                Interlocked.Exchange(ref dirty, 1);
                await Reload();
                status.Text = "SSH: zapisano i przetestowano profil.";
                // Blocking password logins runs after the profile is saved and reloaded. A failure
                // here is reported with the savedKey wording.
                if (editor.DisablePasswords) {
                    await NativeOnboarding.Policy(this, deployed, "block", life.Token, operationId);
                }
            } catch (OperationCanceledException) {
                SshDiagnostics.Write(operationId, "onboarding.cancelled");
            } catch (Exception exception) {
                SshDiagnostics.Write(operationId, "onboarding.error", exception.GetType().Name);
                if (!closing) {
                    MessageBox.Show(this, exception.Message + (savedKey
                        ? "\r\nProfil klucza został zapisany. Sprawdź stan polityki SSH przed ponowieniem."
                        : "\r\nSprawdź log SSH lub użyj kreatora PowerShell.") + "\r\nLog: " + SshDiagnostics.Folder,
                        "Wdrożenie SSH");
                }
            } finally {
                catalogEditBusy = false;
                VaultButton();
            }
            return;
        }
        if (!CanEditCatalog()) {
            return;
        }
        var kind = editor.Mode;
        var host = editor.Host;
        var port = editor.Port;
        var user = editor.User;
        var group = editor.GroupName;
        var label = editor.LabelText;
        var description = editor.Description;
        var location = editor.LocationText;
        var device = editor.Device;
        var platform = editor.Platform;
        var store = editor.StoreCredentials;
        var install = editor.InstallNasKey;
        Profile? saved = null;
        catalogEditBusy = true;
        try {
            // The record is written first and returned as a Profile. Every later step works on
            // this saved profile and updates it.
            saved = await Task.Run(() => NativeCatalog.Add(RecordsPath, kind, host, port, user, group, label, description, location, device, platform));
            if (store) {
                // If the credential save is declined or unconfirmed, the profile stays in the
                // catalogue. The finally block still reloads because saved is set.
                var credentialSaved = await SaveCredentialsCore(saved);
                if (credentialSaved is null) {
                    status.Text = "Profil zapisany, ale poświadczenia niepotwierdzone.";
                    MessageBox.Show(this, "Profil pozostał w katalogu, ale nie zapisano poświadczeń. Użyj Login / hasło, aby dokończyć konfigurację.");
                    return;
                }
                saved = credentialSaved;
            }
            if (install) {
                // NAS key installation accepts only Vault or Local key storage; Manual stops here
                // after the record and credentials are already saved.
                if (editor.KeyStorage == "Manual") {
                    throw new InvalidDataException("Dla NAS wybierz Vault albo Local; profil hasłowy zachowano.");
                }
                if (editor.KeyStorage == "Vault") {
                    await EnsureVault();
                }
                saved = await NativeOnboarding.DeployNas(this, vault, saved, editor.KeyStorage, life.Token);
            }
            // The status suffix depends on the steps done: install wins over store. With only
            // store it reads "Profil zapisany: name | poświadczenia skonfigurowane."
            status.Text = "Profil zapisany: " + saved.Name + (install ? " | klucz zweryfikowany." : store ? " | poświadczenia skonfigurowane." : " | bez zapisu hasła.");
            if (install) {
                MessageBox.Show(this, saved.User == "root" && saved.Platform == "Synology DSM"
                    ? "Klucz root zweryfikowany. Połącz lub kliknij dwukrotnie profil Synology, aby użyć klucza root. Dotychczasowy profil administracyjny zachowano."
                    : "Klucz ED25519 zweryfikowany. Profil używa teraz klucza.", "NAS");
            }
        } catch (OperationCanceledException) {
            if (saved is not null && !closing) {
                MessageBox.Show(this, "Konfiguracja anulowana. Wpis pozostaje w katalogu; sprawdź Login / hasło oraz Wdróż klucz NAS.");
            }
        } catch (Exception exception) {
            if (!closed && !closing) {
                MessageBox.Show(this, exception.Message + (saved is null ? "" :
                    "\r\nProfil pozostaje w katalogu; sprawdź zapis poświadczeń i ponów wdrożenie klucza."),
                    "InfraPilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        } finally {
            // Reload runs only when a record was actually created, so an Add that fails leaves the
            // catalogue unmarked.
            if (saved is not null) {
                backupPending = true;
                lastChange = DateTime.UtcNow;
                Interlocked.Exchange(ref dirty, 1);
                await Reload();
            }
            catalogEditBusy = false;
            VaultButton();
        }
    }
    /// Installs a standard ED25519 key on a NAS profile whose account remains
    /// password based.
    async Task InstallExistingNasKey(Profile target) {
        // Runs only for profiles that CanDeployNas accepts, and only while the catalogue can be
        // edited.
        if (!SshPlatform.CanDeployNas(target, true) || !CanEditCatalog()) {
            return;
        }
        // Yes means vault storage, No means a local encrypted key and Cancel aborts; closing the
        // box with Cancel behaves the same.
        var choice = MessageBox.Show(this, "Magazyn klucza: Tak = Vaultwarden, Nie = lokalny klucz szyfrowany, Anuluj = bez zmian.",
            "Wdróż klucz NAS", MessageBoxButtons.YesNoCancel);
        if (choice == DialogResult.Cancel) {
            return;
        }
        var storage = choice == DialogResult.Yes ? "Vault" : "Local";
        catalogEditBusy = true;
        try {
            // A fallback password is offered only when the profile has no Vault or Local
            // credential yet. Declining the credential dialog ends the method, and finally still
            // reloads.
            if (target.CredentialStorage is not ("Vault" or "Local") &&
                MessageBox.Show(this, "Zapisać również hasło awaryjne NAS?", "NAS",
                    MessageBoxButtons.YesNo) == DialogResult.Yes) {
                var credentialSaved = await SaveCredentialsCore(target);
                if (credentialSaved is null) {
                    return;
                }
                target = credentialSaved;
            }
            if (storage == "Vault") {
                await EnsureVault();
            }
            // Uses the profile returned by the credential save when one was made, so the
            // deployment sees the updated record.
            var verified = await NativeOnboarding.DeployNas(this, vault, target, storage, life.Token);
            if (!closing) {
                MessageBox.Show(this, verified.User == "root" && verified.Platform == "Synology DSM"
                    ? "Klucz root zweryfikowany. Połącz lub kliknij dwukrotnie profil Synology, aby użyć klucza root. Konto awaryjne zachowano."
                    : "Klucz zainstalowany i zweryfikowany. Profil oraz jego dotychczasowe dane zachowano.", "NAS");
            }
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            if (!closing) {
                MessageBox.Show(this, exception.Message, "Klucz NAS");
            }
        } finally {
            backupPending = true;
            lastChange = DateTime.UtcNow;
            Interlocked.Exchange(ref dirty, 1);
            await Reload();
            catalogEditBusy = false;
            VaultButton();
        }
    }
    /// Runs the SSH password-login policy (block/allow/status/confirm) on a root key profile.
    async Task PolicyNative(Profile p, string mode) {
        if (!CanEditCatalog()) {
            return;
        }
        catalogEditBusy = true;
        try {
            await NativeOnboarding.Policy(this, p, mode, life.Token);
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            if (!closing) {
                MessageBox.Show(this, exception.Message, "Polityka SSH");
            }
        } finally {
            catalogEditBusy = false;
        }
    }
}
