namespace InfraPilot.Tests;

// The main window as the user opens it: shown, catalogue loaded; actions run through its registered table.
sealed class Window : IDisposable
{
    internal readonly MainForm Form;

    internal Window()
    {
        Form = Ui.Run(() => { var f = new MainForm(); f.Show(); return f; });
        Ui.Until(() => Get<System.Windows.Forms.Timer>("catalogTimer").Enabled && !Get<bool>("loading"));
    }

    internal T Get<T>(string field) => Ui.Field<T>(Form, field);
    internal ListView List => Get<ListView>("list");
    internal TreeView Tree => Get<TreeView>("tree");
    internal string Status => Ui.Run(() => Get<ToolStripStatusLabel>("status").Text);
    internal Profile[] Profiles => Ui.Run(() => Get<Profile[]>("profiles"));

    // Runs a registered action and waits until the catalogue edit it starts has ended.
    internal void Action(string name)
    {
        Ui.Run(() => Ui.Call(Form, "RunAction", name));
        Ui.Until(() => !Get<bool>("catalogEditBusy") && !Get<bool>("loading"));
    }

    internal void Select(string name) => Ui.Run(() =>
    {
        List.SelectedItems.Clear();
        List.Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true;
    });

    internal void Reload() => Ui.Wait(() => (Task)Ui.Call(Form, "Reload")!);

    // Closes what a failed test may have left open; never hides the test's own failure.
    public void Dispose()
    {
        Ui.Clear();
        Ui.On("InfraPilot", Ui.Press("Yes"));
        Ui.Run(() => Form.BeginInvoke(new Action(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) f.Close(); Form.Close(); })));
        try { Ui.Until(() => Form.IsDisposed || !Form.Visible, 10); } catch (TimeoutException) { }
    }
}
