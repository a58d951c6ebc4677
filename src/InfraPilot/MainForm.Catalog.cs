/*
 * Coordinates the catalog actions of the main form: launching file and SFTP clients, importing
 * keys, trashing and restoring profiles, running bridge commands, making encrypted backups, and
 * reloading and painting the profile tree and list. The shared flags nativeSftpBusy,
 * catalogEditBusy, nativeBackupBusy and backupSnapshot, together with bridge.Busy and
 * bridge.Deployment, are checked at entry so conflicting operations are refused. An operation that
 * sets one of the three bool flags clears it again in finally. Changes set dirty through
 * Interlocked, and set backupPending with lastChange, which CheckBackup reads to start a
 * background backup. Reload loads the catalog and compares it with the current profiles, then
 * PaintList filters, pages and fills the list.
 */
namespace InfraPilot;

sealed partial class MainForm : Form
{
    async Task OpenFiles(Profile p)
    {
        // Refuses while another launch is running or the form is closing; SftpNative shares the
        // same flag, so they cannot overlap.
        if (nativeSftpBusy || closing) return;
        nativeSftpBusy = true;
        // The explorer opens only when WaitAgent reports true; a cancellation through life.Token
        // is swallowed silently.
        try { if (await WaitAgent(p)) FileExplorer.Open(this, p, life.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closing) MessageBox.Show(this, ex.Message, "Pliki"); }
        finally { nativeSftpBusy = false; }
    }
    async Task ImportPrivate(Profile p)
    {
        // catalogEditBusy, set next, makes Execute, backups and the other catalog editors refuse
        // until finally clears it.
        if (!CanEditCatalog()) return;
        catalogEditBusy = true;
        try
        {
            using OpenFileDialog f = new()
            {
                CheckFileExists = true, Multiselect = false,
                Title = "Istniejący klucz prywatny OpenSSH ED25519"
            };
            // Cancelling the dialog returns through finally, so the busy flag is cleared and the
            // vault button is refreshed.
            if (f.ShowDialog(this) != DialogResult.OK) return;
            // The vault is prepared before the file is read, so ReadPrivateForProfile's PEM text
            // can go straight to ImportExistingKey for this profile.
            await EnsureVault();
            string pem = await NativeClients.ReadPrivateForProfile(p, f.FileName, life.Token);
            await vault.ImportExistingKey(p, pem, life.Token);
            MessageBox.Show(this, "Klucz zapisany i zweryfikowany. Odblokuj i zsynchronizuj Bitwarden Desktop. Oryginalny plik pozostaje bez zmian.", "Import klucza");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closing) MessageBox.Show(this, ex.Message, "Import klucza"); }
        finally { catalogEditBusy = false; VaultButton(); }
    }
    async Task SftpNative(Profile p)
    {
        // Password profiles and locally stored keys go through the bridge command "WinSCP / SFTP";
        // only keys with other storage take the native path below.
        if (p.Mode != "Key" || p.KeyStorage=="Local") { await Execute("WinSCP / SFTP", new[] { p }); return; }
        if (nativeSftpBusy) return;
        nativeSftpBusy = true;
        try
        {
            if (!await WaitAgent(p)) return;
            status.Text = "Test WinSCP…";
            await NativeClients.Sftp(p, life.Token);
            if (closing) return;
            status.Text = "WinSCP uruchomiony.";
            // The launch is recorded only when no other catalog writer or backup is active;
            // otherwise the record is skipped rather than waited for.
            if (!bridge.Busy && !bridge.Deployment && !catalogEditBusy && !nativeBackupBusy)
                await NativeEdit(() => { NativeCatalog.RecordLaunch(RecordsPath, p); });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On a native failure the user may fall back to the bridge procedure; the question is
            // only asked while the form is not closing.
            if (!closing && MessageBox.Show(this, ex.Message + "\r\nUżyć zgodnej procedury WinSCP?", "WinSCP",
                MessageBoxButtons.YesNo) == DialogResult.Yes)
                await Execute("WinSCP / SFTP", new[] { p });
        }
        finally { nativeSftpBusy = false; }
    }
    async Task TrashNative()
    {
        if (!CanEditCatalog()) return;
        Profile[] targets = SelectedProfiles(); if (targets.Length == 0) return;
        // The prompt counts all targets but lists at most eight as group / name, and No is the
        // default button.
        if (MessageBox.Show(this, "Przenieść do kosza " + targets.Length + " profili? Hasła i klucze pozostają bez zmian.\r\n" +
            string.Join("\r\n", targets.Take(8).Select(p => p.Group + " / " + p.Name)),
            "InfraPilot", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The whole selection captured above is trashed through NativeEdit.
        await NativeEdit(() => { NativeCatalog.Trash(RecordsPath, targets); });
    }
    async Task UndoNative()
    {
        if (!CanEditCatalog()) return;
        try
        {
            // LastTrash runs off the UI thread; null means there is no batch to restore.
            string? batch = await Task.Run(() => NativeCatalog.LastTrash(RecordsPath));
            if (batch == null) { MessageBox.Show(this, "Kosz jest pusty."); return; }
            if (MessageBox.Show(this, "Przywrócić ostatnią partię profili? Istniejące pliki nie zostaną nadpisane.", "InfraPilot", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // Only the batch returned by LastTrash is passed to UndoTrash.
            await NativeEdit(() => { NativeCatalog.UndoTrash(RecordsPath, batch); });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }
    async Task OpenLinuxService(Profile p)
    {
        if (!CanEditCatalog()) return;
        catalogEditBusy = true;
        // Whether this succeeds, fails or is cancelled, finally marks the catalog dirty, queues a
        // backup and starts Reload without awaiting it.
        try
        {
            // When SshPlatform.CanRoot allows it, the profile is swapped for the one
            // ResolveSynologyRoot returns from the records folder; otherwise the original profile
            // is shown.
            Profile target = SshPlatform.CanRoot(p, true) ? await NativeClients.ResolveSynologyRoot(p, RecordsPath, life.Token) : p;
            // Checked again after the await, because closing may have started meanwhile.
            if (!closing && !closed) LinuxServiceCenter.Show(this, target, life.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closing) MessageBox.Show(this, ex.Message, "Linux Service Center"); }
        finally { catalogEditBusy = false; backupPending = true; lastChange = DateTime.UtcNow; Interlocked.Exchange(ref dirty, 1); _ = Reload(); }
    }
    void NativeScriptDialog(Profile? p)
    {
        if (!CanEditCatalog()) return;
        catalogEditBusy = true;
        // A null profile opens the script library, any other the runner for that profile; a backup
        // is queued only when the dialog returns without throwing.
        try { if (p == null) NativeScripts.Library(this, false); else NativeScripts.Runner(this, p, life.Token); backupPending = true; lastChange = DateTime.UtcNow; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "InfraPilot"); }
        finally { catalogEditBusy = false; }
    }
    async Task BackupNative(bool mail, bool background = false)
    {
        // Any concurrent operation blocks the backup; background callers return without a message.
        if (closing || closed || nativeBackupBusy || catalogEditBusy || bridge.Busy || bridge.Deployment)
        {
            if (!background && !closing)
                MessageBox.Show(this, "Trwa zapis lub inna operacja. Spróbuj ponownie.");
            return;
        }
        // When encryption is not configured, interactive callers run the "Szyfrowanie kopii"
        // bridge setup and continue only if it configured it; background calls give up.
        if (!NativeBackup.Configured)
        {
            if (background) return;
            await Execute("Szyfrowanie kopii", Array.Empty<Profile>());
            if (!NativeBackup.Configured) return;
        }
        // backupSnapshot = 1 makes Execute refuse; the lambda passed to Create resets it to 0, and
        // finally resets it again in every case.
        nativeBackupBusy = true; Interlocked.Exchange(ref backupSnapshot, 1);
        try
        {
            status.Text = "Szyfrowanie kopii…";
            string backupFile = await NativeBackup.Create(mail, life.Token, () => Interlocked.Exchange(ref backupSnapshot, 0));
            if (closing || closed) return;
            status.Text = "Kopia gotowa: " + Path.GetFileName(backupFile);
            // With mail set, a message draft is prepared for the new backup file.
            if (mail) NativeBackup.Draft(this, backupFile);
            if (!background) MessageBox.Show(this, "Zapisano zaszyfrowaną kopię lokalną. Sprawdź raport celu sieciowego.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        { backupPending = true; lastChange = DateTime.UtcNow;
            // On failure backupPending and lastChange were reset just above, so CheckBackup
            // retries after another 60 quiet seconds.
            if (!background && !closing) MessageBox.Show(this, ex.Message, "Backup");
            if (!closing) status.Text = "Błąd backupu: " + ex.GetType().Name; }
        finally { Interlocked.Exchange(ref backupSnapshot, 0); nativeBackupBusy = false; }
    }
    async Task Execute(string command, Profile[] targets, string value = "", bool background = false)
    {
        if (closing || closed) return;
        // Refuses while a catalog edit or a backup snapshot holds the catalog.
        if (catalogEditBusy || Volatile.Read(ref backupSnapshot) != 0)
        { if (!background) MessageBox.Show(this, "Zapis katalogu w toku.", "InfraPilot"); return; }
        // If the bridge is busy with auto-backup, an interactive call polls up to 30 times at 200
        // ms, about 6 seconds, and then falls into the busy check below.
        if (bridge.Busy && bridge.CurrentAction == "auto-backup" && !background)
            for (int i = 0; i < 30 && bridge.Busy; i++) await Task.Delay(200);
        if (closing || closed) return;
        if (bridge.Busy)
        {
            if (!background) MessageBox.Show(this, "Trwa: " + bridge.CurrentAction + ". Dokończ widoczne okno lub wybierz Narzędzia → Zatrzymaj operacje pomocnicze.", "InfraPilot");
            return;
        }
        // During an SSH deployment only these four commands are refused; any other command
        // proceeds.
        if (bridge.Deployment && command is "add-key" or "Dodaj profil" or "Dodaj grupowo" or "vault-lock")
        {
            if (!background) MessageBox.Show(this, "Wdrażanie SSH jeszcze trwa. Zakończ operację w jej terminalu. Zwykła sesja SSH nie blokuje dodawania.", "InfraPilot");
            return;
        }
        if (!background) status.Text = "Operacja: " + command;
        try
        {
            // When the bridge is not running it borrows the vault session.
            if (!bridge.Running) bridge.BorrowedSession = vault.Session;
            if (command=="add-key") SshDiagnostics.Write("bridge", "powershell.wizard.start");
            // Targets are passed by Id together with the group of the current tree scope.
            await bridge.Run(command, targets.Select(x => x.Id), value, scope.Group, life.Token);
            if (command == "add-key") SshDiagnostics.Write("bridge", "powershell.wizard.returned");
            if (closing || closed) return;
            // A rust-refresh for exactly one target caches bridge.RustInfo under that profile's
            // Id.
            if (command == "rust-refresh" && targets.Length == 1) rustInfo[targets[0].Id]=bridge.RustInfo;
            // The button shows the lock label when either the bridge or the vault reports
            // unlocked.
            if (toolbarButtons.TryGetValue("Odblokuj sejf", out Button? lockButton))
                lockButton.Text=bridge.Unlocked||vault.Unlocked ? "Zablokuj CLI" : "Odblokuj CLI";
            if (command is "Biblioteka skryptow" or "Skrypt / Screen" or "Szyfrowanie kopii")
            { backupPending=true; lastChange = DateTime.UtcNow; }
            // Interactive commands force a reload by marking dirty and starting Reload without
            // awaiting it.
            if (!background) { status.Text = "Zakończono obsługę polecenia. Sprawdź wynik w oknie operacji.";
                Interlocked.Exchange(ref dirty, 1); _ = Reload(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closed && !closing)
            { if (!background) MessageBox.Show(this, ex.Message, "InfraPilot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (command=="add-key") SshDiagnostics.Write("bridge","powershell.wizard.error",ex.GetType().Name);
                status.Text = "Błąd modułu zgodności. " + ex.GetType().Name; } }
    }
    async Task OpenLegacy()
    {
        // Refuses while any administrative operation is running.
        if (bridge.Busy || bridge.Deployment || catalogEditBusy || nativeBackupBusy) { MessageBox.Show(this, "Najpierw zakończ operacje administracyjne."); return; }
        if (MessageBox.Show(this, "Zatrzymać operacje pomocnicze i uruchomić starszą wersję awaryjną? Nie używaj obu edycji tego samego katalogu jednocześnie.", "InfraPilot", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // The bridge is stopped and the vault locked first; if locking throws, Forget is called
        // instead.
        await bridge.Stop();
        try { await vault.Lock(life.Token); } catch { vault.Forget(); }
        try
        {
            // The form closes only if starting the legacy client does not throw.
            NativeClients.Legacy();
            Close();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }
    async Task CheckBackup()
    {
        if (closing || closed) return;
        string secret = NativeBackup.PasswordFile;
        string report = Path.Combine(Program.BasePath, "backup-status.txt");
        try
        {
            // Without the password file the text asks for setup; otherwise it shows the trimmed
            // report or a no-report notice, read off the UI thread.
            backupStatus.Text = await Task.Run(() =>
                !File.Exists(secret) ? "Backup: ustaw szyfrowanie kopii (menu Backup)."
                : File.Exists(report) ? File.ReadAllText(report).Trim() : "Backup: brak raportu.", life.Token);
            // Scheduling is skipped while anything is busy or no password file exists.
            if (closing || closed || bridge.Busy || bridge.Deployment || catalogEditBusy || nativeBackupBusy || !File.Exists(secret)) return;
            // Example: a change at 12:00:00 makes a backup due on the first check after 12:01:00;
            // independently, one runs once 24 hours have passed since lastBackup.
            if ((backupPending && DateTime.UtcNow - lastChange > TimeSpan.FromSeconds(60))
                || (DateTime.UtcNow - lastBackup) >= TimeSpan.FromHours(24))
            {
                // Both values are reset before the await, so a check that runs during the backup
                // does not start a second one.
                backupPending = false;
                lastBackup = DateTime.UtcNow;
                await BackupNative(false, true);
            }
        }
        catch (OperationCanceledException) { }
        catch { if (!closed) backupStatus.Text = "Backup: nie można odczytać raportu."; }
    }
    void SetupWatch()
    {
        // Only one watcher is kept; if the folder is missing it returns with watch null, and the
        // next Reload tries again.
        if (watch != null) return;
        // On any failure the partly built watcher is disposed and the user is told to refresh by
        // hand.
        try
        {
            string folder = RecordsPath;
            if (!Directory.Exists(folder)) return;
            watch = new FileSystemWatcher(folder, "*.txt")
            { NotifyFilter = NotifyFilters.FileName|NotifyFilters.Size|NotifyFilters.LastWrite };
            // The handlers only set dirty to 1 and never reload themselves; without a
            // SynchronizingObject they run on thread-pool threads, hence Interlocked.
            FileSystemEventHandler changed = (_,_) => Interlocked.Exchange(ref dirty, 1);
            watch.Changed+=changed;watch.Created+=changed;watch.Deleted+=changed;
            watch.Renamed+=(_,_) => Interlocked.Exchange(ref dirty, 1);
            // Watcher errors such as a buffer overflow also mark dirty.
            watch.Error+=(_,_) => Interlocked.Exchange(ref dirty, 1);
            watch.EnableRaisingEvents = true;
        }
        catch { watch?.Dispose(); watch=null; status.Text="Obserwator katalogu niedostępny — użyj Odśwież."; }
    }
    async Task Reload()
    {
        // loading prevents overlapping reloads; dirty is cleared before loading so a change
        // arriving during the load sets it again.
        if (loading || closing || closed) return;
        loading = true; Interlocked.Exchange(ref dirty, 0);
        try
        {
            (Profile[] loaded, int missing) = await Catalog.LoadAsync(RecordsPath, life.Token);
            if (closing || closed) return;
            // dataChanged uses Profile equality; treeChanged compares only TreeIdentity tuples,
            // and is also true when the tree has no nodes.
            bool dataChanged = !profiles.SequenceEqual(loaded);
            bool treeChanged = tree.Nodes.Count == 0 || !profiles.Select(TreeIdentity).SequenceEqual(loaded.Select(TreeIdentity));
            // While the list or tree scrolls outside a catalog edit, the loaded data is dropped
            // and dirty set again, so a later Reload applies it.
            if ((dataChanged||treeChanged)&&!catalogEditBusy&&(list.Scrolling||tree.Scrolling))
            { Interlocked.Exchange(ref dirty, 1); return; }
            // A change only in the skipped count repaints the list without rebuilding the tree.
            bool skippedChanged = skipped != missing;
            profiles = loaded; skipped = missing;
            if (dataChanged || treeChanged || skippedChanged)
            {
                if (treeChanged) BuildTree();
                PaintList();
                // Any data or tree change queues a backup for CheckBackup.
                if (dataChanged || treeChanged) { backupPending = true; lastChange = DateTime.UtcNow; }
            }
            if (watch == null) SetupWatch();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closing) status.Text = "Błąd odczytu katalogu: " + ex.GetType().Name; }
        finally { loading = false; }
    }
    /// <summary>
    /// Only these fields shape the tree; changes to other fields repaint the list without a
    /// rebuild.
    /// </summary>
    static (string Id, string Group, string Category, string Name, string Mode) TreeIdentity(Profile p) =>
        (p.Id, p.Group, p.Category, p.Name, p.Mode);

    /// <summary>
    /// Key and Password both map to ssh; unknown modes map to other.
    /// </summary>
    string ProfileIcon(Profile p) => p.Mode switch { "Key" or "Password" => "ssh", "RDP" => "rdp", "VNC" => "vnc", "RustDesk" => "rust", "WinBox" => "winbox", "HTTP" or "HTTPS" => "web", _ => "other" };
    static string CategoryIcon(string category) => category switch
    { "Serwery Linux" => "linux", "Serwery Windows" => "windows", "Komputery" => "computer", "Routery" => "router",
        "Przełączniki" => "switch", "NAS" => "nas", "Wirtualizacja" => "hypervisor", "Panele WWW" => "web", "RustDesk" => "rust",
        "VNC" => "vnc", _ => "other" };
    void BuildTree()
    {
        // rebuilding makes PaintList return while nodes are replaced; BeginUpdate defers redrawing
        // until EndUpdate.
        rebuilding = true; tree.BeginUpdate();
        try
        {
        // Expanded nodes are recorded by Name and re-expanded after the rebuild.
        HashSet<string> expanded = new();
        void Scan(TreeNode n) { if (n.IsExpanded) expanded.Add(n.Name); foreach (TreeNode child in n.Nodes) Scan(child); }
        foreach (TreeNode n in tree.Nodes) Scan(n);
        tree.Nodes.Clear();
        TreeNode root = AddNode(tree.Nodes, "Wszyscy klienci", new Scope("", "", ""), "root");
        // The selected node is the root when scope has no group, a group node when scope names
        // only a group, a category node when it has no Id, or the profile node matching the Id.
        TreeNode? selected = scope.Group.Length == 0 ? root : null;
        foreach (IGrouping<string,Profile> group in profiles.GroupBy(p => p.Group))
        {
            TreeNode g = AddNode(root.Nodes, group.Key, new Scope(group.Key, "", ""), "folder");
            if (scope.Group == group.Key && scope.Category.Length == 0) selected = g;
            foreach (IGrouping<string,Profile> category in group.GroupBy(p => p.Category))
            {
                TreeNode c = AddNode(g.Nodes, category.Key, new Scope(group.Key, category.Key, ""), CategoryIcon(category.Key));
                if (scope.Group == group.Key && scope.Category == category.Key && scope.Id.Length == 0) selected = c;
                foreach (Profile p in category)
                {
                    TreeNode x = AddNode(c.Nodes, p.Name + " [" + (p.Mode is "Key" or "Password" ? "SSH" : p.Mode) + "]",
                        new Scope(group.Key, category.Key, p.Id), ProfileIcon(p));
                    // The matching profile also rewrites scope with its current group and
                    // category, so a profile moved to another group stays selected.
                    if (p.Id == scope.Id) { selected = x; scope = new Scope(group.Key, category.Key, p.Id); }
                }
                if (expanded.Contains(c.Name)) c.Expand();
            }
            if (expanded.Contains(g.Name)) g.Expand();
        }
        root.Expand();
        // If the scoped node no longer exists, scope falls back to the root and the detail is
        // hidden.
        if (selected == null) { scope=new("","",""); selected=root; detailShown=false; }
        tree.SelectedNode = selected; selected.EnsureVisible();
        }
        finally { tree.EndUpdate(); rebuilding = false; }
    }
    void ClearFilter()
    {
        rebuilding=true;
        // rebuilding makes PaintList return during the resets, so the list is painted once below.
        try { search.Clear(); favorites.Checked=false; page=0; filterTimer.Stop(); }
        finally { rebuilding=false; }
        PaintList();
    }
    IEnumerable<Profile> Filter()
    {
        // Scope, checkbox and query are captured once; the result is lazy and is enumerated by
        // each caller.
        Scope current = scope; bool onlyFavorites = favorites.Checked; string query = search.Text.Trim();
        return profiles.Where(p => (current.Group.Length==0||p.Group==current.Group)
            && (current.Category.Length==0||p.Category==current.Category) && (current.Id.Length==0||p.Id==current.Id)
            && (!onlyFavorites||p.Favorite) && (query.Length==0||p.Matches(query)));
    }
    /// <summary>
    /// Index 0 gives 50 rows, 1 gives 100, any other index unlimited.
    /// </summary>
    int PageSize() => perPage.SelectedIndex switch { 0 => 50, 1 => 100, _ => int.MaxValue };
    /// <summary>
    /// Example: 120 results at 50 per page give Ceiling(2.4) = 3 pages; zero results still give 1.
    /// </summary>
    int PageCount() => Math.Max(1, (int)Math.Ceiling(Filter().Count() / (double)PageSize()));
    void PaintList()
    {
        if (closed || closing || rebuilding) return;
        Profile[] all = Filter().ToArray(); int size = PageSize(); int pages = Math.Max(1, (int)Math.Ceiling(all.Length / (double)size));
        // Clamping keeps the page valid, e.g. page index 5 with 3 pages becomes 2.
        page = Math.Clamp(page, 0, pages-1);
        Profile[] pageItems = all.Skip(page * size).Take(size).ToArray();
        // The list is rebuilt only when the scope or the page contents changed; otherwise only the
        // labels below update.
        if (!Equals(paintedScope, scope) || !paintedPage.SequenceEqual(pageItems))
        {
        // Selected Ids, the top row and the detail profile are captured before Clear so they can
        // be restored afterwards.
        HashSet<string> wanted = list.SelectedItems.Cast<ListViewItem>().Select(x => (x.Tag as Profile)?.Id).Where(x => x != null).ToHashSet()!;
        string? top = (list.TopItem?.Tag as Profile)?.Id;
        string? previous = selected?.Id;
        rebuilding = true;
        try
        {
            list.BeginUpdate(); List<ListViewItem> rows = new(pageItems.Length);
            try
        {
            list.Items.Clear(); list.Groups.Clear(); Dictionary<string, ListViewGroup> groups = new();
            foreach (Profile p in pageItems)
            {
                if (!groups.TryGetValue(p.Group, out ListViewGroup? group)) { group = new ListViewGroup(p.Group); groups[p.Group] = group; }
                ListViewItem it = new(p.Name) { Tag = p, Group = group, ImageKey = IconKey(ProfileIcon(p)), UseItemStyleForSubItems = false };
                it.SubItems.Add(MonitorText(p));
                it.SubItems[1].ForeColor = MonitorColor(p);
                it.SubItems.AddRange(new[] { p.Protocol, p.Type, p.Address, p.Access, p.User, p.Mode == "RustDesk" ? "-" : p.Port.ToString(), p.Group, p.Location, p.Description });
                // Stripes alternate by row position within the page and are applied to every cell,
                // because UseItemStyleForSubItems is false.
                Color bg = rows.Count % 2 == 0 ? UiTheme.Paper : Stripe;
                it.BackColor = bg; foreach (ListViewItem.ListViewSubItem cell in it.SubItems) cell.BackColor = bg;
                rows.Add(it);
            }
            list.Groups.AddRange(groups.Values.ToArray()); list.Items.AddRange(rows.ToArray());
        }
        finally { list.EndUpdate(); }
            foreach (ListViewItem it in rows)
            {
                if (it.Tag is not Profile p) continue;
                // Restores earlier selections, the scoped profile, and the previously detailed
                // profile while detail is shown.
                if (wanted.Contains(p.Id) || p.Id == scope.Id || (detailShown && p.Id == previous)) it.Selected = true;
            }
            // A single result is selected automatically.
            if (list.SelectedItems.Count == 0 && list.Items.Count == 1) list.Items[0].Selected = true;
            // selected holds a profile only when exactly one row is selected.
            selected = list.SelectedItems.Count == 1 ? (Profile)list.SelectedItems[0].Tag : null;
            if (top != null)
            {
                ListViewItem? it = rows.FirstOrDefault(x => (x.Tag as Profile)?.Id == top);
                if (it != null && list.IsHandleCreated) list.TopItem = it;
            }
            paintedPage = pageItems; paintedScope = scope;
        }
        finally { rebuilding = false; }
        }
        // Example: page index 1, size 50, 120 results give first 51 and last Min(120, 100) = 100;
        // the long cast avoids overflow when size is int.MaxValue.
        int first = all.Length == 0 ? 0 : page * size + 1, last = (int)Math.Min(all.Length, (long)page * size + size);
        string label = $"Strona {page+1}/{pages}  |  {first}–{last} z {all.Length}";
        if (pageText.Text != label) pageText.Text = label;
        status.Text = $"Zapisane profile: {profiles.Length} | Wyniki: {all.Length} | Na stronie: {list.Items.Count} | Pominięto: {skipped}";
        bool empty = all.Length == 0;
        // The empty-state panel is toggled only when its visibility actually changes.
        if (this.empty.Visible != empty) { this.empty.Visible = empty; if (empty) this.empty.BringToFront(); }
        PaintDetail();
    }
}
