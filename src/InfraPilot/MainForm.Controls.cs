/*
 * Adds the window's custom controls and its event handlers. The list and tree note when they were
 * last scrolled, so CatalogTick can delay a Reload while the user scrolls. Search typing is
 * debounced through filterTimer. A single click on the list waits on gestureTimer before it acts.
 * Shutdown cancels the first close request, stops timers and work, locks the vault, then closes
 * again. A shared closing/closed pair stops handlers from starting work once shutdown has begun.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace InfraPilot;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Tag for tree nodes. As a record it compares by value, so two scopes with the same three
    /// strings are equal.
    /// </summary>
    private record Scope(string Group, string Category, string Id);
    private sealed class SmoothList : ListView
    {
        /// <summary>
        /// Tick count of the last scroll message. Zero means the list has not been scrolled yet.
        /// </summary>
        private long lastScroll;
        public SmoothList() { DoubleBuffered = true; }
        // Mono throws when the list needs no scrolling; Windows ignores the request then.
        public new ListViewItem? TopItem { get => base.TopItem; set { try { base.TopItem = value; } catch (ArgumentOutOfRangeException) { } } }
        /// <summary>
        /// True for 250 ms after the last scroll. For example, a wheel message at tick 10000 keeps
        /// this true until tick 10249.
        /// </summary>
        public bool Scrolling => lastScroll != 0 && Environment.TickCount64 - lastScroll < 250;
        protected override void WndProc(ref Message m)
        {
            // Horizontal and vertical scroll messages and both mouse-wheel messages all count as
            // scrolling.
            if ((m.Msg >= 0x114 && m.Msg <= 0x115) || m.Msg == 0x20A || m.Msg == 0x20E) lastScroll = Environment.TickCount64;
            base.WndProc(ref m);
        }
    }
    private sealed class SmoothTree : TreeView
    {
        private long lastScroll;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
        public SmoothTree() { DoubleBuffered = true; }
        /// <summary>
        /// Same 250 ms window as SmoothList.
        /// </summary>
        public bool Scrolling => lastScroll != 0 && Environment.TickCount64 - lastScroll < 250;
        protected override void WndProc(ref Message m)
        {
            if ((m.Msg >= 0x114 && m.Msg <= 0x115) || m.Msg == 0x20A || m.Msg == 0x20E) lastScroll = Environment.TickCount64;
            base.WndProc(ref m);
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Sends the tree-view extended-style message with mask and value both 4, which sets
            // the native double-buffer style. It must run after the handle exists, so it sits in
            // OnHandleCreated.
            SendMessage(Handle, 0x112C, (IntPtr)4, (IntPtr)4);
        }
    }
    private sealed class Metric : BufferedPanel
    {
        private readonly Label val = new() { Dock = DockStyle.Top, Height = 35, Font = new Font("Segoe UI", 16f, FontStyle.Bold) };
        private readonly MetricGauge bar = new() { Dock = DockStyle.Top, Height = 8 };
        public Metric(string name)
        {
            Dock = DockStyle.Fill; Margin = new Padding(0, 0, 10, 0); Padding = new Padding(16, 12, 16, 12); BackColor = Stripe;
            var title = new Label { Text = name, Dock = DockStyle.Top, Height = 26, ForeColor = UiTheme.Muted };
            bar.AccessibleName = name; Controls.Add(bar); Controls.Add(val); Controls.Add(title);
            // Starts blank, showing the dash, until the first reading arrives.
            Set(null);
        }
        public void Set(double? n)
        {
            // NaN and infinities are treated as no reading, so they show the dash and a null gauge
            // instead of text like "NaN %".
            if (n is not null and (double.NaN or double.PositiveInfinity or double.NegativeInfinity)) n = null;
            // A value of 42.35 shows as "42.4 %". Null shows "—".
            var text = n is null ? "—" : $"{n:0.0} %";
            // Assigns only when the value changed, so repeated identical readings leave the label
            // untouched.
            if (val.Text != text) val.Text = text;
            var color = UiTheme.MetricColor(n); if (val.ForeColor != color) val.ForeColor = color;
            bar.SetReading(n);
        }
    }

    private void SearchChanged(object a, EventArgs b)
    {
        // Restarting the timer on each keystroke means filtering runs only after typing pauses for
        // the timer's interval.
        filterTimer.Stop();
        filterTimer.Start();
    }
    private void FilterElapsed(object a, EventArgs b)
    {
        filterTimer.Stop();
        // A new filter can shrink the result set, so paging restarts at the first page.
        page = 0;
        detailShown = false;
        PaintList();
    }
    private void TreeSelected(object a, EventArgs b)
    {
        // Selection events raised while the tree is being rebuilt are ignored, so the list is not
        // repainted from a half-built tree.
        if (rebuilding) return;
        page = 0;
        PaintList();
    }
    private void ResetPage(object a, EventArgs b)
    {
        page = 0;
        PaintList();
    }
    private void ListSelectionChanged(object a, EventArgs b)
    {
        // Any selection other than exactly one item clears selected.
        if (!rebuilding) selected = list.SelectedItems.Count == 1 ? (Profile)list.SelectedItems[0].Tag : null;
    }
    private void GestureElapsed(object a, EventArgs b)
    {
        gestureTimer.Stop();
        var target = pendingGesture;
        pendingGesture = null;
        // Acts only if the same profile, by Id, is still the sole selection and the form is not
        // shutting down. A click that was followed by a selection change or a close does nothing.
        if (target is not null && !closing && !closed && selected is not null && selected.Id == target.Id) GestureSingle(selected);
    }
    private void ListMouseClick(object a, MouseEventArgs e)
    {
        // Only a plain left single click with exactly one selected item queues the delayed action.
        // Ctrl- and Shift-clicks only change the selection.
        if (e.Button == MouseButtons.Left && e.Clicks == 1 && ModifierKeys == Keys.None)
            if (list.GetItemAt(e.X, e.Y)?.Tag is Profile p && list.SelectedItems.Count == 1) QueueGesture(p);
    }
    private void ListMouseDoubleClick(object a, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && ModifierKeys == Keys.None && list.GetItemAt(e.X, e.Y)?.Tag is Profile p) GestureDouble(p);
    }
    private void ListMouseDown(object a, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        // A right click drops any pending single-click action, so it cannot fire after the context
        // menu opens.
        gestureTimer.Stop(); pendingGesture = null;
        var item = list.GetItemAt(e.X, e.Y);
        // Right-clicking an unselected item makes it the only selection. Right-clicking an item
        // that is already selected keeps the whole multi-selection.
        if (item is not null && !item.Selected) { list.SelectedItems.Clear(); item.Selected = true; }
    }
    private void FormKeyDown(object a, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.F) { search.Focus(); e.SuppressKeyPress = true; return; }
        if (e.Control && e.KeyCode == Keys.A && list.Focused) { foreach (ListViewItem i in list.Items) i.Selected = true; e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.F5) { RunAction("Odśwież"); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.F1) { RunAction("Pomoc F1"); e.SuppressKeyPress = true; return; }
        // F2, Delete and Enter act only when the tree or list has focus, so they keep their normal
        // meaning in text boxes.
        if (e.KeyCode == Keys.F2 && (tree.Focused || list.Focused)) { RunAction("Zmień nazwę"); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Delete && (tree.Focused || list.Focused)) { RunAction("Usuń profile"); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Return && (tree.Focused || list.Focused)) { RunAction("Połącz"); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Escape && search.Focused) ClearFilter();
    }

    private void CatalogTick(object a, EventArgs b)
    {
        // dirty is read with Volatile, which points to it being set from another thread. The
        // reload waits while either view is scrolling and is retried on a later tick.
        if (Volatile.Read(ref dirty) == 1 && !list.Scrolling && !tree.Scrolling) _ = Reload();
    }
    private void BackupTick(object a, EventArgs b) => CheckBackup();
    private void StatusPaintTick(object a, EventArgs b)
    {
        statusPaintTimer.Stop();
        if (listStatusPending) UpdateListStatus();
    }

    private async void FormShownAsync(object a, EventArgs b)
    {
        await Reload();
        // The window may have started closing during the initial Reload. In that case no timers or
        // services are started.
        if (closing || closed) return;
        RefreshTcp();
        if (watch is null) SetupWatch();
        catalogTimer.Start(); backupTimer.Start(); tcpTimer.Tick += (_, _) => RefreshTcp(); tcpTimer.Start(); CheckBackup();
        bravebexTimer.Tick += (_, _) => SyncBravebex(false);
        bravebexTimer.Start();
        printers.Start();
        monitorTimer.Tick += (_, _) => RefreshMonitoring();
        monitorTimer.Start();
        RefreshMonitoring();
        // The vault starts last, after the catalog and all timers are running.
        await StartupVault(false);
    }

    private async void FormClosingAsync(object a, FormClosingEventArgs e)
    {
        if (closed) return;
        // The first close request is always cancelled so shutdown can run asynchronously. The
        // final Close call below comes back here with closed set and passes through.
        e.Cancel = true;
        // A close request made while shutdown is already running is swallowed.
        if (closing) return;
        // During an SSH deployment the window cannot be closed at all.
        if (bridge.Deployment)
        {
            MessageBox.Show(this, "Trwa wdrażanie SSH. Przed zamknięciem sprawdź terminal i możliwość wycofania zmian.", "InfraPilot");
            return;
        }
        if (catalogEditBusy &&
            MessageBox.Show(this, "Trwa operacja administracyjna. Anulować i zamknąć? Przy wdrożeniu SSH sprawdź niezależną konsolę i rollback; nie restartuj serwera.", "InfraPilot", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        if (bridge.Busy && MessageBox.Show(this, "Trwa operacja administracyjna. Zamknąć InfraPilot? Aktywna sesja serwera może pozostać otwarta; nie przerywaj wdrażania SSH.", "InfraPilot", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Timers stop and life is cancelled before the bridge stops, so no tick or handler starts
        // new work during shutdown.
        closing = true; tcpTimer.Stop(); statusPaintTimer.Stop(); gestureTimer.Stop(); pendingGesture = null; life.Cancel(); catalogTimer.Stop(); filterTimer.Stop(); backupTimer.Stop(); watch?.Dispose();
        bravebexTimer.Stop(); monitorTimer.Stop(); beszel.Dispose(); printers.Dispose();
        status.Text = "Zamykanie sesji…";
        await bridge.Stop();
        using var stopVault = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        // The vault lock has at most 4 seconds. On any failure or timeout the vault is forgotten
        // instead.
        try { await vault.Lock(stopVault.Token); } catch { vault.Forget(); }
        closed = true;
        Close();
    }

    private void FormClosedDispose(object a, FormClosedEventArgs b)
    {
        tcpTimer.Dispose(); statusPaintTimer.Dispose(); gestureTimer.Dispose(); catalogTimer.Dispose(); filterTimer.Dispose(); backupTimer.Dispose(); bridge.Dispose(); tips.Dispose(); icons.Dispose(); buttonIcons.Dispose(); life.Dispose();
        bravebexTimer.Dispose(); monitorTimer.Dispose(); printers.Dispose();
    }

    private TreeNode AddNode(TreeNodeCollection parent, string label, Scope s, string icon)
    {
        // Name joins the three scope parts with "|" into a key for looking up nodes. The selected
        // icon matches the normal one, so the icon does not change when a node is selected.
        var node = new TreeNode(label) { Tag = s, Name = s.Group + "|" + s.Category + "|" + s.Id, ImageKey = IconKey(icon), SelectedImageKey = IconKey(icon) };
        parent.Add(node);
        return node;
    }

    private class BufferedPanel : Panel
    {
        public BufferedPanel() { DoubleBuffered = true; }
    }
    private sealed class BufferedFlowPanel : FlowLayoutPanel
    {
        public BufferedFlowPanel() { DoubleBuffered = true; }
    }
    private sealed class BufferedTablePanel : TableLayoutPanel
    {
        public BufferedTablePanel() { DoubleBuffered = true; }
    }
}
