using System.Collections.Concurrent;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InfraPilot.Tests;

// One WinForms thread for every test: the product's forms, its modal dialogs and their answers all run there.
static class Ui
{
    static readonly Control Marshal;
    static readonly List<(string Title, Func<Form, bool> Act)> Answers = [];
    internal static readonly ConcurrentQueue<string> Seen = new();

    static Ui()
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            marshal = new Control();
            marshal.CreateControl();
            var timer = new System.Windows.Forms.Timer { Interval = 60 };
            timer.Tick += (_, _) => Answer();
            timer.Start();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Marshal = marshal!;
    }

    internal static T Run<T>(Func<T> f) => (T)Marshal.Invoke(f);
    internal static void Run(Action a) => Marshal.Invoke(a);

    // Starts f on the UI thread and waits for the task it returns (its dialogs are answered meanwhile).
    internal static void Wait(Func<Task> f, int seconds = 60)
    {
        var task = Run(f);
        if (!task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("UI action did not finish; open: " + string.Join(" | ", Run(() => Application.OpenForms.Cast<Form>().Select(x => x.Text).ToArray())));
    }

    internal static void Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Run(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met; open: " + string.Join(" | ", Run(() => Application.OpenForms.Cast<Form>().Select(x => x.Text + (x.Modal ? " (modal)" : "")).ToArray())));
            Thread.Sleep(50);
        }
    }

    // Answers the next modal form whose title contains `title`; act returns false to wait for a later tick.
    internal static void On(string title, Func<Form, bool> act) { lock (Answers) Answers.Add((title, act)); }
    internal static void On(string title, Action<Form> act) => On(title, f => { act(f); return true; });
    internal static void Clear() { lock (Answers) Answers.Clear(); while (Seen.TryDequeue(out _)) { } }

    static void Answer()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).Reverse().ToArray())
        {
            (string Title, Func<Form, bool> Act) match;
            lock (Answers)
            {
                match = Answers.FirstOrDefault(a => form.Text.Contains(a.Title));
                if (match.Act is null) continue;
                Answers.Remove(match);
            }
            if (!match.Act(form)) { lock (Answers) Answers.Insert(0, match); continue; }
            return;
        }
    }

    // Mono's MessageBox is a form that paints its text; the text sits in a private field.
    internal static string Message(Form box) =>
        box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string ?? "";

    // Records a message box's text and presses one of its buttons ("OK", "Yes", "No", "Cancel", "Retry", "Abort", "Ignore").
    internal static Func<Form, bool> Press(string button, List<string>? texts = null) => box =>
    {
        var b = All<Button>(box).FirstOrDefault(x => x.Text.Replace("&", "") == button);
        if (b is null) return false;
        var text = Message(box);
        Seen.Enqueue(text); texts?.Add(text);
        b.PerformClick();
        return true;
    };

    // Answers Mono's open/save file dialog with a path.
    internal static Func<Form, bool> File(string path) => dialog =>
    {
        var name = All<ComboBox>(dialog).FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox));
        var accept = All<Button>(dialog).FirstOrDefault(b => b.Text.Replace("&", "") is "Open" or "Save");
        if (name is null || accept is null) return false;
        name.Text = path;
        accept.PerformClick();
        return true;
    };

    internal static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var inner in All<T>(c)) yield return inner;
        }
    }

    internal static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.GetValue(target);

    internal static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static)!.Invoke(target, args);
}

// A fresh program folder (LocalApplicationData) for each test; HOME is already a temporary folder set by the test command.
public abstract class Isolated : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "infrapilot-test-" + Guid.NewGuid().ToString("N"));
    protected Isolated()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Ui.Clear();
    }
    protected static string Hosts => Path.Combine(Program.BasePath, "Hosts");

    protected static string Host(string name, params string[] lines)
    {
        Directory.CreateDirectory(Hosts);
        var path = Path.Combine(Hosts, name + ".txt");
        File.WriteAllLines(path, lines);
        return path;
    }

    public virtual void Dispose()
    {
        Ui.Clear();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
