/*
 * Builds and checks the main window's action surface. Icons come from embedded PNG resources and
 * go into a full-size image list and a tinted 16-pixel list. Buttons are made by MakeButton, and
 * actions are registered by label together with an icon key. For the selected profile, the detail
 * pane shows at most five primary actions chosen by DetailPrimary and puts the rest in a grouped
 * overflow menu, which is rebuilt only when a caption signature changes. The Verify methods are
 * self-tests: they overwrite profiles, scope and list state, rebuild the tree or list, and report
 * whether keys, selection and item reuse come out as expected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace InfraPilot;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns true only when every listed action and toolbar key exists, the large image list
    /// holds exactly 35 images, the rust, vnc and rdp keys resolve to different indices, a
    /// Lokalizacja column exists, and the script and library icons are present. If two of those
    /// icon keys are both missing, both IndexOfKey calls give -1 and the inequality fails.
    /// </summary>
    internal bool VerifyLayout() =>
        actions.ContainsKey("Linux Service Center")
        && toolbarButtons.ContainsKey("Dodaj profil")
        && toolbarButtons.ContainsKey("Połącz")
        && toolbarButtons.ContainsKey("Pliki")
        && toolbarButtons.ContainsKey("WinSCP / SFTP")
        && toolbarButtons.ContainsKey("Bitwarden Desktop")
        && toolbarButtons.ContainsKey("Sync WWW")
        && icons.Images.Count == 35
        && toolbarButtons.ContainsKey("Drukarki / LAN")
        && icons.Images.IndexOfKey("rust") != icons.Images.IndexOfKey("rdp")
        && icons.Images.IndexOfKey("vnc") != icons.Images.IndexOfKey("rdp")
        && list.Columns.Cast<ColumnHeader>().Any(c => c.Text == "Lokalizacja")
        && toolbarButtons.ContainsKey("Status Beszel")
        && toolbarButtons.ContainsKey("Biblioteka skryptów")
        && actions.ContainsKey("Skrypt / Screen")
        && toolbarButtons.ContainsKey("+ WinBox")
        && actions.ContainsKey("+ WinBox")
        && actions.ContainsKey("SSH root (klucz)")
        && icons.Images.ContainsKey("script")
        && icons.Images.ContainsKey("library");

    /// <summary>
    /// Runs DetailPrimary over a fixed key set for the sample and for three record copies, then
    /// checks ordering and the per-type choices.
    /// </summary>
    internal bool VerifyDetailActions(Profile sample)
    {
        var keys = new[]
        {
            "Połącz", "Panel WWW", "Pliki", "WinSCP / SFTP",
            "Linux Service Center", "Test TCP", "Otwórz monitoring",
            "Blokuj hasła SSH", "Konsola COM", "Porty switcha / SNMP"
        };
        // The sample is used as given, so this test only passes when its Mode is Key or Password
        // and its Type is neither Switch nor MikroTik; linux[0] is safe because Połącz is always
        // first in the priority list and present in keys.
        var linux = DetailPrimary(sample, keys);
        // The with expression copies the record and changes only Type, so Mode still comes from
        // the sample; Switch takes the console and SNMP branch.
        var switchPrimary = DetailPrimary(sample with { Type = "Switch" }, keys);
        // HTTPS and RustDesk modes leave Panel WWW out of the primary set, so neither result may
        // contain it.
        var web = DetailPrimary(sample with { Mode = "HTTPS", Type = "WWW" }, keys);
        var rust = DetailPrimary(sample with { Mode = "RustDesk", Type = "RustDesk" }, keys);
        // Traced for a Linux key profile, the priority list is Połącz, Panel WWW, Pliki, WinSCP /
        // SFTP, Linux Service Center, Otwórz monitoring, Test TCP, and Take(5) keeps the first
        // five. Blokuj hasła SSH is never in the priority list, so it must fall to overflow.
        return linux.Length <= 5 && linux[0] == "Połącz"
            && linux.Contains("WinSCP / SFTP") && linux.Contains("Pliki")
            && !linux.Contains("Blokuj hasła SSH")
            && switchPrimary.Contains("Konsola COM")
            && switchPrimary.Contains("Porty switcha / SNMP")
            && !web.Contains("Panel WWW")
            && !rust.Contains("Panel WWW")
            && ActionCaption("Potwierdź zmianę") == "Potwierdź zmianę SSH";
    }

    /// <summary>
    /// Replaces the form's profiles, scope and detailShown. It checks that BuildTree restores the
    /// selection by Id, that the selection follows a profile moved to another group, and that it
    /// falls back to the empty scope when the profile is gone.
    /// </summary>
    internal bool VerifyTreeSelection(Profile sample)
    {
        profiles = [sample];
        scope = new(sample.Group, sample.Category, sample.Id);
        detailShown = true;
        BuildTree();
        if (tree.SelectedNode?.Tag is not Scope restored || restored.Id != sample.Id)
            return false;

        // Same Id in a new group: both the selected node and scope must now carry the new group.
        var moved = sample with { Group = "SelfTestMoved" };
        profiles = [moved];
        BuildTree();
        if (tree.SelectedNode?.Tag is not Scope restoredMove || restoredMove.Id != sample.Id
            || restoredMove.Group != moved.Group || scope.Group != moved.Group)
            return false;

        // With no profiles, the selected node must hold the empty Scope, scope must equal it, and
        // detailShown must have been cleared.
        profiles = [];
        BuildTree();
        return tree.SelectedNode?.Tag is Scope missing && missing == new Scope("", "", "") && scope == missing
            && !detailShown;
    }

    /// <summary>
    /// Fills the list with 610 copies of the sample. It checks that PaintList shows all of them at
    /// perPage index 2, keeps the same ListViewItem objects when nothing changed, and builds a new
    /// item for a changed profile; at index 0 exactly 50 items are expected.
    /// </summary>
    internal bool VerifyListReuse(Profile sample)
    {
        profiles = Enumerable.Range(0, 610)
            .Select(i => sample with { Id = $"perf-{i}", Name = $"Host {i}" })
            .ToArray();
        // These lines clear scope, search, favorites and any pending filter timer, so no filter
        // hides items before counting.
        scope = new Scope("", "", "");
        detailShown = false;
        page = 0;
        search.Clear();
        favorites.Checked = false;
        filterTimer.Stop();
        // Reading Handle forces the native list window to be created before painting.
        _ = list.Handle;
        perPage.SelectedIndex = 2;
        PaintList();
        if (list.Items.Count != 610)
            return false;

        // The first and last items are kept so they can be compared by reference after a second
        // paint with identical data.
        var firstItem = list.Items[0];
        var lastItem = list.Items[609];
        PaintList();
        if (!ReferenceEquals(firstItem, list.Items[0])
            || !ReferenceEquals(lastItem, list.Items[609]))
            return false;

        // Only perf-0 gets a changed Description; index 0 must then hold a new item whose Tag is
        // the updated profile.
        profiles = profiles.Select(p => p.Id == "perf-0" ? p with { Description = "updated" } : p)
            .ToArray();
        PaintList();
        if (ReferenceEquals(firstItem, list.Items[0])
            || list.Items[0].Tag is not Profile updated
            || updated.Description != "updated")
            return false;
        // No explicit PaintList follows, so the count of 50 is checked after the selection change
        // alone.
        perPage.SelectedIndex = 0;
        return list.Items.Count == 50;
    }

    /// <summary>
    /// During an SSH deployment it only shows a message and stops nothing. Otherwise, when the
    /// bridge is running or busy and the user answers Yes, it stops the bridge, forgets the vault
    /// session and resets the unlock button caption.
    /// </summary>
    private async Task CancelBridge()
    {
        if (bridge.Deployment)
        {
            MessageBox.Show(this, "Trwa wdrażanie SSH. Zakończ je w jego terminalu; nie przerywaj zmiany polityki.", "InfraPilot");
            return;
        }
        // Nothing is running or busy, so it returns without a prompt.
        if (!bridge.Running && !bridge.Busy) return;
        if (MessageBox.Show(
                this,
                "Zatrzymać operacje pomocnicze i zamknąć sesję sejfu? Otwarte terminale i działania na serwerach mogą nadal trwać. Nie przerywaj wdrażania SSH.",
                "InfraPilot",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // The bridge is awaited to a stop before the vault is forgotten. The status text is set
        // only after both steps.
        await bridge.Stop();
        vault.Forget();
        // TryGetValue makes the caption reset a no-op when the toolbar has no unlock button.
        if (toolbarButtons.TryGetValue("Odblokuj sejf", out var unlockButton))
            unlockButton.Text = "Odblokuj CLI";
        status.Text = "Operacje pomocnicze zatrzymane. Możesz ponownie korzystać z programu.";
    }

    /// <summary>
    /// Shows a modal fixed-size dialog with the brand image, version, edition, author, support link
    /// and rights text. The image copy is disposed in finally after the dialog closes.
    /// </summary>
    private void About()
    {
        using var dialog = new Form
        {
            Text = "O programie InfraPilot",
            ClientSize = new Size(520, 305),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            Font = Font,
            Icon = Icon
        };
        var mark = new PictureBox
        {
            Location = new Point(24, 22),
            Size = new Size(112, 92),
            SizeMode = PictureBoxSizeMode.Zoom
        };
        try
        {
            // A missing resource gives null, and the picture box is then added without an image.
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("InfraPilot.Brand.png");
            if (stream is not null)
            {
                using var source = Image.FromStream(stream);
                // Image.FromStream needs its stream for the image's lifetime, so a Bitmap copy is
                // kept and the stream and source are disposed at once.
                mark.Image = new Bitmap(source);
            }
            dialog.Controls.Add(mark);
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var display = version is null ? "—"
                : version.Build == 0 ? version.ToString(2) : version.ToString(3);
            // The heading font is disposed when About returns, which is after ShowDialog has
            // closed the dialog.
            using var heading = new Font("Segoe UI", 12, FontStyle.Bold);
            dialog.Controls.Add(new Label
            {
                Text = $"InfraPilot {display}\r\nEdycja: {Program.Edition}",
                Location = new Point(155, 20),
                Size = new Size(345, 94),
                Font = heading
            });
            dialog.Controls.Add(new Label
            {
                Text = "Autor i producent: JALLENO Jan Nowak",
                Location = new Point(24, 134),
                Size = new Size(470, 25)
            });
            var support = new LinkLabel
            {
                Text = "Pomoc techniczna: pomoc@wsparcie.example",
                Location = new Point(24, 166),
                Size = new Size(470, 24)
            };
            support.LinkClicked += (_, _) =>
            {
                try
                {
                    // UseShellExecute hands the mailto URI to the default mail handler, and the
                    // returned Process, which may be null, is disposed at once.
                    using var opened = Process.Start(new ProcessStartInfo("mailto:pomoc@wsparcie.example")
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception)
                {
                    // Any failure to start a mail handler falls back to a message box showing the
                    // address.
                    MessageBox.Show(dialog, "Napisz na pomoc@wsparcie.example.", "Pomoc autora");
                }
            };
            dialog.Controls.Add(support);
            dialog.Controls.Add(new Label
            {
                Text = "© 2026 JALLENO Jan Nowak. Wszelkie prawa zastrzeżone.\r\nKomponenty zewnętrzne zachowują własne licencje.",
                Location = new Point(24, 202),
                Size = new Size(470, 48)
            });
            var closeDialog = new Button
            {
                Text = "Zamknij",
                DialogResult = DialogResult.OK,
                Location = new Point(385, 263),
                Size = new Size(110, 30)
            };
            dialog.Controls.Add(closeDialog);
            // The same button serves as accept and cancel, so Enter and Esc both close the dialog.
            dialog.AcceptButton = closeDialog;
            dialog.CancelButton = closeDialog;
            dialog.ShowDialog(this);
        }
        finally
        {
            // The dialog's using disposes its controls, but the Bitmap assigned to the picture box
            // is disposed here explicitly.
            mark.Image?.Dispose();
        }
    }

    /// <summary>
    /// Each embedded resource whose name contains .Assets. and ends in .png is keyed by the segment
    /// before the extension, so a resource named InfraPilot.Assets.rdp.png gets the key rdp. A
    /// later resource with the same key would try to add that key again.
    /// </summary>
    private void LoadIcons()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(x => x.Contains(".Assets.", StringComparison.Ordinal)
                                 && x.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = assembly.GetManifestResourceStream(name);
            using var image = Image.FromStream(stream!);
            var key = name.Split('.')[^2];
            // The large list gets a Bitmap copy because image is disposed at the end of each loop
            // pass.
            icons.Images.Add(key, new Bitmap(image));
            // The button variant is redrawn at 16×16 through a colour matrix that mixes each
            // output colour from all three input channels; the alpha row is identity, so
            // transparency is kept.
            var small = new Bitmap(16, 16);
            using var graphics = Graphics.FromImage(small);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            using var soft = new System.Drawing.Imaging.ImageAttributes();
            soft.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[]
            {
                new[] { .65F, .15F, .15F, 0F, 0F },
                new[] { .25F, .75F, .25F, 0F, 0F },
                new[] { .10F, .10F, .60F, 0F, 0F },
                new[] { 0F, 0F, 0F, 1F, 0F },
                new[] { 0F, 0F, 0F, 0F, 1F }
            }));
            graphics.DrawImage(image, new Rectangle(0, 0, 16, 16), 0, 0, image.Width, image.Height,
                GraphicsUnit.Pixel, soft);
            // Both lists get the same key, so IconKey, which checks icons, also gives a valid key
            // for buttonIcons.
            buttonIcons.Images.Add(key, small);
        }
    }

    /// <summary>
    /// Falls back to the other key when the icons list has no entry for k.
    /// </summary>
    private string IconKey(string? k) => icons.Images.ContainsKey(k!) ? k! : "other";
    /// <summary>
    /// Width is fixed when width is positive; otherwise it is measured from the text plus icon room
    /// and padding, with a minimum of 58. The caption also selects the theme role.
    /// </summary>
    private Button MakeButton(string caption, string icon, Action click, int width = 0)
    {
        var b = new Button
        {
            Text = caption,
            Font = Font,
            AutoSize = false,
            Height = 30,
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleCenter,
            Padding = new Padding(6, 0, 6, 0),
            Margin = new Padding(3, 2, 3, 2),
            UseMnemonic = false
        };
        if (icon.Length > 0)
        {
            b.ImageList = buttonIcons;
            b.ImageKey = IconKey(icon);
        }
        // Status Beszel is measured with the text Beszel: brak danych instead of its caption.
        var text = caption == "Status Beszel" ? "Beszel: brak danych" : caption;
        // For example, 80 px of text with a 16 px icon gives 80+16+10+16 = 122, the same text
        // without an icon gives 96, and a very short caption still gets 58.
        b.Width = width > 0 ? width
            : Math.Max(58, TextRenderer.MeasureText(text, Font).Width
                           + (icon.Length > 0 ? buttonIcons.ImageSize.Width + 10 : 0) + 16);
        UiTheme.Style(b, caption switch
        {
            "Dodaj profil" => "primary",
            "Połącz" => "connect",
            "Usuń profile" or "Blokuj hasła SSH" => "danger",
            _ => ""
        });
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Maps an action key to its display caption, and unknown keys display as themselves. Captions
    /// can differ from keys, so lookups must always use keys.
    /// </summary>
    private static string ActionCaption(string key) => key switch
    {
        "Panel WWW" => "WWW",
        "WinSCP / SFTP" => "WinSCP",
        "Odblokuj sejf" => "Odblokuj CLI",
        "Zablokuj sejf" => "Zablokuj CLI",
        "Konsola COM" => "Konsola COM",
        "Linux Service Center" => "Serwis Linux",
        "Biblioteka skryptów" => "Skrypty",
        "Skrypt / Screen" => "Uruchom skrypt",
        "Otwórz monitoring" => "Monitoring",
        "Powiąż Beszel" => "Powiąż z Beszel",
        "Status Beszel" => "Status Beszel",
        "Sync WWW" => "Synchronizuj WWW",
        "WinSCP opcje" => "Ustawienia WinSCP",
        "Cel backupu" => "Miejsce kopii",
        "Backup" => "Kopia zapasowa",
        "Backup e-mail" => "Kopia przez e-mail",
        "Przywróć" => "Przywróć kopię",
        "Blokuj hasła SSH" => "Wyłącz logowanie hasłem SSH",
        "Zezwól na hasła" => "Włącz logowanie hasłem SSH",
        "Polityka SSH" => "Ustawienia SSH",
        "Potwierdź zmianę" => "Potwierdź zmianę SSH",
        "Wycofaj SSH" => "Wycofaj wdrożenie SSH",
        "Porty switcha / SNMP" => "Porty / SNMP",
        "Backup konfiguracji switcha" => "Kopia konfiguracji",
        "Historia konfiguracji switcha" => "Historia konfiguracji",
        "Drukarki / LAN" => "Drukarki / LAN",
        _ => key
    };

    /// <summary>
    /// Key and Password modes show SSH root when SshPlatform.CanRoot allows it for the profile. The
    /// other known modes have fixed captions, and an unknown mode shows Połącz.
    /// </summary>
    private static string ConnectionCaption(Profile p) => p.Mode switch
    {
        "Key" or "Password" => SshPlatform.CanRoot(p, true) ? "SSH root" : "SSH",
        "HTTP" or "HTTPS" => "WWW",
        "RDP" => "RDP",
        "VNC" => "VNC",
        "RustDesk" => "RustDesk",
        "WinBox" => "WinBox",
        _ => "Połącz"
    };

    /// <summary>
    /// Names the overflow menu section for a key; any unlisted key falls into Profil.
    /// </summary>
    private static string ActionGroup(string key) => key switch
    {
        "Połącz" or "Panel WWW" or "Pliki" or "WinSCP / SFTP" or
        "Konsola COM" or "RDP ręcznie" or "SSH root (klucz)" => "Połączenia",
        "Linux Service Center" or "Porty switcha / SNMP" or "Test TCP" or
        "Skrypt / Screen" or "Biblioteka skryptów" or "Otwórz monitoring" => "Diagnostyka i narzędzia",
        "Powiąż Beszel" or "Odśwież RustDesk" or "Usuń powiązanie" or
        "Otwórz BravebexDesk" or "Uzgodnij nazwę RustDesk" => "Integracje",
        "Login / hasło" or "Blokuj hasła SSH" or "Potwierdź zmianę" or
        "Wdróż klucz NAS" or "Zezwól na hasła" or "Polityka SSH" or
        "Backup konfiguracji switcha" or "Historia konfiguracji switcha" => "Administracja",
        _ => "Profil"
    };
    /// <summary>
    /// Theme role for detail buttons: an empty role leaves the default look, and danger and warning
    /// also tint the overflow menu items.
    /// </summary>
    private static string DetailRole(string key) => key switch
    {
        "Połącz" => "connect",
        "Panel WWW" or "WinSCP / SFTP" or "Konsola COM" => "",
        "Blokuj hasła SSH" => "danger",
        "Potwierdź zmianę" or "Zezwól na hasła" or "Wdróż klucz NAS" => "warning",
        _ => "info"
    };

    /// <summary>
    /// Builds a priority list from mode and type, keeps only keys in available, removes duplicates
    /// and takes the first five in priority order. For example, a Switch in Key mode gives Połącz,
    /// Panel WWW, Konsola COM, Porty switcha / SNMP and Otwórz monitoring, and Test TCP is cut.
    /// </summary>
    private string[] DetailPrimary(Profile p, IReadOnlyCollection<string> available)
    {
        List<string> priority = ["Połącz"];
        // HTTP, HTTPS and RustDesk modes leave Panel WWW out of the primary set; if it is
        // available it can still appear in overflow.
        if (p.Mode is not ("HTTP" or "HTTPS" or "RustDesk")) priority.Add("Panel WWW");
        // Switch and MikroTik take the console and SNMP branch whatever their mode, so file and
        // service actions are never primary for them.
        if (p.Type is "Switch" or "MikroTik")
        {
            priority.Add("Konsola COM");
            priority.Add("Porty switcha / SNMP");
        }
        else
        {
            if (p.Mode is "Key" or "Password")
            {
                priority.Add("Pliki");
                priority.Add("WinSCP / SFTP");
                priority.Add("Linux Service Center");
            }
        }
        priority.Add("Otwórz monitoring");
        priority.Add("Test TCP");
        return priority.Where(k => available.Contains(k)).Distinct().Take(5).ToArray();
    }

    /// <summary>
    /// Sizes detailActions to its wrapped content height plus 4, with a minimum of 48. It does
    /// nothing while the strip is hidden or has no width.
    /// </summary>
    private void ResizeDetailActions()
    {
        if (!detailActions.Visible || detailActions.ClientSize.Width < 1) return;
        var height = Math.Max(48, UiTheme.WrappedHeight(detailActions) + 4);
        if (detailActions.Height != height) detailActions.Height = height;
    }

    /// <summary>
    /// Sets the row height to the wrapped flow height plus the host's vertical padding and margin,
    /// with a minimum of 40, or to 0 when the host is hidden so the row collapses. It does nothing
    /// while the flow has no width.
    /// </summary>
    private static void FitRow(TableLayoutPanel layout, int row, Panel host, FlowLayoutPanel flow)
    {
        if (flow.ClientSize.Width < 1) return;
        var height = host.Visible ? Math.Max(40, UiTheme.WrappedHeight(flow) + host.Padding.Vertical + host.Margin.Vertical) : 0;
        if (layout.RowStyles[row].Height != height) layout.RowStyles[row].Height = height;
    }

    /// <summary>
    /// Sets each tagged item's Visible to whether it can run for the selected profile, and the
    /// assigned value feeds any. The menu opening is cancelled when no tagged item is visible;
    /// untagged items keep their state.
    /// </summary>
    private void PrepareContext(ContextMenuStrip menu, System.ComponentModel.CancelEventArgs e)
    {
        var any = false;
        foreach (ToolStripItem item in menu.Items)
            if (item.Tag is string key) any |= item.Visible = CanExecute(key, selected);
        e.Cancel = !any;
    }

    /// <summary>
    /// Rebuilds the detail strip for p: primary keys become buttons and the remaining keys go into
    /// a grouped menu behind Więcej ▾. A signature made of the connection caption and both key
    /// lists is stored in Tag, so a repeat call with the same layout returns without touching any
    /// controls.
    /// </summary>
    private void RenderDetailActions(Profile p, List<string> keys)
    {
        var primary = DetailPrimary(p, keys);
        // Except also drops duplicate keys from the overflow list.
        var overflow = keys.Except(primary).ToArray();
        var signature = $"{ConnectionCaption(p)}|{string.Join("|", primary)}|{string.Join("|", overflow)}";
        if (Equals(detailActions.Tag, signature)) return;
        detailActions.SuspendLayout();
        try
        {
            // ToArray takes a snapshot first, because disposing a control removes it from its
            // parent's Controls during the loop.
            foreach (Control control in detailActions.Controls.Cast<Control>().ToArray())
                control.Dispose();
            detailActions.Controls.Clear();
            foreach (var key in primary)
            {
                // The connect key uses the mode-specific caption, for example RDP or SSH root.
                var label = key == "Połącz" ? ConnectionCaption(p) : ActionCaption(key);
                // Every key passed in must have been registered, so that actionIcons has an icon
                // for it.
                var button = MakeButton(label, actionIcons[key], () => RunAction(key));
                // Primary buttons are at least 112 wide, and DetailRole then restyles over the
                // role MakeButton picked from the caption.
                button.Width = Math.Max(112, button.Width);
                UiTheme.Style(button, DetailRole(key));
                tips.SetToolTip(button, label);
                detailActions.Controls.Add(button);
            }
            if (overflow.Length > 0)
            {
                var menu = new ContextMenuStrip { Renderer = new ToolStripProfessionalRenderer(new UiTheme.MenuColors()) };
                menu.ShowImageMargin = true;
                // Shared by the item handlers and the Więcej handler, targetId records which
                // profile the menu was opened for.
                var targetId = "";
                // Sections follow the order in which groups first occur in overflow. Each section
                // starts with a disabled header and is separated from the previous one.
                foreach (var group in overflow.GroupBy(ActionGroup))
                {
                    if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add(new ToolStripMenuItem(group.Key) { Enabled = false, ForeColor = UiTheme.Muted });
                    foreach (var key in group)
                    {
                        var item = new ToolStripMenuItem(ActionCaption(key), icons.Images[IconKey(actionIcons[key])], (_, _) =>
                        {
                            // Runs only if the selection is still the profile the menu opened for
                            // and the action still applies, so changing the selection while the
                            // menu is open does nothing.
                            if (selected?.Id == targetId && CanExecute(key, selected)) RunAction(key);
                        })
                        {
                            Tag = key
                        };
                        if (DetailRole(key) == "danger") item.ForeColor = UiTheme.Red;
                        else if (DetailRole(key) == "warning") item.ForeColor = UiTheme.Amber;
                        menu.Items.Add(item);
                    }
                }
                // The action passed here is empty; the real handler is attached next because it
                // needs a reference to more.
                var more = MakeButton("Więcej ▾", "settings", () => { });
                more.Click += (_, _) =>
                {
                    targetId = selected?.Id ?? "";
                    // Without a selected profile the menu is not shown.
                    if (targetId.Length == 0) return;
                    foreach (ToolStripItem item in menu.Items)
                        if (item.Tag is string key) item.Enabled = CanExecute(key, selected);
                    menu.Show(more, new Point(0, more.Height));
                };
                // The menu lives as long as the button and is disposed with it on the next
                // rebuild.
                more.Disposed += (_, _) => menu.Dispose();
                tips.SetToolTip(more, "Pozostałe działania dla urządzenia");
                detailActions.Controls.Add(more);
            }
            // The signature is stored only after all controls have been built.
            detailActions.Tag = signature;
        }
        finally
        {
            // The finally block resumes layout and refits the height even when building throws.
            detailActions.ResumeLayout(true);
            ResizeDetailActions();
        }
    }
    /// <summary>
    /// Registering an existing label again overwrites both its action and its icon.
    /// </summary>
    private void Register(string label, string icon, Action action)
    {
        actions[label] = action;
        actionIcons[label] = icon;
    }

    /// <summary>
    /// Registers an action that passes command to Execute. With needs set, a selected profile that
    /// passes CanExecute is required; with multi set, all SelectedProfiles are used instead.
    /// </summary>
    private void LegacyAction(string label, string icon, string command, bool needs = false, bool multi = false)
    {
        Register(label, icon, () =>
        {
            if (needs && selected is null && !multi) { MessageBox.Show(this, "Wybierz urządzenie."); return; }
            if (needs && !multi && !CanExecute(label, selected))
            {
                MessageBox.Show(this, "Ta funkcja nie jest dostępna dla wybranego profilu.");
                return;
            }
            // With multi set, the targets are SelectedProfiles. Otherwise they are the selected
            // profile when needs is set or the command is Diagnostyka or rust-refresh, and in
            // every other case they are empty. For example, needs false with command Backup runs
            // with no targets.
            var targets = multi ? SelectedProfiles()
                : selected is not null && (needs || command == "Diagnostyka" || command == "rust-refresh") ? new[] { selected }
                : Array.Empty<Profile>();
            // With multi and needs both set, an empty selection stops here.
            if (needs && targets.Length == 0) { MessageBox.Show(this, "Wybierz profil."); return; }
            Execute(command, targets, "", false);
        });
    }
}
