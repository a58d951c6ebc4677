/*
 * A modal Windows Forms browser for one server profile: it lists remote directories over SFTP and
 * can download, upload, rename, delete, copy, move, chmod, edit text and zip remote items. User
 * actions run inside Guard, which allows one operation at a time, disables the controls, ties a
 * cancellation source to the caller's token and turns failures into a message box. Browse feeds
 * ShowListing, which sets current, redraws the filtered list, syncs the lazily built folder tree
 * and saves the last directory in a per-profile JSON preferences file. Changes validate paths with
 * the static helpers, recheck a fresh listing in several actions, and stage data under temporary
 * .infrapilot names before a final rename. One progress bar switches between an indeterminate
 * marquee, an item count and a byte measurement.
 */
namespace InfraPilot;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// State for one profile's session lives in fields: current is the shown directory, allEntries the
/// sorted listing, transferItems the cut/copy buffer and active the running operation. Event
/// handlers and the continuations of their awaits read and change these fields directly.
/// </summary>
internal sealed class FileExplorer : Form
{
  /// <summary>
  /// Accepts only non-empty text with no control characters and none of the double quote,
  /// backslash, star, question mark, bracket or brace characters. The value can then go between
  /// double quotes in an SFTP batch line with no escaping. Example: /srv/app log becomes "/srv/app
  /// log" with the space kept, while /srv/a*b throws an IOException.
  /// </summary>
  internal static string Quote(string value)
  {
    if (string.IsNullOrEmpty(value) || value.Any(char.IsControl) || value.IndexOfAny(new[] { '"', '\\', '*', '?', '[', ']', '{', '}' }) >= 0) throw new IOException("Ścieżka zawiera nieobsługiwane znaki. Użyj WinSCP dla tej nazwy.");
    return "\"" + value + "\"";
  }
  /// <summary>
  /// Requires a leading '/' and runs Quote only as a character check, discarding its result; the
  /// raw path is returned, and callers quote it again where a batch line needs it.
  /// </summary>
  internal static string RemotePath(string value) { if (!value.StartsWith('/')) throw new IOException("Podaj pełną ścieżkę od /."); Quote(value); return value; }
  /// <summary>
  /// PowerShell single-quoted literal: any embedded single quote is doubled, so it's becomes
  /// 'it''s'.
  /// </summary>
  private static string PsQuote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
  /// <summary>
  /// Builds a scp.exe line for the user to paste into PowerShell. It copies one remote file into
  /// the Downloads folder under the user profile. -F none skips config files, and the options
  /// require a known host key, allow key login only and turn off agent forwarding.
  /// IdentityAgent=none is added only when the profile's KeyStorage is Local. The source is
  /// user@host:path, with the host passed through Catalog.Bracket and the path checked by
  /// RemotePath.
  /// </summary>
  internal static string ScpCommand(Profile p, string remote)
  {
    var key = NativeClients.SftpIdentity(p); remote = RemotePath(remote);
    return "scp.exe -F none -P " + p.Port + " -o BatchMode=yes -o StrictHostKeyChecking=yes -o IdentitiesOnly=yes -o PasswordAuthentication=no -o KbdInteractiveAuthentication=no -o ForwardAgent=no " +
      (p.KeyStorage.Equals("Local", StringComparison.OrdinalIgnoreCase) ? "-o IdentityAgent=none " : "") + "-i " + PsQuote(key) + " " +
      PsQuote(p.User + "@" + Catalog.Bracket(p.Host) + ":" + remote) + " (Join-Path $env:USERPROFILE 'Downloads')";
  }
  /// <summary>
  /// Trimming the trailing slash before appending stops the root from doubling it: current / with
  /// row etc gives /etc, and /var/ with log gives /var/log. Anything other than exactly one row
  /// with an Entry tag throws.
  /// </summary>
  private string SelectedPath() { if (entries.SelectedItems.Count != 1 || entries.SelectedItems[0].Tag is not Entry e) throw new IOException("Wybierz plik lub katalog."); return RemotePath(current.TrimEnd('/') + "/" + e.Name); }
  /// <summary>
  /// Builds a seven-row layout: title, path bar, action buttons, extras row, tree/list split,
  /// progress and status. It then wires the events. No server call happens during construction; the
  /// first listing is loaded by the Shown handler.
  /// </summary>
  private FileExplorer(Profile p, CancellationToken ct)
  {
    profile = p; parentToken = ct; Text = "InfraPilot • Pliki | " + p.Name; StartPosition = FormStartPosition.CenterParent; MinimumSize = new(780, 480); ClientSize = new(1150, 660);
    Font = new("Segoe UI", 10F); BackColor = Color.White;
    var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new(16) };
    layout.RowStyles.Add(new(SizeType.Absolute, 48)); layout.RowStyles.Add(new(SizeType.Absolute, 38)); layout.RowStyles.Add(new(SizeType.Absolute, 45));
    layout.RowStyles.Add(new(SizeType.Absolute, 42)); layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.Absolute, 28)); layout.RowStyles.Add(new(SizeType.Absolute, 36));
    Controls.Add(layout);
    layout.Controls.Add(new Label { Text = "Pliki  /  " + p.Group + "  /  " + p.Name + "   •   " + p.User + "@" + p.Host, Dock = DockStyle.Fill, Font = new("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.FromArgb(36, 55, 72) }, 0, 0);
    var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
    pathRow.ColumnStyles.Add(new(SizeType.Absolute, 90)); pathRow.ColumnStyles.Add(new(SizeType.Percent, 100)); pathRow.ColumnStyles.Add(new(SizeType.Absolute, 95));
    layout.Controls.Add(pathRow, 0, 1);
    // Parent of current: after trimming a trailing slash, the text before the last '/' is taken,
    // or / when that slash is at index 0. Example: /var/log gives /var, and /var gives /.
    var up = ActionButton("↑ Wyżej", () => Browse(current == "/" ? "/" : current.TrimEnd('/').LastIndexOf('/') <= 0 ? "/" : current.TrimEnd('/')[..current.TrimEnd('/').LastIndexOf('/')])); up.Dock = DockStyle.Fill;
    pathRow.Controls.Add(up, 0, 0); pathRow.Controls.Add(path, 1, 0);
    var go = ActionButton("Przejdź", () => Browse(path.Text)); go.Dock = DockStyle.Fill; pathRow.Controls.Add(go, 2, 0);
    // Enter in the path box browses through Guard; SuppressKeyPress keeps the key from reaching
    // the text box.
    path.KeyDown += async (_, e) => { if (e.KeyCode != Keys.Enter) return; e.SuppressKeyPress = true; await Guard(() => Browse(path.Text)); };
    var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true }; layout.Controls.Add(buttons, 0, 2);
    buttons.Controls.Add(ActionButton("Odśwież", () => Browse(current)));
    buttons.Controls.Add(ActionButton("Pobierz", DownloadSelected));
    // One selected directory row is zipped. With no selection, the current directory is zipped.
    // Any other selection, including a single file, throws.
    buttons.Controls.Add(ActionButton("Katalog ZIP", async () => { if (entries.SelectedItems.Count == 1 && entries.SelectedItems[0].Tag is Entry d && d.Kind == 'd') await DownloadDirectory(SelectedPath()); else if (entries.SelectedItems.Count == 0) await DownloadDirectory(current); else throw new IOException("Wybierz jeden katalog."); }));
    // The typed path need not appear in the list. An empty or null answer does nothing, and
    // Download checks that the path is absolute.
    buttons.Controls.Add(ActionButton("Pobierz według ścieżki", async () => { var remote = NativeScripts.Ask(this, "Pełna ścieżka pliku na serwerze (np. /root/backup.tar.gz)", ""); if (!string.IsNullOrEmpty(remote)) await Download(remote); }));
    buttons.Controls.Add(ActionButton("Wyślij", Upload));
    buttons.Controls.Add(ActionButton("Kopiuj ścieżkę", () => { Clipboard.SetText(SelectedPath()); return Task.CompletedTask; }));
    // Only a single regular file ('-') can become an scp command; directories and links are
    // refused before the clipboard is touched.
    buttons.Controls.Add(ActionButton("Kopiuj SCP", () => { if (entries.SelectedItems.Count != 1 || entries.SelectedItems[0].Tag is not Entry f || f.Kind != '-') throw new IOException("Wybierz zwykły plik."); Clipboard.SetText(ScpCommand(profile, SelectedPath())); return Task.CompletedTask; }));
    buttons.Controls.Add(ActionButton("Nowy katalog", MakeDirectory));
    buttons.Controls.Add(ActionButton("Edytuj", () => EditSelected(false)));
    buttons.Controls.Add(ActionButton("Usuń", DeleteSelected));
    // Loads the saved preferences and fills layout row 3. Its own Shown handler is registered
    // before the one below, so the theme is applied before the first listing loads.
    InstallExtras(layout, ActionButton);
    entries.Columns.Add("Nazwa", 345); entries.Columns.Add("Typ", 85); entries.Columns.Add("Rozmiar", 105); entries.Columns.Add("Modyfikacja", 145);
    // A directory row opens and a regular file row downloads. Links, other kinds and multi-row
    // selections are ignored.
    entries.DoubleClick += async (_, _) => await Guard(async () =>
    {
      if (entries.SelectedItems.Count != 1 || entries.SelectedItems[0].Tag is not Entry f) return;
      if (f.Kind == 'd') await Browse(SelectedPath());
      else if (f.Kind == '-') await Download(SelectedPath());
    });
    // Size is set in the initializer before SplitterDistance and the minimum sizes, so those
    // values fit inside the container; the default small size could not hold Panel2MinSize 300.
    var split = new SplitContainer { Dock = DockStyle.Fill, Size = new(1050, 480), SplitterWidth = 5, SplitterDistance = 265, Panel1MinSize = 160, Panel2MinSize = 300, BackColor = Color.FromArgb(213, 223, 230) };
    layout.Controls.Add(split, 0, 4);
    var folderPanel = new Panel { Dock = DockStyle.Fill, BackColor = folders.BackColor };
    var folderTitle = new Label { Dock = DockStyle.Top, Height = 32, Text = "  KATALOGI SERWERA", Font = new("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(36, 55, 72), TextAlign = ContentAlignment.MiddleLeft };
    // The Fill tree is added before the Top title. WinForms docks later-added controls first, so
    // the title takes the top strip and the tree fills the rest. The same order is used for the
    // file panel.
    folderPanel.Controls.Add(folders); folderPanel.Controls.Add(folderTitle); split.Panel1.Controls.Add(folderPanel);
    var filePanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
    var fileTitle = new Label { Dock = DockStyle.Top, Height = 32, Text = "  PLIKI I KATALOGI", Font = new("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(36, 55, 72), TextAlign = ContentAlignment.MiddleLeft };
    // The file list title shows how many rows are selected, or the plain title when none are.
    entries.SelectedIndexChanged += (_, _) => fileTitle.Text = entries.SelectedItems.Count == 0 ? "  PLIKI I KATALOGI" : "  PLIKI I KATALOGI • zaznaczono: " + entries.SelectedItems.Count;
    filePanel.Controls.Add(entries); filePanel.Controls.Add(fileTitle); split.Panel2.Controls.Add(filePanel);
    var assembly = typeof(FileExplorer).Assembly;
    // Each icon is found by a manifest resource name ending in .Assets.<key>.png, and a missing
    // one is skipped. GDI+ needs the source stream kept open for an image made by
    // Image.FromStream, so a Bitmap copy goes into the list and the stream and source are
    // disposed.
    foreach (var key in new[] { "folder", "other", "script" })
    {
      var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".Assets." + key + ".png", StringComparison.Ordinal));
      if (resource is null) continue;
      using var stream = assembly.GetManifestResourceStream(resource);
      if (stream is null) continue;
      using var source = Image.FromStream(stream);
      folderIcons.Images.Add(key, new Bitmap(source));
    }
    // The tree and the list share one image list, so the keys folder, other and script used by
    // NewNode and RenderEntries resolve in both. A key with no loaded image leaves the item
    // without an icon.
    folders.ImageList = folderIcons;
    entries.SmallImageList = folderIcons;
    folders.ImageKey = "folder";
    folders.SelectedImageKey = "folder";
    InstallFileActions();
    InstallArchiveTreeMenu();
    // The tree starts with only the / node. Its placeholder child gives it an expand glyph before
    // anything is listed.
    folders.Nodes.Add(NewNode("/", "/"));
    // Selecting a node browses to it, except during programmatic tree changes, while an operation
    // runs, or when the node is the current directory and is already loaded.
    folders.AfterSelect += async (_, e) => { if (syncingTree || active is not null || e.Node?.Tag is not string target || (target == current && loaded.Contains(target))) return; await Guard(() => Browse(target)); };
    // Expanding a node that was never listed is cancelled and turned into a Browse. UpdateTree
    // then fills the node and expands it itself while syncingTree is set, so this handler ignores
    // that expansion.
    folders.BeforeExpand += async (_, e) => { if (syncingTree || e.Node?.Tag is not string target || loaded.Contains(target)) return; e.Cancel = true; if (active is null) await Guard(() => Browse(target)); };
    // The image list is not in Controls, so it is disposed explicitly when the form is disposed.
    Disposed += (_, _) => folderIcons.Dispose();

    var progressRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
    progressRow.ColumnStyles.Add(new(SizeType.Percent, 100)); progressRow.ColumnStyles.Add(new(SizeType.Absolute, 190));
    progressRow.Controls.Add(progress, 0, 0); progressRow.Controls.Add(progressText, 1, 0);
    layout.Controls.Add(progressRow, 0, 5);
    var status = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
    status.ColumnStyles.Add(new(SizeType.Percent, 100)); status.ColumnStyles.Add(new(SizeType.Absolute, 100));
    status.Controls.Add(state, 0, 0); status.Controls.Add(cancel, 1, 0);
    layout.Controls.Add(status, 0, 6);
    cancel.Click += (_, _) => RequestCancel();
    // Closing during an operation is refused and turned into a cancel request. The user can close
    // once Guard has cleared active.
    FormClosing += (_, e) => { if (active is not null) { e.Cancel = true; RequestCancel(); } };
    // Startup listing. The saved directory is tried first, and failing that the listing of '.' is
    // used. The root is listed beforehand in both paths, so the tree always gets its top level.
    Shown += async (_, _) => await Guard(async () =>
    {
      if (TryLastDirectory(out var last))
      {
        // An IOException from listing / is ignored, but ThrowIfCancellationRequested turns a user
        // cancel into cancellation, so Guard reports Cancelled instead of going on. If the saved
        // directory itself fails, control falls through to the home listing.
        try { if (last != "/") { try { await Browse("/"); } catch (IOException) { Token.ThrowIfCancellationRequested(); } } await Browse(last); return; }
        catch (IOException) { Token.ThrowIfCancellationRequested(); }
      }
      // When the listing of '.' is shown, ShowListing takes current from the Path it reports, not
      // from '.'. If that path is not /, the root is listed first so the tree has its top level.
      var home = await SftpDirectory.Browse(profile, ".", Token);
      if (home.Path != "/") { try { await Browse("/"); } catch (IOException) { Token.ThrowIfCancellationRequested(); } }
      ShowListing(home);
    });
  }
  /// <summary>
  /// filter narrows the shown rows by name without a server call. path mirrors current and accepts
  /// typed paths. Each node in the folders tree carries its full remote path in Tag.
  /// </summary>
  private readonly Profile profile; private readonly CancellationToken parentToken; private readonly TextBox filter = new() { Width = 200, PlaceholderText = "Szukaj w katalogu…" }; private readonly TextBox path = new() { Dock = DockStyle.Fill, Text = "/" }; private readonly TreeView folders = new() { Dock = DockStyle.Fill, HideSelection = false, ShowNodeToolTips = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(245, 248, 250) };
  /// <summary>
  /// loaded holds directory paths whose tree children were built from a real listing. syncingTree
  /// is true while code changes the tree, so the tree handlers ignore those events. ready is the
  /// status text Guard shows after success; operations overwrite it to report their result.
  /// </summary>
  private readonly ImageList folderIcons = new() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new(16, 16) }; private readonly HashSet<string> loaded = new(StringComparer.Ordinal); private bool syncingTree; private string ready = "Gotowy";
  /// <summary>
  /// entries allows multi-select; each row's Tag holds its Entry, which SelectedPath, Selection and
  /// SelectedEntries read back.
  /// </summary>
  private readonly ListView entries = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false, BorderStyle = BorderStyle.None }; private readonly Label state = new() { Dock = DockStyle.Fill, AutoEllipsis = true, Text = "Gotowy" };
  private readonly ProgressBar progress = new() { Dock = DockStyle.Fill, Visible = false, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100, Margin = new(0, 4, 0, 4) }; private readonly Label progressText = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
  /// <summary>
  /// actions collects each button made by ActionButton so Guard can disable them together. active
  /// is the running operation's cancellation source, or null when idle, and also acts as the
  /// one-at-a-time lock.
  /// </summary>
  private readonly Button cancel = new() { Text = "Anuluj", AutoSize = true, Enabled = false }; private readonly List<Button> actions = []; private CancellationTokenSource? active; private string current = "/";
  /// <summary>
  /// allEntries keeps the full sorted listing so the filter can re-render locally. transferItems,
  /// transferParent and cutTransfer are the in-app cut/copy buffer that PasteRemote consumes.
  /// </summary>
  private Entry[] allEntries = []; private Entry[] transferItems = []; private string transferParent = ""; private bool cutTransfer;
  /// <summary>
  /// Writes no BOM and throws on invalid bytes, so a file that is not valid UTF-8 stops preview and
  /// edit instead of being shown with replacement characters.
  /// </summary>
  private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
  /// <summary>
  /// 128 KiB, that is 131072 bytes, bounds both what the editor reads and what it saves.
  /// </summary>
  private const int TextLimit = 128 * 1024;
  /// <summary>
  /// Every click runs the handler through Guard, and registering the button in actions lets Guard
  /// disable it during other operations.
  /// </summary>
  private Button ActionButton(string label, Func<Task> run)
  {
    var button = new Button { Text = label, AutoSize = true, Height = 32, FlatStyle = FlatStyle.System }; actions.Add(button);
    button.Click += async (_, _) => await Guard(run); return button;
  }
  /// <summary>
  /// Kind is one listing type character: 'd' directory, '-' regular file, 'l' link; anything else
  /// is shown as Inny. Size stays a string and is parsed only where a number is needed.
  /// </summary>
  internal sealed record Entry(string Name, char Kind, string Size, string Modified);

  /// <summary>
  /// Inside Guard this is the operation's linked token, so both the Cancel button and the caller's
  /// token stop work. Outside an operation it is the caller's token alone.
  /// </summary>
  private CancellationToken Token => active?.Token ?? parentToken;
  /// <summary>
  /// Runs one user operation at a time. It locks the controls, starts the marquee, runs the action,
  /// then sets the progress and status from the outcome. Cancellation shows Cancelled. Any other
  /// exception shows a warning box, resets the path box and re-selects the current tree node. The
  /// finally block always unlocks the controls.
  /// </summary>
  private async Task Guard(Func<Task> run)
  {
    // A second action while one runs is dropped, not queued.
    if (active is not null) return;
    // Linking to parentToken lets the owner stop the operation too. The source is disposed only
    // after active has been cleared.
    var linked = CancellationTokenSource.CreateLinkedTokenSource(parentToken);
    try
    {
      active = linked;
      foreach (var b in actions) b.Enabled = false;
      path.Enabled = false; folders.Enabled = false; entries.Enabled = false; filter.Enabled = false;
      cancel.Enabled = true;
      ResetProgress();
      // ready is reset before the action so an operation that sets nothing still ends with a plain
      // ready line naming the directory.
      ready = "Gotowy • " + current; state.Text = "Operacja w toku…";
      try { await run(); FinishProgress(); state.Text = ready; }
      catch (OperationCanceledException) { StopProgress("Anulowano"); state.Text = "Anulowano."; }
      catch (Exception ex)
      {
        // A non-cancel exception can still come after a cancel request, for example an IOException
        // that wraps one. IsCancellationRequested tells those cases apart so they are labelled as
        // interrupted, not as errors.
        StopProgress(linked.IsCancellationRequested ? "Przerwano" : "Błąd");
        state.Text = (linked.IsCancellationRequested ? "Przerwano. " : "Operacja nieudana. ") + "Wyświetlany katalog: " + current;
        // A failed Browse may have left the typed path in the box, so it is reset to the directory
        // actually shown.
        path.Text = current;
        // Re-selecting the current node under syncingTree stops AfterSelect from starting a new
        // browse while the failure is reported.
        syncingTree = true; try { folders.SelectedNode = FindOrAdd(current); } finally { syncingTree = false; }
        MessageBox.Show(this, ex.Message, "Pliki / SFTP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      finally
      {
        // Runs on every outcome, so the controls are never left disabled.
        active = null; foreach (var b in actions) b.Enabled = true; path.Enabled = true; folders.Enabled = true; entries.Enabled = true; filter.Enabled = true; cancel.Enabled = false;
        // An operation that never reported a measurement hides its marquee. A measured bar stays
        // visible with its final value.
        if (progress.Style == ProgressBarStyle.Marquee) { progress.Visible = false; progressText.Text = ""; }
      }
    }
    finally { linked.Dispose(); }
  }
  /// <summary>
  /// Each new node gets a placeholder child named … so it shows an expand glyph. UpdateTree removes
  /// the placeholder once the directory is listed, because its Tag is not a path.
  /// </summary>
  private static TreeNode NewNode(string name, string full) => new(name) { Tag = full, ToolTipText = full, ImageKey = "folder", SelectedImageKey = "folder", Nodes = { new TreeNode("…") } };
  private static string ChildPath(string parent, string name) => parent.TrimEnd('/') + "/" + name;
  /// <summary>
  /// Walks from the root one path segment at a time and creates missing nodes. For /var/log it
  /// visits or creates /var and then /var/log, and it returns the last node. Empty segments are
  /// skipped, so /var//log reaches the same node.
  /// </summary>
  private TreeNode FindOrAdd(string full)
  {
    var node = folders.Nodes[0]; var parent = "/";
    foreach (var part in full.Split('/', StringSplitOptions.RemoveEmptyEntries))
    {
      parent = ChildPath(parent, part);
      var child = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag is string p && p == parent);
      if (child is null) { child = NewNode(part, parent); node.Nodes.Add(child); }
      node = child;
    }
    return node;
  }
  /// <summary>
  /// Makes the node for target match a fresh listing. Child nodes not listed, including the
  /// placeholder, are removed. New directories are added. The whole tree is sorted, target is
  /// marked loaded, its ancestors are expanded and it becomes the selected visible node.
  /// syncingTree keeps the tree handlers from reacting to these changes.
  /// </summary>
  private void UpdateTree(string target, Entry[] items)
  {
    syncingTree = true;
    folders.BeginUpdate();
    try
    {
      var node = FindOrAdd(target);
      var directories = items.Where(x => x.Kind == 'd').ToArray();
      var wanted = new HashSet<string>(directories.Select(x => ChildPath(target, x.Name)), StringComparer.Ordinal);
      foreach (var child in node.Nodes.Cast<TreeNode>().ToArray())
        if (child.Tag is not string p || !wanted.Contains(p)) { if (child.Tag is string removed) loaded.RemoveWhere(k => k == removed || k.StartsWith(removed + "/", StringComparison.Ordinal)); child.Remove(); }
      foreach (var item in directories)
      {
        var child = ChildPath(target, item.Name);
        if (!node.Nodes.Cast<TreeNode>().Any(n => n.Tag is string p && p == child)) node.Nodes.Add(NewNode(item.Name, child));
      }
      folders.Sort();
      loaded.Add(target);
      // Expanding ancestors makes the node visible; the BeforeExpand events this raises are
      // ignored because syncingTree is set.
      for (var p = node.Parent; p is not null; p = p.Parent) p.Expand();
      node.Expand(); folders.SelectedNode = node; node.EnsureVisible();
    }
    finally { folders.EndUpdate(); syncingTree = false; }
  }
  /// <summary>
  /// Converts a byte count into the largest unit under 1024, up to TiB, with at most two decimals
  /// in the current culture. Text that is not a number, such as a dash, is returned as is. Example:
  /// 1536 gives 1.5 KiB, 1048576 gives 1 MiB and 500 gives 500 B.
  /// </summary>
  internal static string HumanSize(string value)
  {
    if (!long.TryParse(value, out var n)) return value;
    double d = n; string[] units = ["B", "KiB", "MiB", "GiB", "TiB"]; int i = 0;
    while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
    return i == 0 ? n + " B" : d.ToString("0.##") + " " + units[i];
  }
  /// <summary>
  /// Only absolute paths reach the listing call. A failure leaves current unchanged, and Guard then
  /// restores the view.
  /// </summary>
  private async Task Browse(string target)
  {
    target = RemotePath(target);
    ShowListing(await SftpDirectory.Browse(profile, target, Token));
  }
  /// <summary>
  /// current and the path box take the Path the listing reports, which can differ from the
  /// requested text, as with '.'. The listing is sorted with directories first and then by name,
  /// ignoring case.
  /// </summary>
  private void ShowListing(SftpDirectory.Listing listing)
  {
      var items = listing.Entries.OrderByDescending(x => x.Kind == 'd').ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
      current = listing.Path; path.Text = current;
      allEntries = items;
      // Clearing a non-empty filter raises TextChanged, which re-renders. The explicit
      // RenderEntries runs only when the filter is already empty, so the list is drawn exactly
      // once.
      if (filter.Text.Length > 0) filter.Clear(); else RenderEntries();
      UpdateTree(current, items);
      SaveLastDirectory();
      // ready is set last and shown by Guard after the operation ends.
      ready = items.Length == 0 ? "Katalog pusty • " + current : items.Length + " pozycji • SFTP • " + current;
  }
  /// <summary>
  /// Rebuilds the rows from allEntries, keeping names that contain the filter text while ignoring
  /// case; an empty filter keeps every row. BeginUpdate and EndUpdate avoid a redraw per row.
  /// </summary>
  private void RenderEntries()
  {
    entries.BeginUpdate();
    try
    {
      entries.Items.Clear();
      foreach (var item in allEntries.Where(x => x.Name.Contains(filter.Text, StringComparison.OrdinalIgnoreCase)))
      {
        // The script icon is used only for regular files ending in .sh.
        var row = new ListViewItem(item.Name) { Tag = item, ImageKey = item.Kind == 'd' ? "folder" : item.Kind == '-' && item.Name.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) ? "script" : "other" };
        row.SubItems.Add(item.Kind == 'd' ? "Katalog" : item.Kind == 'l' ? "Link" : item.Kind == '-' ? "Plik" : "Inny");
        row.SubItems.Add(item.Kind == '-' ? HumanSize(item.Size) : "—"); row.SubItems.Add(item.Modified);
        entries.Items.Add(row);
      }
    }
    finally { entries.EndUpdate(); }
  }
  /// <summary>
  /// Downloads one file. With no destination it asks through a save dialog and may overwrite what
  /// the user confirmed there. With a destination, used by bulk download, there is no dialog and
  /// File.Move refuses an existing file. expected, when known, gives the byte total for progress.
  /// </summary>
  private async Task Download(string remote, string? destination = null, long? expected = null)
  {
    remote = RemotePath(remote);
    var remoteName = remote[(remote.LastIndexOf('/') + 1)..];
    // The last path segment must be a valid Windows file name; a trailing slash leaves it empty,
    // so /a/ is refused.
    if (remoteName.Length == 0 || remoteName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("Nieprawidłowa nazwa pliku Windows.");
    using var dialog = new SaveFileDialog { FileName = remoteName, InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), OverwritePrompt = true, Filter = "Wszystkie pliki|*.*" };
    if (destination is null && dialog.ShowDialog(this) != DialogResult.OK) return;
    var dest = destination ?? dialog.FileName;
    var directory = Path.GetDirectoryName(dest)!;
    // The staging file sits in the destination folder, so the final File.Move is a rename on the
    // same volume. The GUID name keeps parallel downloads from clashing.
    var stage = Path.Combine(directory, ".infrapilot-" + Guid.NewGuid().ToString("N") + ".part");
    try
    {
      state.Text = "Pobieranie: " + remoteName;
      await DownloadWithProgress(remote, stage, expected);
      // A cancel that arrives after the transfer finished still stops the move, and the finally
      // block deletes the staged data.
      Token.ThrowIfCancellationRequested();
      if (!File.Exists(stage)) throw new IOException("SFTP nie utworzył pliku.");
      // overwrite is true only for the dialog path, where OverwritePrompt has already asked the
      // user.
      File.Move(stage, dest, destination is null);
      // Shows 100% only in single-transfer mode; during bulk downloads the count progress is left
      // as it is.
      CompleteSingleProgress();
      ready = "Pobrano • " + dest;
      if (destination is null) MessageBox.Show(this, "Zapisano plik:\r\n" + dest, "Pobieranie zakończone");
    }
    finally { if (File.Exists(stage)) File.Delete(stage); }
  }
  /// <summary>
  /// Lets the user pick one or more local files; cancelling the dialog does nothing.
  /// </summary>
  private async Task Upload()
  {
    using var dialog = new OpenFileDialog { CheckFileExists = true, Multiselect = true };
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    await UploadFiles(dialog.FileNames, false);
  }
  /// <summary>
  /// Uploads to a GUID-named .part file in current, then renames it to dest with an SFTP rename. On
  /// any failure it removes the temporary file under its own 20-second token, so cleanup still runs
  /// after a cancel. If cleanup fails too, the error names the temporary path; otherwise the
  /// original exception is rethrown.
  /// </summary>
  private async Task UploadOne(string source, string dest)
  {
    var temp = ChildPath(current, ".infrapilot-" + Guid.NewGuid().ToString("N") + ".part");
    try
    {
      await UploadWithProgress(source, temp);
      Token.ThrowIfCancellationRequested();
      await NativeClients.SftpBatch(profile, ["rename " + Quote(temp) + " " + Quote(dest)], Token);
    }
    catch (Exception ex)
    {
      try { using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(20)); await NativeClients.SftpBatch(profile, ["rm " + Quote(temp)], cleanup.Token, 15); }
      catch { throw new IOException("Nie potwierdzono operacji. Sprawdź zdalny plik tymczasowy: " + temp + ". " + ex.Message, ex); }
      throw;
    }
  }
  /// <summary>
  /// The form is disposed once the modal dialog returns.
  /// </summary>
  internal static void Open(Form owner, Profile p, CancellationToken ct) { using var form = new FileExplorer(p, ct); form.ShowDialog(owner); }
  /// <summary>
  /// Text preview, editing, script running and server-side copying need a profile whose Type is
  /// exactly Linux.
  /// </summary>
  private bool ShellActions => profile.Type == "Linux";
  /// <summary>
  /// Returns the single selected Entry or throws; multi-selection is refused here.
  /// </summary>
  private Entry Selection()
  {
    if (entries.SelectedItems.Count != 1 || entries.SelectedItems[0].Tag is not Entry item)
      throw new IOException("Wybierz pozycję.");
    return item;
  }
  private static bool IsScript(string name) => name.EndsWith(".sh", StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// POSIX single quoting: each embedded single quote is closed, emitted inside double quotes and
  /// reopened, so it's becomes 'it'"'"'s'. Any string can then be passed to the remote shell as one
  /// literal word.
  /// </summary>
  internal static string ShellQuote(string value) => "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
  /// <summary>
  /// Accepts one path component only: not blank, not . or .., no slash, and Quote's character
  /// rules. This is used for user-typed names and local names that become remote names.
  /// </summary>
  internal static string FileName(string value)
  {
    if (string.IsNullOrWhiteSpace(value) || value is "." or ".." || value.Contains('/')) throw new IOException("Podaj pojedynczą nazwę pliku lub katalogu.");
    Quote(value);
    return value;
  }
  /// <summary>
  /// The second button, No, is the default, so pressing Enter does not confirm a destructive
  /// action.
  /// </summary>
  private bool Confirm(string message, string title) => MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
  /// <summary>
  /// user@host:port shown in confirmations.
  /// </summary>
  private string Target => profile.User + "@" + profile.Host + ":" + profile.Port;

  /// <summary>
  /// Builds the file list's context menu, mouse and keyboard shortcuts and drag-and-drop upload.
  /// Every menu action runs through Guard, and the Opening handler enables items from the current
  /// selection.
  /// </summary>
  private void InstallFileActions()
  {
    var menu = new ContextMenuStrip();
    ToolStripMenuItem AddExplorerAction(string title, Func<Task> action)
    {
      var menuItem = new ToolStripMenuItem(title);
      menuItem.Click += async (_, _) => await Guard(action);
      menu.Items.Add(menuItem);
      return menuItem;
    }
    var open = AddExplorerAction("Otwórz / pobierz", async () =>
    {
      var d = Selection();
      if (d.Kind == 'd') await Browse(SelectedPath());
      else if (d.Kind == '-') await Download(SelectedPath());
    });
    // Only a directory can be zipped from this item; the archive helper checks the profile type
    // again.
    var archive = AddExplorerAction("Pobierz katalog jako ZIP", async () => { if (Selection().Kind != 'd') throw new IOException("Wybierz katalog."); await DownloadDirectory(SelectedPath()); });
    var many = AddExplorerAction("Pobierz zaznaczone", DownloadSelected);
    var cut = AddExplorerAction("Wytnij", () => RememberTransfer(true));
    var copyItems = AddExplorerAction("Kopiuj pozycje", () => RememberTransfer(false));
    var paste = AddExplorerAction("Wklej tutaj", PasteRemote);
    var chmod = AddExplorerAction("Uprawnienia CHMOD", ChangePermissions);
    var preview = AddExplorerAction("Podgląd tekstu", () => EditSelected(true));
    var edit = AddExplorerAction("Edytuj tekst", () => EditSelected(false));
    var run = AddExplorerAction("Wykonaj skrypt (.sh) • chmod +x", async () =>
    {
      var script = Selection();
      if (script.Kind != '-' || !IsScript(script.Name)) throw new IOException("Wybierz zwykły plik .sh.");
      await RunScript(SelectedPath());
    });
    menu.Items.Add(new ToolStripSeparator());
    var rename = AddExplorerAction("Zmień nazwę", RenameSelected);
    var remove = AddExplorerAction("Usuń", DeleteSelected);
    var copyPath = AddExplorerAction("Kopiuj ścieżkę", () => { Clipboard.SetText(SelectedPath()); return Task.CompletedTask; });
    menu.Items.Add(new ToolStripSeparator());
    var all = new ToolStripMenuItem("Zaznacz wszystko") { ShortcutKeyDisplayString = "Ctrl+A" };
    all.Click += (_, _) => SelectAllEntries();
    menu.Items.Add(all);
    AddExplorerAction("Nowy katalog", MakeDirectory);
    AddExplorerAction("Wyślij pliki", Upload);
    AddExplorerAction("Odśwież", () => Browse(current));
    // Refuses to open during an operation. Otherwise it enables each item from the selection:
    // preview, edit and run need a Linux profile, and run also needs a regular .sh file. Delete is
    // greyed out in / to match the rule in DeletionPath.
    menu.Opening += (_, e) =>
    {
      if (active is not null) { e.Cancel = true; return; }
      var item = entries.SelectedItems.Count == 1 ? entries.SelectedItems[0].Tag as Entry : null;
      var file = item?.Kind == '-';
      open.Enabled = file || item?.Kind == 'd';
      archive.Enabled = CanArchive && item?.Kind == 'd';
      edit.Enabled = preview.Enabled = file && ShellActions;
      run.Enabled = file && ShellActions && item is not null && IsScript(item.Name);
      rename.Enabled = item is not null && item.Kind is '-' or 'd' or 'l';
      // Delete needs a selection, a directory other than /, and only files, directories or links
      // selected.
      remove.Enabled = current != "/" && entries.SelectedItems.Count > 0 && entries.SelectedItems.Cast<ListViewItem>().All(row => row.Tag is Entry selected && selected.Kind is '-' or 'd' or 'l');
      all.Enabled = entries.Items.Count > 0; copyPath.Enabled = item is not null; many.Enabled = entries.SelectedItems.Count > 0; cut.Enabled = copyItems.Enabled = entries.SelectedItems.Count > 0;
      paste.Enabled = transferItems.Length != 0;
      chmod.Enabled = item?.Kind is '-' or 'd';
    };
    entries.ContextMenuStrip = menu;
    // Right-clicking an unselected row makes it the only selection before the menu opens.
    // Right-clicking a selected row keeps a multi-selection, and right-clicking empty space clears
    // it.
    entries.MouseDown += (_, e) =>
    {
      if (e.Button != MouseButtons.Right) return;
      var hit = entries.GetItemAt(e.X, e.Y);
      if (hit?.Selected == true) { hit.Focused = true; return; }
      foreach (var row in entries.SelectedItems.Cast<ListViewItem>().ToArray()) row.Selected = false;
      if (hit is not null) { hit.Selected = true; hit.Focused = true; }
    };
    // Keyboard shortcuts: Ctrl+C and Ctrl+X fill the cut/copy buffer, Ctrl+V pastes, F2 renames,
    // Delete deletes and F5 refreshes. All of them run through Guard.
    entries.KeyDown += async (_, e) =>
    {
      // Ctrl+A does not go through Guard; SelectAllEntries checks active itself.
      if (e.Control && e.KeyCode == Keys.A) { e.SuppressKeyPress = true; e.Handled = true; SelectAllEntries(); }
      else if (e.Control && e.KeyCode == Keys.C) { e.SuppressKeyPress = true; await Guard(() => RememberTransfer(false)); }
      else if (e.Control && e.KeyCode == Keys.X) { e.SuppressKeyPress = true; await Guard(() => RememberTransfer(true)); }
      else if (e.Control && e.KeyCode == Keys.V) { e.SuppressKeyPress = true; await Guard(PasteRemote); }
      else if (e.KeyCode == Keys.F2) { e.SuppressKeyPress = true; await Guard(RenameSelected); }
      else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; await Guard(DeleteSelected); }
      else if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; await Guard(() => Browse(current)); }
    };
    entries.AllowDrop = true;
    // Dropped files are accepted only while idle and only in file-drop format.
    entries.DragEnter += (_, e) => e.Effect = active is null && e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
    // Drops go through UploadFiles with dropped set, which can offer to run a single dropped .sh
    // script.
    entries.DragDrop += async (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return; await Guard(() => UploadFiles(files, true)); };
    Disposed += (_, _) => menu.Dispose();
  }
  /// <summary>
  /// Uploads local items into current. A selection that includes any directory goes to UploadMixed.
  /// Otherwise each file must be a regular, non-reparse file with a valid unique name. After one
  /// confirmation that warns about overwriting, files upload one at a time through UploadOne and
  /// the directory is re-listed.
  /// </summary>
  private async Task UploadFiles(string[] files, bool dropped)
  {
    if (files.Length == 0) return;
    if (files.Any(Directory.Exists)) { await UploadMixed(files); return; }
    // Non-existent paths and reparse points such as symbolic links are rejected before any
    // transfer.
    if (files.Any(f => !File.Exists(f) || File.GetAttributes(f).HasFlag(FileAttributes.ReparsePoint)))
      throw new IOException("Przeciągnij zwykłe pliki, nie katalogi ani dowiązania. Do katalogów użyj WinSCP.");
    var names = files.Select(f => FileName(Path.GetFileName(f))).ToArray();
    // Two files with the same name from different folders would share one destination, so this is
    // refused; the comparison is ordinal, matching the remote file system.
    if (names.Distinct(StringComparer.Ordinal).Count() != names.Length) throw new IOException("Pliki mają identyczne nazwy docelowe.");
    var destinations = names.Select(n => RemotePath(ChildPath(current, n))).ToArray();
    if (!Confirm("Wysłać " + files.Length + " plik(ów) na " + Target + " do:\r\n" + current + "\r\nIstniejące pliki o tych nazwach mogą zostać nadpisane.", "Wyślij pliki")) return;
    // Item-count progress is used only for more than one file; a single file shows byte progress
    // instead.
    if (files.Length > 1) BeginCountProgress(files.Length);
    for (var i = 0; i < files.Length; i++)
    {
      Token.ThrowIfCancellationRequested();
      state.Text = "Wysyłanie " + (i + 1) + " / " + files.Length + ": " + names[i];
      await UploadOne(files[i], destinations[i]);
      ReportCountProgress(i + 1);
    }
    await Browse(current);
    ready = "Wysłano " + files.Length + " plików • " + current;
    // Only after a drag-and-drop of exactly one .sh file on a Linux profile; RunScript asks again
    // before executing.
    if (dropped && files.Length == 1 && ShellActions && IsScript(names[0])) await RunScript(destinations[0]);
  }
  /// <summary>
  /// A null answer from the prompt ends without change. FileName rejects names with slashes,
  /// dots-only names and quote-breaking characters, and the listing is reloaded afterwards.
  /// </summary>
  private async Task MakeDirectory()
  {
    var name = NativeScripts.Ask(this, "Nazwa nowego katalogu", "");
    if (name is null) return;
    var dest = ChildPath(current, FileName(name));
    await NativeClients.SftpBatch(profile, ["mkdir " + Quote(dest)], Token);
    await Browse(current);
  }
  /// <summary>
  /// Renames one file, directory or link in current. The new name is checked against the shown rows
  /// and then against a fresh server listing. The rename itself uses RenameNoReplace, so an
  /// existing name is never overwritten.
  /// </summary>
  private async Task RenameSelected()
  {
    var item = Selection();
    if (item.Kind is not '-' and not 'd' and not 'l') throw new IOException("Nieobsługiwany typ.");
    var name = NativeScripts.Ask(this, "Nowa nazwa", item.Name);
    if (name is null || name == item.Name) return;
    var source = SelectedPath();
    // The local check catches obvious clashes without a round trip. The fresh listing on the next
    // line catches names created since the list was drawn.
    var dest = ChildPath(current, FileName(name)); if (entries.Items.Cast<ListViewItem>().Any(i => i.Tag is Entry e && e.Name == name)) throw new IOException("Nazwa już istnieje.");
    var live = await SftpDirectory.Browse(profile, current, Token);
    if (live.Entries.Any(x => x.Name == name)) throw new IOException("Nazwa już istnieje na serwerze.");
    await SftpDirectory.RenameNoReplace(profile, source, dest, Token);
    await Browse(current);
  }
  /// <summary>
  /// Selects every visible row, that is, those that pass the filter. It does nothing while an
  /// operation runs.
  /// </summary>
  private void SelectAllEntries()
  {
    if (active is not null) return;
    entries.BeginUpdate();
    try { foreach (ListViewItem row in entries.Items) row.Selected = true; }
    finally { entries.EndUpdate(); }
    entries.Focus();
  }
  /// <summary>
  /// Only Linux and NAS profiles get the shell check for GNU rm; other profiles can remove only
  /// empty directories through SFTP.
  /// </summary>
  private bool CanRecursiveDelete => profile.Type is "Linux" or "NAS";

  /// <summary>
  /// Builds the path of an item to delete and refuses a parent that is / or not canonical: a
  /// trailing slash, empty segments, . or ... Example: /srv//x splits into "", srv, "", x, and the
  /// empty segment after srv throws.
  /// </summary>
  internal static string DeletionPath(string parent, string name)
  {
    parent = RemotePath(parent);
    if (parent == "/" || parent.EndsWith('/') || parent.Split('/').Skip(1).Any(part => part.Length == 0 || part is "." or "..")) throw new IOException("Usuwanie z / lub niekanonicznej ścieżki jest zablokowane.");
    name = FileName(name);
    return ChildPath(parent, name);
  }

  /// <summary>
  /// Validates through DeletionPath, then builds a set -eu shell script. The script cds into parent
  /// with -P and checks that pwd -P equals it, so a parent that resolves elsewhere through symlinks
  /// exits 3. The target must be a real directory, not a link, or it exits 4, and GNU rm must be
  /// present, or it exits 5. It removes with --one-file-system and --preserve-root=all, and finally
  /// checks that nothing is left at the target.
  /// </summary>
  internal static string RecursiveDeleteCommand(string parent, string name)
  {
    DeletionPath(parent, name);
    return "set -eu; parent=" + ShellQuote(parent) + "; name=" + ShellQuote(name) + "; cd -P \"$parent\"; [ \"$(pwd -P)\" = \"$parent\" ] || { echo 'Katalog nadrzędny zmienił się'; exit 3; }; target=./$name; [ -d \"$target\" ] && [ ! -L \"$target\" ] || { echo 'Pozycja nie jest już zwykłym katalogiem'; exit 4; }; case $(LC_ALL=C rm --version 2>/dev/null) in *'GNU coreutils'*) ;; *) echo 'Rekurencyjne usuwanie wymaga GNU rm. Użyj WinSCP.'; exit 5;; esac; rm -r --one-file-system --preserve-root=all -- \"$target\"; [ ! -e \"$target\" ] && [ ! -L \"$target\" ]";
  }

  /// <summary>
  /// Deletes the selection from current. If any directory is selected on Linux or NAS, it first
  /// probes for GNU rm to choose recursive removal. After one confirmation it checks that every
  /// item still exists with the same kind, then removes them one by one. On failure it refreshes
  /// the list and reports how many were confirmed and which item was in progress.
  /// </summary>
  private async Task DeleteSelected()
  {
    // Snapshots the selection before any await, so later list changes cannot alter what is
    // deleted.
    var selected = entries.SelectedItems.Cast<ListViewItem>().Select(row => row.Tag as Entry ?? throw new IOException("Nieprawidłowa pozycja.")).ToArray();
    if (selected.Length == 0) throw new IOException("Zaznacz pliki lub katalogi (Ctrl+A zaznacza wszystkie). ");
    if (selected.Any(e => e.Kind is not '-' and not 'd' and not 'l')) throw new IOException("Zaznaczenie zawiera nieobsługiwany typ. Odznacz go przed usunięciem.");
    var parent = current;
    var targets = selected.Select(e => (Entry: e, Path: DeletionPath(parent, e.Name))).ToArray();
    var dirs = selected.Count(e => e.Kind == 'd');
    var recursive = false;
    // Directories are removed recursively only when the probe script exits 0; otherwise SFTP rmdir
    // is used, which can remove only empty directories, as the confirmation text warns.
    if (dirs > 0 && CanRecursiveDelete)
    {
      await NativeClients.EnsureAgent(profile, Token);
      var tools = await NativeClients.Remote(profile, "case $(LC_ALL=C rm --version 2>/dev/null) in *'GNU coreutils'*) exit 0;; *) exit 5;; esac", null, Token);
      recursive = tools.Code == 0;
    }
    // The confirmation lists up to 12 names and summarizes the rest. Example: with 15 selected it
    // shows 12 lines plus a line for 3 more.
    var list = string.Join("\r\n", selected.Take(12).Select(e => "• " + e.Name + (e.Kind == 'd' ? " [katalog]" : "")));
    list += selected.Length > 12 ? "\r\n… oraz " + (selected.Length - 12) + " kolejnych" : "";
    var message = "Usunąć BEZPOWROTNIE " + selected.Length + " pozycji (katalogi: " + dirs + ") z " + Target + "?\r\nKatalog: " + parent + "\r\n\r\n" + list + (dirs > 0 ? recursive ? "\r\n\r\nKatalogi zostaną usunięte razem z zawartością. Brak kosza i rollbacku." : "\r\n\r\nBez GNU rm można usuwać tylko puste katalogi. Do pełnych katalogów użyj WinSCP." : "");
    if (!Confirm(message, "Potwierdź usunięcie")) return;
    var done = 0; var processing = "";
    BeginCountProgress(targets.Length);
    try
    {
      // A fresh listing must report the same path and contain every target with its original kind.
      // Otherwise nothing is deleted and the user is asked to refresh.
      var live = await SftpDirectory.Browse(profile, parent, Token);
      if (live.Path != parent) throw new IOException("Ścieżka katalogu uległa zmianie. Odśwież listę.");
      var byName = live.Entries.ToDictionary(e => e.Name, StringComparer.Ordinal);
      foreach (var t in targets) if (!byName.TryGetValue(t.Entry.Name, out var now) || now.Kind != t.Entry.Kind) throw new IOException("Pozycja zmieniła się od zaznaczenia: " + t.Entry.Name + ". Odśwież listę.");
      foreach (var target in targets)
      {
        Token.ThrowIfCancellationRequested();
        processing = target.Path;
        state.Text = "Usuwanie " + (done + 1) + " / " + targets.Length + ": " + target.Entry.Name;
        // Directories use the guarded remote shell script when recursion is allowed. Files and
        // links use SFTP rm, and directories without recursion use rmdir.
        if (target.Entry.Kind == 'd' && recursive)
        {
          var removed = await NativeClients.Remote(profile, RecursiveDeleteCommand(parent, target.Entry.Name), null, Token);
          if (removed.Code != 0) throw new IOException("Usuwanie katalogu: kod " + removed.Code + ". " + removed.Output.Trim());
        }
        else await NativeClients.SftpBatch(profile, [(target.Entry.Kind == 'd' ? "rmdir " : "rm ") + Quote(target.Path)], Token);
        done++;
        // processing is non-empty only while an item's command has been started but not confirmed;
        // the error message names that item as possibly half removed.
        processing = "";
        ReportCountProgress(done);
      }
      state.Text = "Odświeżanie katalogu…";
      await Browse(parent);
      ready = "Usunięto " + done + " pozycji • " + parent;
    }
    catch (Exception ex)
    {
      // The best-effort refresh calls ShowListing directly with its own 15-second token linked to
      // parentToken, so it still works after the operation token was cancelled. Any failure here
      // is swallowed so the original error is reported.
      try { if (!parentToken.IsCancellationRequested) { using var refresh = CancellationTokenSource.CreateLinkedTokenSource(parentToken); refresh.CancelAfter(TimeSpan.FromSeconds(15)); ShowListing(await SftpDirectory.Browse(profile, parent, refresh.Token)); } } catch { }
      throw new IOException((ex is OperationCanceledException ? "Przerwano lub anulowano." : "Usuwanie nie zostało zakończone.") + " Potwierdzono " + done + " / " + targets.Length + " pozycji." + (processing.Length > 0 ? "\r\nNiepotwierdzona pozycja (może być częściowo usunięta): " + processing : "") + "\r\nOdśwież listę (F5).\r\n" + ex.Message, ex);
    }
  }
  /// <summary>
  /// Builds a command for a terminal. It runs the script only if it is a regular file and not a
  /// link, after cd into its directory and chmod u+x. It prints the exit code and waits for Enter
  /// before exiting with that code. A failing cd or chmod breaks the chain and its code becomes rc.
  /// </summary>
  internal static string ScriptCommand(string full)
  {
    full = RemotePath(full);
    // Directory of the script. Example: /root/a.sh gives /root, and /a.sh gives an empty prefix
    // that becomes /.
    var dir = full[..full.LastIndexOf('/')]; if (dir.Length == 0) dir = "/";
    return "f=" + ShellQuote(full) + "; if [ -f \"$f\" ] && [ ! -L \"$f\" ]; then cd " + ShellQuote(dir) + " && chmod u+x -- \"$f\" && \"$f\"; rc=$?; else echo 'Plik nie jest zwykłym plikiem'; rc=1; fi; printf '\\nInfraPilot exit: %s\\n' \"$rc\"; printf 'Enter = zamknij terminal: '; read -r _; exit \"$rc\"";
  }
  /// <summary>
  /// Asks first, then opens a separate terminal that runs ScriptCommand. The method does not wait
  /// for the script, so ready reports only that the terminal was started.
  /// </summary>
  private async Task RunScript(string full)
  {
    if (!ShellActions || !IsScript(full)) throw new IOException("Wykonywanie .sh jest dostępne dla profili Linux.");
    if (!Confirm("Nadać uprawnienie wykonywania (+x) i uruchomić na " + Target + "?\r\n" + full + "\r\nSkrypt wykona się z uprawnieniami profilu, bez automatycznego rollbacku.", "Wykonaj skrypt")) return;
    await NativeClients.EnsureAgent(profile, Token);
    NativeClients.OpenTerminal(profile, ScriptCommand(full));
    ready = "Uruchomiono terminal skryptu • " + full;
  }
  /// <summary>
  /// Builds the save script for the editor. The new content arrives on standard input. The file
  /// must be a regular, non-link file with exactly one hard link, and its SHA-256 must still equal
  /// expected, which is checked before writing the temporary copy, after writing it and after
  /// making the backup. A mismatch exits 4. The temporary file is a cp -a copy of the file, so its
  /// attributes are kept, and mv -fT renames it over the target. The backup copy stays and its path
  /// is printed.
  /// </summary>
  internal static string EditSaveCommand(string full, string expected)
  {
    // expected must be exactly 64 hexadecimal characters, the length of a SHA-256 hex digest,
    // before it is placed in the script.
    if (expected.Length != 64 || expected.Any(c => !Uri.IsHexDigit(c))) throw new IOException("Nieprawidłowa suma kontrolna.");
    return "set -eu; f=" + ShellQuote(RemotePath(full)) + "; expected=" + ShellQuote(expected) +
      "; [ -f \"$f\" ] && [ ! -L \"$f\" ] && [ \"$(stat -c %h -- \"$f\")\" = 1 ] || { echo 'Nie jest zwykłym plikiem lub ma twarde dowiązania'; exit 3; }; " +
      "check() { [ -f \"$f\" ] && [ ! -L \"$f\" ] && [ \"$(stat -c %h -- \"$f\")\" = 1 ] && [ \"$(sha256sum < \"$f\" | cut -d ' ' -f 1)\" = \"$expected\" ]; }; " +
      "check || { echo 'Plik zmienił się od odczytu'; exit 4; }; " +
      "tmp=$(mktemp \"${f}.infrapilot-edit.XXXXXXXX\"); trap 'rm -f -- \"$tmp\"' EXIT; cp -a -- \"$f\" \"$tmp\"; cat > \"$tmp\"; check || exit 4; " +
      "backup=$(mktemp \"${f}.infrapilot-backup.XXXXXXXX\"); if ! cp -a -- \"$f\" \"$backup\"; then rm -f -- \"$backup\"; exit 5; fi; check || exit 4; " +
      "mv -fT -- \"$tmp\" \"$f\"; printf 'Kopia: %s\\n' \"$backup\"";
  }
  /// <summary>
  /// Opens a regular file of at most 128 KiB in a text window, read-only for preview. Content is
  /// read through base64 and must be strict UTF-8 without stray control characters. The BOM and
  /// line-ending style are remembered and restored on save. Saving sends the new bytes with the
  /// SHA-256 of the read bytes, so the server refuses the save if the file changed in between.
  /// </summary>
  private async Task EditSelected(bool readOnly)
  {
    if (!ShellActions) throw new IOException("Podgląd i edycja tekstu w tej wersji wymagają profilu Linux z narzędziami GNU.");
    // The size from the listing must parse and lie between 0 and 131072. The read below checks the
    // real size again.
    var item = Selection(); if (item.Kind != '-' || !long.TryParse(item.Size, out var size) || size < 0 || size > TextLimit) throw new IOException("Wybierz zwykły plik tekstowy do 128 KiB.");
    var full = SelectedPath();
    await NativeClients.EnsureAgent(profile, Token);
    // Reads at most TextLimit + 1 bytes and base64-encodes them without line wraps. Any byte
    // survives the text output, and a file that grew past the limit shows up as one byte too many.
    var read = await NativeClients.Remote(profile, "f=" + ShellQuote(full) + "; [ -f \"$f\" ] && [ ! -L \"$f\" ] || exit 3; head -c " + (TextLimit + 1) + " -- \"$f\" | base64 -w0", null, Token);
    if (read.Code != 0) throw new IOException("Odczyt: " + read.Output);
    // Example: a file now 131073 bytes long gives 131073 decoded bytes and is refused.
    var data = Convert.FromBase64String(read.Output.Trim()); if (data.Length > TextLimit) throw new IOException("Plik przekroczył 128 KiB.");
    var text = StrictUtf8.GetString(data);
    // Tab, LF and CR are the only control characters allowed; any other suggests binary data.
    if (text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))) throw new IOException("Plik binarny lub nieobsługiwany tekst.");
    var bom = text.StartsWith('\uFEFF');
    if (bom) text = text[1..];
    var crlf = text.Contains("\r\n", StringComparison.Ordinal);
    var editorText = text.Replace("\r\n", "\n", StringComparison.Ordinal);
    // Editing refuses a bare CR or a mix of CRLF and LF, because saving can restore only one
    // line-ending style. Example: a\r\nb\n has CRLF, and removing each CRLF leaves ab\n, which
    // still contains LF, so it is refused. Preview still shows such files.
    if (!readOnly && (editorText.Contains('\r') || crlf && text.Replace("\r\n", "", StringComparison.Ordinal).Contains('\n'))) throw new IOException("Mieszane lub nietypowe zakończenia linii. Użyj WinSCP lub podglądu.");
    // The hash of the exact bytes read is what the save script compares against on the server; the
    // raw buffer is zeroed once hashed.
    var expected = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
    System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);
    using var form = new Form { Text = (readOnly ? "Podgląd • " : "Edytor • ") + full, StartPosition = FormStartPosition.CenterParent, Size = new(900, 650), MinimumSize = new(500, 350) };
    // A multiline TextBox breaks lines on CRLF, so LF text is shown with CRLF. The character cap
    // is twice TextLimit; the real byte limit is checked after conversion back.
    using var editor = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = readOnly, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsTab = true, AcceptsReturn = true, MaxLength = TextLimit * 2, Font = new("Consolas", 10F), Text = editorText.Replace("\n", "\r\n") };
    var original = editor.Text;
    var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft };
    var close = new Button { Text = "Zamknij", AutoSize = true, DialogResult = DialogResult.Cancel };
    bar.Controls.Add(close);
    if (!readOnly)
    {
      bar.Controls.Add(new Button { Text = "Zapisz z kopią", AutoSize = true, DialogResult = DialogResult.OK });
    }
    form.Controls.Add(editor); form.Controls.Add(bar); form.CancelButton = close;
    // Nothing is saved on Close, in preview, or when the text is unchanged.
    if (form.ShowDialog(this) != DialogResult.OK || readOnly || editor.Text == original) return;
    // Restores the original format: CRLF back to LF, then LF to CRLF if the file used CRLF, then
    // the BOM if it had one. Example: a\r\nb becomes a\nb, and then a\r\nb again for a CRLF file.
    var saved = editor.Text.Replace("\r\n", "\n", StringComparison.Ordinal);
    if (crlf) saved = saved.Replace("\n", "\r\n", StringComparison.Ordinal);
    if (bom) saved = "\uFEFF" + saved;
    var payload = StrictUtf8.GetBytes(saved);
    if (payload.Length > TextLimit) throw new IOException("Tekst przekracza 128 KiB.");
    // The payload buffer is zeroed in the finally block on every outcome, including a declined
    // confirmation.
    try
    {
      var saveHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload));
      // ToHexString gives upper-case hex and expected is lower-case, hence the case-insensitive
      // comparison. Identical bytes are not sent.
      if (saveHash.Equals(expected, StringComparison.OrdinalIgnoreCase)) return;
      if (!Confirm("Zapisać zmiany na " + Target + "?\r\n" + full + "\r\nPowstanie kopia obok pliku.", "Zapisz plik")) return;
      // The server script rechecks the file against expected, so a file that changed since it was
      // read is left as it was and the save fails with exit 4.
      var save = await NativeClients.Remote(profile, EditSaveCommand(full, expected), payload, Token);
      if (save.Code != 0) throw new IOException("Nie potwierdzono zapisu (kod " + save.Code + "). " + save.Output);
      await Browse(current);
      MessageBox.Show(this, save.Output.Trim(), "Zapisano plik");
    }
    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
  }
  /// <summary>
  /// Directory zips need a Linux or NAS profile with a shell.
  /// </summary>
  private bool CanArchive => profile.Type is "Linux" or "NAS";
  /// <summary>
  /// Loads the embedded archive script and turns CRLF into LF so sh never sees carriage returns.
  /// </summary>
  private static string ArchiveScript()
  {
    using var stream = typeof(FileExplorer).Assembly.GetManifestResourceStream("InfraPilot.Assets.folder-archive.sh") ?? throw new IOException("Brak modułu ZIP.");
    using var reader = new StreamReader(stream);
    return reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
  }
  /// <summary>
  /// sh -s reads the script from standard input and the rest become its arguments: mode, id and,
  /// for create, the quoted directory. id must be 32 lower-case hex characters, the Guid N format
  /// used by DownloadDirectory.
  /// </summary>
  internal static string ArchiveCommand(string mode, string id, string? remote = null)
  {
    if ((mode is not "create" and not "cleanup") || !System.Text.RegularExpressions.Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new IOException("Nieprawidłowa operacja ZIP.");
    return "sh -s -- " + mode + " " + id + (mode == "create" ? " " + ShellQuote(RemotePath(remote ?? throw new IOException("Brak ścieżki katalogu."))) : "");
  }
  /// <summary>
  /// Parses the archive script's output. Exactly one IPZIP_PATH line and one IPZIP_SHA256 line of
  /// 64 hex characters are required, each optionally ending in CR. The path must be exactly /tmp/
  /// or /var/tmp/ followed by .infrapilot-zip-&lt;id&gt;/archive.zip, so a download can only fetch
  /// this operation's own archive.
  /// </summary>
  internal static (string RemotePath, string Sha256) ArchiveResult(string output, string id)
  {
    var expected = ".infrapilot-zip-" + id + "/archive.zip";
    var pathMatches = System.Text.RegularExpressions.Regex.Matches(output, @"(?m)^IPZIP_PATH=([^\r\n]+)\r?$");
    var hashMatches = System.Text.RegularExpressions.Regex.Matches(output, @"(?m)^IPZIP_SHA256=([0-9a-fA-F]{64})\r?$");
    if (pathMatches.Count != 1 || hashMatches.Count != 1) throw new IOException("Serwer nie potwierdził utworzenia ZIP.");
    var path = pathMatches[0].Groups[1].Value;
    if (path != "/tmp/" + expected && path != "/var/tmp/" + expected) throw new IOException("Nieoczekiwana ścieżka ZIP.");
    return (path, hashMatches[0].Groups[1].Value);
  }
  /// <summary>
  /// Several rows go to DownloadMany. A single directory is zipped, and a single file is downloaded
  /// with its listed size as the progress total when it parses. Other kinds throw.
  /// </summary>
  private async Task DownloadSelected()
  {
    if (entries.SelectedItems.Count > 1) { await DownloadMany(); return; }
    var item = Selection();
    if (item.Kind == 'd') await DownloadDirectory(SelectedPath());
    else if (item.Kind == '-') { var remote = SelectedPath(); long? expected = long.TryParse(item.Size, out var parsed) ? parsed : null; await Download(remote, expected: expected); }
    else throw new IOException("Wybierz zwykły plik lub katalog.");
  }
  /// <summary>
  /// Zips a remote directory on the server, downloads the archive to a local staging file, checks
  /// its SHA-256 against the hash the server reported, then moves it into place. Cleanup of the
  /// local stage and the remote temporary archive always runs. Cleanup failures are shown as
  /// warnings and do not replace the operation's own error. With a destination from bulk download,
  /// the dialog and confirmation are skipped.
  /// </summary>
  private async Task DownloadDirectory(string remote, string? destination = null)
  {
    if (!CanArchive) throw new IOException("ZIP wymaga profilu Linux lub NAS z powłoką SSH oraz python3 lub zip. Możesz użyć WinSCP.");
    // TrimEnd turns / into an empty string, which is refused; /srv/data/ becomes /srv/data with
    // the name data.
    remote = RemotePath(remote).TrimEnd('/');
    if (remote.Length == 0) throw new IOException("Wybierz konkretny katalog, nie cały system /.");
    var name = remote[(remote.LastIndexOf('/') + 1)..];
    if (name is "." or ".." || name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new IOException("Nieprawidłowa nazwa katalogu Windows.");
    using var dialog = new SaveFileDialog { FileName = name + ".zip", DefaultExt = "zip", AddExtension = true, InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), OverwritePrompt = true, Filter = "Archiwum ZIP (*.zip)|*.zip" };
    if (destination is null && dialog.ShowDialog(this) != DialogResult.OK) return;
    var dest = destination ?? dialog.FileName;
    // Only the interactive path asks for confirmation; bulk download has already confirmed all
    // items.
    if (destination is null && !Confirm("Utworzyć ZIP katalogu na " + Target + "?\r\n" + remote + "\r\nZapis: " + dest + "\r\nArchiwum wymaga wolnego miejsca na serwerze. Dowiązania symboliczne nie będą rozwijane.", "Pobierz katalog jako ZIP")) return;
    // One GUID names both the local .part file and the server's temporary zip directory, and it is
    // checked again when the output is parsed.
    var id = Guid.NewGuid().ToString("N"); var localStage = Path.Combine(Path.GetDirectoryName(dest)!, ".infrapilot-" + id + ".part");
    var script = System.Text.Encoding.UTF8.GetBytes(ArchiveScript());
    var attempted = false; var completed = false; var legacyZip = false; string? cleanupWarning = null;
    try
    {
      await NativeClients.EnsureAgent(profile, Token); Token.ThrowIfCancellationRequested();
      state.Text = "Tworzenie ZIP na serwerze (bez pomiaru postępu): " + remote;
      // attempted is set before the create call, so remote cleanup runs even if creation fails or
      // is cancelled midway.
      attempted = true;
      var created = await NativeClients.Remote(profile, ArchiveCommand("create", id, remote), script, Token);
      if (created.Code != 0) throw new IOException("Nie utworzono archiwum ZIP (kod " + created.Code + "). " + created.Output.Trim());
      // IPZIP_LEGACY=1 in the output marks that the system zip tool was used; this only adds a
      // note to the final message.
      legacyZip = created.Output.Contains("IPZIP_LEGACY=1", StringComparison.Ordinal);
      var archive = ArchiveResult(created.Output, id);
      Token.ThrowIfCancellationRequested();
      state.Text = "Pobieranie ZIP: " + name;
      // IPZIP_SIZE is optional. When it is absent, the group value is empty, TryParse fails and
      // the transfer shows no total. NumberStyles.None accepts digits only.
      var sizeMatch = System.Text.RegularExpressions.Regex.Match(created.Output, @"(?m)^IPZIP_SIZE=\s*([0-9]+)[ \t]*\r?$");
      await DownloadWithProgress(archive.RemotePath, localStage, long.TryParse(sizeMatch.Groups[1].Value,
        System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
        out var size) ? size : null);
      state.Text = "Weryfikacja SHA-256…";
      string downloadedHash;
      // The hash is computed over the staged file before it is moved, so a mismatch never reaches
      // the destination; the finally block deletes the stage.
      using (var verify = new FileStream(localStage, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true))
        downloadedHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(verify, Token));
      if (!downloadedHash.Equals(archive.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Suma SHA-256 ZIP jest niezgodna. Plik nie został zapisany.");
      Token.ThrowIfCancellationRequested();
      File.Move(localStage, dest, destination is null);
      completed = true;
    }
    finally
    {
      // Local cleanup errors become a warning rather than an exception, so the remote cleanup
      // below still runs and any original exception still propagates.
      try { if (File.Exists(localStage)) File.Delete(localStage); } catch (IOException ex) { cleanupWarning = "Nie usunięto lokalnego pliku tymczasowego: " + localStage + ". " + ex.Message; } catch (UnauthorizedAccessException ex) { cleanupWarning = "Nie usunięto lokalnego pliku tymczasowego: " + localStage + ". " + ex.Message; }
      if (attempted)
      {
        state.Text = "Sprzątanie archiwum tymczasowego…";
        // Remote cleanup gets its own 25-second token, so it runs after a user cancel. On failure
        // the warning names both possible temporary directories for this id.
        try { using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(25)); var removed = await NativeClients.Remote(profile, ArchiveCommand("cleanup", id), script, cleanup.Token); if (removed.Code != 0) throw new IOException("Kod " + removed.Code); }
        catch (Exception) { cleanupWarning = (cleanupWarning is null ? "" : cleanupWarning + "\r\n") + "Nie potwierdzono usunięcia tymczasowego ZIP. Po zakończeniu procesu sprawdź na serwerze /tmp/.infrapilot-zip-" + id + " oraz /var/tmp/.infrapilot-zip-" + id + "."; }
      }
      // The warning is shown from within the finally block, before any exception reaches Guard.
      if (cleanupWarning is not null) MessageBox.Show(this, cleanupWarning, "Sprzątanie ZIP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    if (!completed) return;
    CompleteSingleProgress();
    ready = "Zapisano i zweryfikowano ZIP • " + dest;
    if (destination is null) MessageBox.Show(this, "Zapisano archiwum:\r\n" + dest + "\r\nSHA-256: zgodna." + (legacyZip ? "\r\nUżyto systemowego zip; kodowanie nazw nie-ASCII zależy od wersji zip." : "") + (cleanupWarning is null ? "\r\nUsunięto archiwum tymczasowe na serwerze." : "\r\nSprawdź ostrzeżenie o sprzątaniu."), "Pobieranie zakończone");
  }
  /// <summary>
  /// Adds a tree context menu item that zips the right-clicked folder, or the selected one when the
  /// menu opens another way. The path is copied into zip.Tag at opening, so the click does not
  /// depend on target, which Closed resets. / and busy or non-archivable profiles disable the item.
  /// </summary>
  private void InstallArchiveTreeMenu()
  {
    var menu = new ContextMenuStrip();
    var zip = new ToolStripMenuItem("Pobierz katalog jako ZIP"); menu.Items.Add(zip);
    TreeNode? target = null;
    folders.NodeMouseClick += (_, e) => { if (e.Button == MouseButtons.Right) target = e.Node; };
    menu.Opening += (_, e) =>
    {
      target ??= folders.SelectedNode;
      zip.Tag = target?.Tag; zip.Enabled = active is null && CanArchive && zip.Tag is string selectedPath && selectedPath != "/";
    };
    menu.Closed += (_, _) => target = null;
    zip.Click += async (_, _) => { if (zip.Tag is string path) await Guard(() => DownloadDirectory(path)); };
    folders.ContextMenuStrip = menu;
    Disposed += (_, _) => menu.Dispose();
  }
  /// <summary>
  /// The file name is the upper-case hex SHA-256 of the profile id, host, port and user joined by
  /// newlines. Each login endpoint gets its own preferences, and the name holds only hex
  /// characters.
  /// </summary>
  private string PrefPath => Path.Combine(Program.BasePath, "ExplorerPrefs", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(profile.Id + "\n" + profile.Host + "\n" + profile.Port + "\n" + profile.User))) + ".json");
  private sealed record ExplorerPrefs(string Last, string[] Favorites, bool Dark);
  /// <summary>
  /// Any read or parse failure, or a null result, keeps the current preferences; preferences never
  /// stop the explorer from opening.
  /// </summary>
  private void LoadPrefs() { try { if (File.Exists(PrefPath)) prefs = JsonSerializer.Deserialize<ExplorerPrefs>(File.ReadAllText(PrefPath)) ?? prefs; } catch (Exception) { } }
  /// <summary>
  /// Writes a .tmp file and moves it over the real one, so a failed write leaves the previous file
  /// intact. Errors are ignored.
  /// </summary>
  private void WritePrefs() { try { Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!); var tmp = PrefPath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(prefs)); File.Move(tmp, PrefPath, true); } catch (Exception) { } }
  /// <summary>
  /// Only a non-empty absolute path counts as a usable last directory.
  /// </summary>
  private bool TryLastDirectory(out string last) { last = prefs.Last; return !string.IsNullOrEmpty(last) && last.StartsWith('/'); }
  /// <summary>
  /// Writes only when current differs from the saved value, so re-listing the same directory causes
  /// no disk write.
  /// </summary>
  private void SaveLastDirectory()
  {
    if (prefs.Last == current) return;
    prefs = prefs with { Last = current }; WritePrefs();
  }
  /// <summary>
  /// Defaults: no last directory, no favorites, light theme.
  /// </summary>
  private ExplorerPrefs prefs = new("", [], false);
  /// <summary>
  /// Loads preferences and fills the extras row: the filter box, folder upload, cut/copy/paste,
  /// chmod, favorites and the theme toggle. The add delegate is ActionButton, so these buttons also
  /// run through Guard.
  /// </summary>
  private void InstallExtras(TableLayoutPanel layout, Func<string, Func<Task>, Button> add)
  {
    LoadPrefs();
    var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
    layout.Controls.Add(row, 0, 3);
    row.Controls.Add(filter);
    filter.TextChanged += (_, _) => RenderEntries();
    // Escape clears the filter, which re-renders through TextChanged, and returns focus to the
    // list.
    filter.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { filter.Clear(); entries.Focus(); e.SuppressKeyPress = true; } };
    row.Controls.Add(add("Wyślij katalog", async () => { using var dialog = new FolderBrowserDialog { Description = "Wybierz katalog do przesłania" }; if (dialog.ShowDialog(this) == DialogResult.OK) await UploadMixed([dialog.SelectedPath]); }));
    row.Controls.Add(add("Kopiuj", () => RememberTransfer(false)));
    row.Controls.Add(add("Wytnij", () => RememberTransfer(true)));
    row.Controls.Add(add("Wklej", PasteRemote));
    row.Controls.Add(add("CHMOD", ChangePermissions));
    row.Controls.Add(add("Ulubione", ChooseFavorite));
    // Adds current once, compared ordinally, and saves right away.
    row.Controls.Add(add("★ Dodaj", () => { if (!prefs.Favorites.Contains(current, StringComparer.Ordinal)) { prefs = prefs with { Favorites = prefs.Favorites.Append(current).ToArray() }; WritePrefs(); } ready = "Dodano do ulubionych • " + current; return Task.CompletedTask; }));
    row.Controls.Add(add("Motyw", () => { prefs = prefs with { Dark = !prefs.Dark }; WritePrefs(); ApplyExplorerTheme(); return Task.CompletedTask; }));
    // The theme is applied when the form is first shown, after every control exists, so the
    // recursive walk reaches them all.
    Shown += (_, _) => ApplyExplorerTheme();
  }
  /// <summary>
  /// Recursively sets background and text colors on every control except progress bars, whose
  /// children are still walked. Buttons become flat with a border color for the chosen mode.
  /// </summary>
  private void ApplyExplorerTheme()
  {
    var bg = prefs.Dark ? Color.FromArgb(32, 38, 46) : Color.White;
    var fg = prefs.Dark ? Color.FromArgb(225, 231, 237) : Color.FromArgb(36, 55, 72);
    void Walk(Control c)
    {
      if (c is not ProgressBar)
      {
        c.BackColor = bg; c.ForeColor = fg;
        if (c is Button b) { b.FlatStyle = FlatStyle.Flat; b.UseVisualStyleBackColor = false; b.FlatAppearance.BorderColor = prefs.Dark ? Color.FromArgb(83, 95, 107) : UiTheme.Line; }
      }
      foreach (Control ch in c.Controls) Walk(ch);
    }
    Walk(this);
  }
  /// <summary>
  /// Shows saved favorites in a small dialog. Removing one saves immediately, even if the dialog is
  /// then closed. Open, or a double-click on an item, browses to the selected path; with no
  /// selection nothing happens.
  /// </summary>
  private async Task ChooseFavorite()
  {
    using var form = new Form { Text = "Ulubione katalogi", StartPosition = FormStartPosition.CenterParent, Size = new(650, 400) };
    var list = new ListBox { Dock = DockStyle.Fill }; list.Items.AddRange(prefs.Favorites.Cast<object>().ToArray());
    var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42 };
    var open = new Button { Text = "Otwórz", AutoSize = true, DialogResult = DialogResult.OK };
    var remove = new Button { Text = "Usuń z ulubionych", AutoSize = true };
    remove.Click += (_, _) => { if (list.SelectedItem is string value) { prefs = prefs with { Favorites = prefs.Favorites.Where(x => x != value).ToArray() }; list.Items.Remove(value); WritePrefs(); } };
    list.DoubleClick += (_, _) => { if (list.SelectedItem is not null) form.DialogResult = DialogResult.OK; };
    buttons.Controls.Add(open); buttons.Controls.Add(remove); form.Controls.Add(list); form.Controls.Add(buttons);
    if (form.ShowDialog(this) == DialogResult.OK && list.SelectedItem is string target) await Browse(target);
  }
  /// <summary>
  /// Unlike Selection, this accepts any number of rows, including none, and throws only when a row
  /// lacks an Entry tag.
  /// </summary>
  private Entry[] SelectedEntries() => entries.SelectedItems.Cast<ListViewItem>().Select(row => row.Tag as Entry ?? throw new IOException("Nieprawidłowa pozycja.")).ToArray();
  /// <summary>
  /// Like the parent rule in DeletionPath, but / is allowed. Example: /a/./b and /a/ throw, while
  /// /a/b passes.
  /// </summary>
  internal static string CanonicalDirectory(string value)
  {
    value = RemotePath(value);
    if (value != "/" && (value.EndsWith('/') || value.Split('/').Skip(1).Any(x => x.Length == 0 || x is "." or ".."))) throw new IOException("Wymagana kanoniczna ścieżka katalogu.");
    return value;
  }
  /// <summary>
  /// Ordinal test that path is parent or lies below it. The added slash stops sibling prefixes
  /// matching: /a/bc is not inside /a/b. A parent of / gives prefix /, which every absolute path
  /// matches.
  /// </summary>
  internal static bool IsInside(string path, string parent) => path == parent || path.StartsWith(parent.TrimEnd('/') + "/", StringComparison.Ordinal);
  /// <summary>
  /// Produces the local name for a bulk download, adding .zip for directories. It refuses invalid
  /// Windows characters, a trailing space or dot, and reserved device names found in the part
  /// before the first dot, ignoring case. Example: con.txt has the base con and is refused; nul as
  /// a directory becomes nul.zip and is refused too.
  /// </summary>
  internal static string LocalDownloadName(string name, bool dir)
  {
    FileName(name);
    var value = name + (dir ? ".zip" : "");
    var basename = value.Split('.')[0].TrimEnd(' ');
    if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.EndsWith(' ') || value.EndsWith('.') || System.Text.RegularExpressions.Regex.IsMatch(basename, @"\A(?:CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new IOException("Nazwa niedozwolona w Windows: " + value);
    return value;
  }
  /// <summary>
  /// Downloads several selected items into one chosen folder: files directly and directories as
  /// separate zips. All names are checked for collisions and for existing local files first. The
  /// nested calls get explicit destinations, so they skip their own dialogs and never overwrite.
  /// </summary>
  private async Task DownloadMany()
  {
    var selected = SelectedEntries();
    // Links and other kinds are refused, and directories are allowed only when the profile can
    // create zips.
    if (selected.Any(e => e.Kind is not '-' and not 'd') || selected.Any(e => e.Kind == 'd') && !CanArchive) throw new IOException("Zaznacz zwykłe pliki lub katalogi obsługujące ZIP.");
    using var dialog = new FolderBrowserDialog { Description = "Wybierz lokalizację zapisu zaznaczonych pozycji" };
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    var parent = current;
    var targets = selected.Select(e => (Entry: e, Local: Path.Combine(dialog.SelectedPath, LocalDownloadName(e.Name, e.Kind == 'd')))).ToArray();
    // Windows names ignore case, so Log and log count as a collision. Any existing file or folder
    // with a target name stops the whole batch before anything downloads.
    if (targets.Select(x => x.Local).Distinct(StringComparer.OrdinalIgnoreCase).Count() != targets.Length || targets.Any(x => File.Exists(x.Local) || Directory.Exists(x.Local))) throw new IOException("Kolizja nazw lub istniejące pliki. Wybierz pusty katalog docelowy; nic nie zostanie nadpisane.");
    if (!Confirm("Pobrać " + targets.Length + " pozycji z " + Target + " do:\r\n" + dialog.SelectedPath + "\r\nKatalogi zostaną zapisane jako osobne ZIP-y, wymagające miejsca na serwerze.", "Pobieranie zbiorcze")) return;
    var done = 0;
    // Count mode makes the nested byte-progress and single-completion calls no-ops, so the bar
    // shows items done out of the total.
    BeginCountProgress(targets.Length);
    try
    {
      foreach (var t in targets)
      {
        Token.ThrowIfCancellationRequested();
        var target = ChildPath(parent, t.Entry.Name);
        state.Text = "Pobieranie " + (done + 1) + " / " + targets.Length + ": " + t.Entry.Name;
        // parent was captured before the loop, so paths stay in the directory that was selected
        // even if current changes.
        if (t.Entry.Kind == 'd') await DownloadDirectory(target, t.Local);
        else await Download(target, t.Local, long.TryParse(t.Entry.Size, out var expected) ? expected : null);
        done++;
        ReportCountProgress(done);
      }
      ready = "Pobrano " + done + " pozycji • " + dialog.SelectedPath;
      MessageBox.Show(this, ready, "Pobieranie zakończone");
    }
    catch (Exception ex) { throw new IOException("Potwierdzono " + done + " / " + targets.Length + " pozycji. Pobrane pliki pozostają w katalogu docelowym.\r\n" + ex.Message, ex); }
  }
  /// <summary>
  /// Starts an SFTP get into the staging file and, every 400 ms on the UI thread, reads the file's
  /// size to show bytes, percentage, estimated time and rate. The estimate is capped at 864000
  /// seconds. Example: 50 MiB of 100 MiB after 10 s shows about 5 MiB/s with 00:00:10 left. The
  /// timer stops when the transfer ends or fails.
  /// </summary>
  private async Task DownloadWithProgress(string remote, string stage, long? expected)
  {
    var sw = System.Diagnostics.Stopwatch.StartNew();
    var prefix = state.Text;
    // A known total starts the bar at 0% at once, before the first tick.
    if (expected is >= 0) ReportTransferProgress(0, expected.Value);
    using var timer = new System.Windows.Forms.Timer { Interval = 400 };
    timer.Tick += (_, _) =>
    {
      if (Token.IsCancellationRequested) return;
      try
      {
        // Elapsed time has a 0.1-second floor, so the first ticks cannot divide by zero.
        var bytes = new FileInfo(stage).Length; var rate = bytes / Math.Max(.1, sw.Elapsed.TotalSeconds);
        var caption = HumanSize(bytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // A percentage and time estimate are shown only with a positive total that has not been
        // exceeded; otherwise only size and rate appear.
        if (expected is { } total && total > 0 && bytes <= total)
        {
          ReportTransferProgress(bytes, total);
          caption += " / " + HumanSize(total.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " • " + ProgressPercent(bytes, total) + "% danych" +
            (rate > 0 ? " • ~" + TimeSpan.FromSeconds(Math.Min(864000, (total - bytes) / rate)).ToString(@"hh\:mm\:ss") : "");
        }
        state.Text = prefix + " • " + caption + " • " + HumanSize(((long)rate).ToString(System.Globalization.CultureInfo.InvariantCulture)) + "/s";
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
    };
    timer.Start();
    // Windows backslashes become forward slashes because Quote refuses backslashes.
    try { await NativeClients.SftpBatch(profile, ["get " + Quote(remote) + " " + Quote(stage.Replace('\\', '/'))], Token, 3600); }
    finally { timer.Stop(); }
  }
  /// <summary>
  /// Uploads one local file with exclusive creation. The upload call reports byte counts through a
  /// Progress&lt;long&gt;, whose callbacks run on the UI thread. finished is set as soon as the
  /// upload returns, so callbacks still queued cannot overwrite later status text.
  /// </summary>
  private async Task UploadWithProgress(string source, string remote)
  {
    var total = new FileInfo(source).Length;
    ReportTransferProgress(0, total);
    var sw = System.Diagnostics.Stopwatch.StartNew();
    var prefix = state.Text; var finished = false;
    var report = new Progress<long>(n =>
    {
      if (finished || active is null || Token.IsCancellationRequested) return;
      var rate = n / Math.Max(.1, sw.Elapsed.TotalSeconds);
      ReportTransferProgress(n, total);
      // An empty file reports 100% instead of dividing by zero, and the time estimate is hidden
      // once the count passes the total.
      state.Text = prefix + " • " + HumanSize(n.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " / " + HumanSize(total.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " • " + (total == 0 ? 100 : ProgressPercent(n, total)) + "% danych • " +
        HumanSize(((long)rate).ToString(System.Globalization.CultureInfo.InvariantCulture)) + "/s" + (rate > 0 && n <= total ? " • ~" + TimeSpan.FromSeconds(Math.Min(864000, (total - n) / rate)).ToString(@"hh\:mm\:ss") : "");
    });
    try { await SftpDirectory.UploadExclusive(profile, source, remote, report, Token); }
    finally { finished = true; }
  }
  /// <summary>
  /// Walks a local file or folder depth-first and records each item with its slash-separated path
  /// relative to the root; the root's relative path is empty. Parents come before their children,
  /// so remote directories are created before their contents. Reparse points, names that fail
  /// FileName, more than 128 slashes of depth and more than 20000 items abort the plan.
  /// </summary>
  private static List<UploadItem> PlanUpload(string source, CancellationToken ct)
  {
    var result = new List<UploadItem>();
    void Add(string path, string relative)
    {
      ct.ThrowIfCancellationRequested();
      if (relative.Count(c => c == '/') > 128) throw new IOException("Zbyt głębokie drzewo katalogów; użyj WinSCP.");
      var attr = File.GetAttributes(path);
      if (attr.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Dowiązanie lub punkt ponownej analizy: " + path);
      bool dir = attr.HasFlag(FileAttributes.Directory);
      result.Add(new(path, relative, dir, dir ? 0 : new FileInfo(path).Length));
      if (result.Count > 20000) throw new IOException("Limit 20 000 pozycji; użyj WinSCP.");
      if (dir) foreach (var child in Directory.EnumerateFileSystemEntries(path))
      {
        var name = FileName(Path.GetFileName(child));
        Add(child, relative.Length == 0 ? name : relative + "/" + name);
      }
    }
    Add(source, "");
    return result;
  }
  /// <summary>
  /// Uploads files and folders into current without overwriting. Each source gets a private stage
  /// directory named with a GUID. Its tree is rebuilt at stage/item, renamed into place with
  /// RenameNoReplace, and then the stage is removed. On failure the error gives the confirmed item
  /// count and, if a stage may remain, its path.
  /// </summary>
  private async Task UploadMixed(string[] sources)
  {
    var parent = CanonicalDirectory(current);
    // TrimEndingDirectorySeparator makes a folder path such as C:\data\ yield the name data.
    var names = sources.Select(x => FileName(Path.GetFileName(Path.TrimEndingDirectorySeparator(x)))).ToArray();
    if (names.Distinct(StringComparer.Ordinal).Count() != names.Length) throw new IOException("Powtarzające się nazwy.");
    var token = Token;
    // Local directory walks run on the thread pool. The token is captured first so the worker does
    // not read the Token property off the UI thread.
    var plans = await Task.Run(() => sources.Select(x => PlanUpload(x, token)).ToArray(), token);
    var live = await SftpDirectory.Browse(profile, parent, Token);
    // A fresh listing must report the same parent, and no source name may already exist there;
    // folders are never merged.
    if (live.Path != parent || live.Entries.Any(e => names.Contains(e.Name, StringComparer.Ordinal))) throw new IOException("Katalog docelowy zmienił się lub nazwa już istnieje. Nie łączymy katalogów ani nie nadpisujemy danych.");
    var total = plans.Sum(x => x.Count); var bytes = plans.SelectMany(x => x).Sum(x => x.Bytes);
    if (!Confirm("Wysłać " + total + " pozycji (" + HumanSize(bytes.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ") na " + Target + "?\r\n" + parent + "\r\nBez nadpisywania. Dowiązania Windows nie są obsługiwane.", "Wyślij katalogi i pliki")) return;
    // The bar counts sources, while the status line counts individual items and bytes sent.
    int done = 0; long sent = 0; BeginCountProgress(plans.Length); var sw = System.Diagnostics.Stopwatch.StartNew();
    for (var set = 0; set < plans.Length; set++)
    {
      // The stage directory gets mode 700 right after mkdir. Content is built at stage/item so the
      // final name appears only through the rename.
      var stage = ChildPath(parent, ".infrapilot-upload-" + Guid.NewGuid().ToString("N"));
      var temp = ChildPath(stage, "item");
      var dest = ChildPath(parent, names[set]);
      var created = false;
      try
      {
        // created is set before the mkdir, so any failure from that point on reports the stage
        // path for checking.
        created = true;
        await NativeClients.SftpBatch(profile, ["mkdir " + Quote(stage), "chmod 700 " + Quote(stage)], Token);
        foreach (var item in plans[set])
        {
          Token.ThrowIfCancellationRequested();
          // The root item maps to stage/item itself: a single-file source is uploaded straight
          // there, and a folder source's root becomes that directory.
          var remote = item.Relative.Length == 0 ? temp : ChildPath(temp, item.Relative);
          // The reparse check runs again at upload time because the local item may have changed
          // since planning.
          if (File.GetAttributes(item.Local).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Źródło zmieniło się na dowiązanie.");
          state.Text = "Wysyłanie " + (done + 1) + " / " + total + " • potwierdzono " + HumanSize(sent.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " • " + HumanSize(((long)(sent / Math.Max(.1, sw.Elapsed.TotalSeconds))).ToString(System.Globalization.CultureInfo.InvariantCulture)) + "/s";
          if (item.Directory) await NativeClients.SftpBatch(profile, ["mkdir " + Quote(remote)], Token);
          else await UploadWithProgress(item.Local, remote);
          sent += item.Bytes; done++;
        }
        await SftpDirectory.RenameNoReplace(profile, temp, dest, Token);
        await NativeClients.SftpBatch(profile, ["rmdir " + Quote(stage)], Token);
        created = false;
        ReportCountProgress(set + 1);
      }
      catch (Exception ex) { throw new IOException("Przerwano wysyłanie. Potwierdzono " + done + " / " + total + " pozycji. " + (created ? "Sprawdź tymczasową ścieżkę na serwerze: " + stage + ". " : "") + "Odśwież katalog.\r\n" + ex.Message, ex); }
    }
    await Browse(parent);
    ready = "Wysłano " + done + " pozycji • " + parent;
  }
  /// <summary>
  /// Records the selection and its canonical parent for a later paste; nothing happens on the
  /// server yet.
  /// </summary>
  private Task RememberTransfer(bool cut)
  {
    var items = SelectedEntries(); if (items.Length == 0 || items.Any(x => x.Kind is not '-' and not 'd' and not 'l')) throw new IOException("Zaznacz pliki, katalogi lub linki.");
    transferParent = CanonicalDirectory(current); transferItems = items; cutTransfer = cut;
    ready = (cut ? "Wycięto " : "Skopiowano ") + items.Length + " pozycji. Przejdź do katalogu i użyj Ctrl+V.";
    return Task.CompletedTask;
  }
  /// <summary>
  /// Builds the shell command that copies one item into a new stage directory under destParent.
  /// Both directories must be canonical, and each cd -P must land at the same path, or set -e
  /// aborts. The source must still be the recorded kind, or it exits 4. umask 077 makes the stage
  /// private, and cp -a writes stage/item. stage is a bare name, so mkdir creates it inside
  /// destParent after the second cd.
  /// </summary>
  internal static string CopyCommand(string parent, string name, string destParent, string stage, char kind)
  {
    _ = CanonicalDirectory(parent); _ = CanonicalDirectory(destParent); FileName(name); FileName(stage);
    if (kind is not '-' and not 'd' and not 'l') throw new IOException("Nieobsługiwany typ.");
    // A directory cannot be copied into itself or a subdirectory: copying /srv/a into /srv/a/b is
    // refused.
    var source = ChildPath(parent, name); if (IsInside(destParent, source)) throw new IOException("Nie kopiuj katalogu do niego samego.");
    var test = kind == 'l' ? "[ -L \"$src\" ]" : kind == 'd' ? "[ -d \"$src\" ] && [ ! -L \"$src\" ]" : "[ -f \"$src\" ] && [ ! -L \"$src\" ]";
    return "set -eu; parent=" + ShellQuote(parent) + "; dst=" + ShellQuote(destParent) + "; src=" + ShellQuote(source) + "; stage=" + ShellQuote(stage) +
      "; cd -P \"$parent\"; [ \"$(pwd -P)\" = \"$parent\" ]; cd -P \"$dst\"; [ \"$(pwd -P)\" = \"$dst\" ]; " + test + " || exit 4; umask 077; mkdir -- \"$stage\"; cp -a -- \"$src\" \"$stage/item\"";
  }
  /// <summary>
  /// Moves or copies the buffered items from their recorded parent into current, without
  /// overwriting. A move is one SFTP rename per item. A copy runs CopyCommand on the server,
  /// renames stage/item into place and removes the stage. On failure the error gives the confirmed
  /// count and any stage left behind.
  /// </summary>
  private async Task PasteRemote()
  {
    if (transferItems.Length == 0) throw new IOException("Najpierw użyj Ctrl+C lub Ctrl+X.");
    var dest = CanonicalDirectory(current); var source = transferParent; var items = transferItems.ToArray();
    // Pasting into the same directory, or into a folder being copied, is refused.
    if (dest == source || items.Any(e => IsInside(dest, ChildPath(source, e.Name)))) throw new IOException("Wybierz inny katalog, poza kopiowanym katalogiem.");
    // Moves use SFTP rename and work on any profile; copies need a Linux shell.
    if (!cutTransfer && !ShellActions) throw new IOException("Kopiowanie po stronie serwera wymaga Linux z GNU cp. Użyj WinSCP.");
    // Fresh listings of both sides must report the expected paths. Each item must still be in the
    // source with the same kind and absent from the destination.
    var left = await SftpDirectory.Browse(profile, source, Token); var right = await SftpDirectory.Browse(profile, dest, Token);
    if (left.Path != source || right.Path != dest || items.Any(e => !left.Entries.Any(x => x.Name == e.Name && x.Kind == e.Kind) || right.Entries.Any(x => x.Name == e.Name))) throw new IOException("Źródło zmieniło się albo istnieje nazwa docelowa. Nic nie nadpisujemy.");
    if (!Confirm((cutTransfer ? "Przenieść " : "Skopiować ") + items.Length + " pozycji na " + Target + "?\r\n" + source + " → " + dest, "Operacja plikowa")) return;
    var done = 0; string? pending = null;
    BeginCountProgress(items.Length);
    try
    {
      foreach (var item in items)
      {
        Token.ThrowIfCancellationRequested();
        var sourcePath = ChildPath(source, item.Name); var final = ChildPath(dest, item.Name);
        state.Text = (cutTransfer ? "Przenoszenie " : "Kopiowanie ") + (done + 1) + " / " + items.Length + ": " + item.Name;
        // Each moved item leaves the buffer at once, so a paste retried after a failure moves only
        // the rest. A copied buffer stays for later pastes.
        if (cutTransfer) { await SftpDirectory.RenameNoReplace(profile, sourcePath, final, Token); transferItems = transferItems.Where(x => x.Name != item.Name).ToArray(); }
        else
        {
          // pending holds the stage path until it is removed, so an error can name a leftover
          // directory.
          var stage = ".infrapilot-copy-" + Guid.NewGuid().ToString("N"); pending = ChildPath(dest, stage);
          await NativeClients.EnsureAgent(profile, Token);
          var copied = await NativeClients.Remote(profile, CopyCommand(source, item.Name, dest, stage, item.Kind), null, Token);
          if (copied.Code != 0) throw new IOException(copied.Output.Trim());
          await SftpDirectory.RenameNoReplace(profile, ChildPath(pending, "item"), final, Token);
          await NativeClients.SftpBatch(profile, ["rmdir " + Quote(pending)], Token); pending = null;
        }
        done++;
        ReportCountProgress(done);
      }
      state.Text = "Odświeżanie katalogu…";
      await Browse(dest); ready = "Zakończono " + done + " pozycji.";
    }
    catch (Exception ex) { throw new IOException("Potwierdzono " + done + " / " + items.Length + " pozycji. " + (pending is null ? "" : "Sprawdź ścieżkę tymczasową: " + pending + ". ") + "Odśwież oba katalogi.\r\n" + ex.Message, ex); }
  }
  /// <summary>
  /// Exactly three octal digits: 644 and 755 pass, while 0755, 4755 and 64 are refused, so special
  /// bits cannot be set.
  /// </summary>
  internal static string PermissionMode(string value)
  {
    if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[0-7]{3}\z")) throw new IOException("Podaj trzy cyfry ósemkowe, np. 644 lub 755. Bez bitów specjalnych.");
    return value;
  }
  /// <summary>
  /// Sets a three-digit mode on one file or directory, never on a link and never recursively, after
  /// confirming and checking a fresh listing that the item still exists with the same kind.
  /// </summary>
  private async Task ChangePermissions()
  {
    var item = Selection(); if (item.Kind is not '-' and not 'd') throw new IOException("Wybierz plik lub katalog, nie dowiązanie.");
    var full = SelectedPath();
    var mode = NativeScripts.Ask(this, "Uprawnienia (3 cyfry, np. 644 lub 755) ", ""); if (mode is null) return;
    mode = PermissionMode(mode.Trim()); if (!Confirm("Zmienić uprawnienia na " + mode + " na " + Target + "?\r\n" + full + "\r\nBez rekurencji.", "CHMOD")) return;
    var live = await SftpDirectory.Browse(profile, current, Token);
    if (live.Path != current || !live.Entries.Any(x => x.Name == item.Name && x.Kind == item.Kind)) throw new IOException("Pozycja zmieniła się. Odśwież listę.");
    await NativeClients.SftpBatch(profile, ["chmod " + mode + " " + Quote(full)], Token);
    await Browse(current); ready = "Zmieniono uprawnienia • " + full;
  }
  /// <summary>
  /// Integer percentage of completed over total, rounded down; zero or negative inputs give 0.
  /// Example: 999 of 1000 gives 99, and 1000 of 1000 gives 100.
  /// </summary>
  internal static int ProgressPercent(long completed, long total)
  {
    if (total <= 0 || completed <= 0) return 0;
    if (completed >= total) return 100;
    // Cap when an exact measured total is known; completion reaches 100%.
    return (int)Math.Clamp(Math.Floor(100d * completed / total), 0, 99);
  }
  /// <summary>
  /// A positive countTotal switches the bar to item counting, which makes byte reports no-ops until
  /// the next ResetProgress.
  /// </summary>
  private int countTotal, countDone;
  /// <summary>
  /// measured becomes true once any real percentage has been shown; it decides how the bar ends on
  /// success or failure.
  /// </summary>
  private bool measured;
  /// <summary>
  /// Guard calls this at the start of each operation: the bar becomes an indeterminate marquee
  /// until something reports a measurement.
  /// </summary>
  private void ResetProgress()
  {
    countTotal = countDone = 0; measured = false;
    progress.Value = 0; progress.Style = ProgressBarStyle.Marquee; progress.MarqueeAnimationSpeed = 30;
    progress.Visible = true; progressText.Text = "W toku…";
  }
  /// <summary>
  /// Switches to a continuous bar and clamps the value to 0-100, since ProgressBar throws outside
  /// its range.
  /// </summary>
  private void SetMeasured(int percent, string caption)
  {
    measured = true;
    progress.Style = ProgressBarStyle.Continuous; progress.Value = Math.Clamp(percent, 0, 100);
    progress.Visible = true; progressText.Text = caption;
  }
  /// <summary>
  /// A zero or negative total leaves the bar indeterminate.
  /// </summary>
  private void BeginCountProgress(int total)
  {
    if (total <= 0) return;
    countTotal = total; countDone = 0; ReportCountProgress(0);
  }
  /// <summary>
  /// Clamping with countDone as the lower bound means the count never goes back or passes the
  /// total. Example: with 3 of 5 done, a report of 2 still shows 3.
  /// </summary>
  private void ReportCountProgress(int done)
  {
    if (countTotal <= 0) return;
    countDone = Math.Clamp(done, countDone, countTotal);
    var percent = ProgressPercent(countDone, countTotal);
    SetMeasured(percent, countDone + " / " + countTotal + " • " + percent + "%");
  }
  /// <summary>
  /// Ignored in count mode and for negative totals. The value stays at 99 or below, so 100% comes
  /// only from CompleteSingleProgress, and once measured it never decreases. Example: after 60%, a
  /// report of 55% keeps 60.
  /// </summary>
  private void ReportTransferProgress(long bytes, long total)
  {
    if (countTotal > 0 || total < 0) return;
    var percent = total == 0 ? 0 : Math.Min(99, ProgressPercent(bytes, total));
    if (measured) percent = Math.Max(progress.Value, percent);
    SetMeasured(percent, percent + "%" + (bytes >= total && total > 0 ? " • finalizacja" : ""));
  }
  /// <summary>
  /// Shows 100% only in single-transfer mode; inside bulk operations the count progress is left as
  /// it is.
  /// </summary>
  private void CompleteSingleProgress() { if (countTotal == 0) SetMeasured(100, "100% • zapisano"); }
  /// <summary>
  /// Called by Guard after the action returns. A cancel request that came too late to stop the work
  /// still shows as interrupted. Count mode redisplays its final count, a measured transfer shows
  /// 100%, and an unmeasured operation hides the bar.
  /// </summary>
  private void FinishProgress()
  {
    if (Token.IsCancellationRequested) { StopProgress("Przerwano"); return; }
    if (countTotal > 0) { ReportCountProgress(countDone); return; }
    if (measured) { SetMeasured(100, "100% • zakończono"); return; }
    progress.Visible = false; progressText.Text = "";
  }
  /// <summary>
  /// A measured bar keeps its last value and, in count mode, the count, with the reason beside it.
  /// An unmeasured bar is hidden and only the reason remains.
  /// </summary>
  private void StopProgress(string reason)
  {
    if (measured)
    {
      progress.Style = ProgressBarStyle.Continuous;
      progressText.Text = reason + " • " + progress.Value + "%" + (countTotal > 0 ? " (" + countDone + "/" + countTotal + ")" : "");
      return;
    }
    progress.Style = ProgressBarStyle.Continuous; progress.Value = 0; progress.Visible = false;
    progressText.Text = reason;
  }
  /// <summary>
  /// Repeated clicks are ignored. The button is disabled until Guard's finally block re-enables the
  /// controls, and the operation stops at its next token check.
  /// </summary>
  private void RequestCancel()
  {
    if (active is null || active.IsCancellationRequested) return;
    cancel.Enabled = false; state.Text = "Anulowanie… Oczekiwanie na zakończenie operacji."; active.Cancel();
  }

  /// <summary>
  /// One planned upload item: the local path, the slash-separated path under the source root,
  /// whether it is a directory, and its size in bytes, which is 0 for directories.
  /// </summary>
  private sealed record UploadItem(string Local, string Relative, bool Directory, long Bytes);
}
