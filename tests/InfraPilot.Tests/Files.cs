namespace InfraPilot.Tests;

// Pliki (FileExplorer) on a root key profile of the SSH stand-in host, driven through its buttons, menu and dialogs.
public class Files : Isolated
{
    readonly MainForm form;
    FileExplorer x = null!;

    public Files()
    {
        Host("key", Stand.KeyProfile("Pliki", "files"));
        form = Stand.Main();
        Stand.Select(form, "Pliki");
        Open();
    }

    public override void Dispose() { Stand.Close(form); base.Dispose(); }

    void Open()
    {
        Stand.Act(form, "Pliki");
        Ui.Until(() => Application.OpenForms.OfType<FileExplorer>().FirstOrDefault() is { } f && (x = f).Visible && Ui.Field<HashSet<string>>(f, "loaded").Count > 0 && Idle());
    }

    void Reopen() { var old = x; Ui.Run(x.Close); Ui.Until(() => old.IsDisposed); Open(); }
    bool Idle() => Ui.Field<CancellationTokenSource?>(x, "active") is null;
    // Runs a user action and waits for it; an error box fails the test instead of waiting for an answer.
    void Do(Action a)
    {
        var errors = new List<string>();
        Ui.On("Pliki / SFTP", Ui.Press("OK", errors));
        Ui.Run(a); Ui.Until(Idle);
        Assert.Empty(errors);
    }
    void Click(string text) => Do(() => Ui.All<Button>(x).First(b => b.Text == text).PerformClick());
    void Menu(string text) => Do(() => Ui.Field<ListView>(x, "entries").ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick());
    void Go(string path) => Do(() => { Ui.Field<TextBox>(x, "path").Text = path; Ui.All<Button>(x).First(b => b.Text == "Przejdź").PerformClick(); });
    string Current => Ui.Run(() => Ui.Field<string>(x, "current"));
    string[] Names => Ui.Run(() => Ui.Field<ListView>(x, "entries").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
    void Select(params string[] names) => Ui.Run(() => { foreach (ListViewItem i in Ui.Field<ListView>(x, "entries").Items) i.Selected = names.Contains(i.Text); });
    static string Remote(string path) => Stand.Sshd + "/root/" + path;

    [Fact]
    public void BrowsesRemembersAndArrangesTheView()
    {
        Stand.Sh($"d={Remote("widok")}; rm -rf $d; mkdir -p $d/alfa $d/beta; echo a > $d/alfa/plik.txt; echo b > $d/notatka.txt");
        Assert.Equal("/root", Current);
        Go("/root/widok");
        Assert.Equal(["alfa", "beta", "notatka.txt"], Names);
        Ui.Run(() => Ui.Field<TextBox>(x, "filter").Text = "NOT");
        Assert.Equal(["notatka.txt"], Names);
        Select("notatka.txt");
        Click("Kopiuj ścieżkę");
        Assert.Equal("/root/widok/notatka.txt", Ui.Run(Clipboard.GetText));
        Click("Kopiuj SCP");
        Assert.Equal("scp.exe -F none -P 2222 -o BatchMode=yes -o StrictHostKeyChecking=yes -o IdentitiesOnly=yes -o PasswordAuthentication=no -o KbdInteractiveAuthentication=no -o ForwardAgent=no -i '"
            + Stand.Keys + "/files.pub' 'root@127.0.0.1:/root/widok/notatka.txt' (Join-Path $env:USERPROFILE 'Downloads')", Ui.Run(Clipboard.GetText));
        Click("★ Dodaj");
        Go("/");
        Ui.On("Ulubione katalogi", f => { var list = Ui.All<ListBox>(f).Single(); list.SelectedIndex = 0; f.DialogResult = DialogResult.OK; });
        Click("Ulubione");
        Assert.Equal("/root/widok", Current);
        Assert.Equal("", Ui.Run(() => Ui.Field<TextBox>(x, "filter").Text));
        Do(() => Ui.Field<TreeView>(x, "folders").SelectedNode = Ui.Call(x, "FindOrAdd", "/root/widok/alfa") as TreeNode);
        Assert.Equal(["plik.txt"], Names);
        Click("Motyw");
        Reopen();
        Assert.Equal("/root/widok/alfa", Current);
        Assert.Equal(Color.FromArgb(32, 38, 46), Ui.Run(() => Ui.Field<ListView>(x, "entries").BackColor));
    }

    [Fact]
    public void DownloadsUploadsAndCancels()
    {
        Stand.Sh($"d={Remote("wymiana")}; rm -rf $d; mkdir -p $d/paczka/w; echo z > $d/paczka/w/z.txt; echo jeden > $d/a.txt; echo dwa > $d/b.txt; mkfifo $d/rura");
        var local = Path.Combine(Root, "lokalne");
        Directory.CreateDirectory(Path.Combine(local, "katalog", "sub"));
        foreach (var name in new[] { "up1.txt", "up2.txt", "drop.txt", "katalog/sub/x.txt" }) File.WriteAllText(Path.Combine(local, name), name);
        Go("/root/wymiana");
        Select("a.txt");
        Stand.Pick(Path.Combine(local, "a.txt"));
        Ui.On("Pobieranie zakończone", Ui.Press("OK"));
        Click("Pobierz");
        Assert.Equal("jeden\n", File.ReadAllText(Path.Combine(local, "a.txt")));
        Select("a.txt", "b.txt");
        Directory.CreateDirectory(Path.Combine(local, "wiele"));
        Stand.Pick(Path.Combine(local, "wiele"));
        Ui.On("Pobieranie zbiorcze", Ui.Press("Yes"));
        Ui.On("Pobieranie zakończone", Ui.Press("OK"));
        Click("Pobierz");
        Assert.Equal(["a.txt", "b.txt"], Directory.GetFiles(Path.Combine(local, "wiele")).Select(Path.GetFileName).OrderBy(n => n));
        Stand.Answer("/root/wymiana/b.txt");
        Stand.Pick(Path.Combine(local, "sciezka.txt"));
        Ui.On("Pobieranie zakończone", Ui.Press("OK"));
        Click("Pobierz według ścieżki");
        Assert.Equal("dwa\n", File.ReadAllText(Path.Combine(local, "sciezka.txt")));

        Select("paczka");
        Stand.Pick(Path.Combine(local, "paczka.zip"));
        Ui.On("Pobierz katalog jako ZIP", Ui.Press("Yes"));
        var done = new List<string>();
        Ui.On("Pobieranie zakończone", Ui.Press("OK", done));
        Click("Katalog ZIP");
        Assert.Contains("SHA-256: zgodna.\r\nUsunięto archiwum tymczasowe na serwerze.", Assert.Single(done));
        Assert.Contains("paczka/w/z.txt", Stand.Sh("unzip -l " + Path.Combine(local, "paczka.zip")));

        Stand.Pick(Path.Combine(local, "up1.txt"), Path.Combine(local, "up2.txt"));
        Ui.On("Wyślij pliki", Ui.Press("Yes"));
        Click("Wyślij");
        Stand.Pick(Path.Combine(local, "katalog"));
        Ui.On("Wyślij katalogi i pliki", Ui.Press("Yes"));
        Click("Wyślij katalog");
        Ui.On("Wyślij pliki", Ui.Press("Yes"));
        Do(() => Ui.Call(Ui.Field<ListView>(x, "entries"), "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Path.Combine(local, "drop.txt") }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
        Assert.Equal("katalog/sub/x.txt", File.ReadAllText(Remote("wymiana/katalog/sub/x.txt")));
        Assert.Equal(["a.txt", "b.txt", "drop.txt", "katalog", "paczka", "rura", "up1.txt", "up2.txt"], Directory.GetFileSystemEntries(Remote("wymiana")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(["katalog", "paczka", "a.txt", "b.txt", "drop.txt", "rura", "up1.txt", "up2.txt"], Names);

        // The FIFO never delivers: Anuluj ends the waiting transfer and leaves no partial file.
        Stand.Answer("/root/wymiana/rura");
        Stand.Pick(Path.Combine(local, "rura"));
        Ui.Run(() => Ui.All<Button>(x).First(b => b.Text == "Pobierz według ścieżki").PerformClick());
        Ui.Until(() => Ui.Field<ProgressBar>(x, "progress").Visible && Ui.Field<Label>(x, "state").Text.StartsWith("Pobieranie: rura"));
        Do(() => Ui.Field<Button>(x, "cancel").PerformClick());
        Assert.Equal("Anulowano.", Ui.Run(() => Ui.Field<Label>(x, "state").Text));
        Assert.Equal(["a.txt", "drop.txt", "katalog", "paczka.zip", "sciezka.txt", "up1.txt", "up2.txt", "wiele"], Directory.GetFileSystemEntries(local).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void ChangesFilesOnTheServer()
    {
        Stand.Sh($"d={Remote("zmiany")}; rm -rf $d; mkdir -p $d/pelny/wew $d/cel; echo x > $d/pelny/wew/f; echo 'linia 1' > $d/tekst.txt; printf '#!/bin/sh\\necho ok > skrypt.out\\n' > $d/skrypt.sh");
        Go("/root/zmiany");
        Stand.Answer("nowy");
        Click("Nowy katalog");
        Select("nowy");
        Stand.Answer("przeniesiony");
        Menu("Zmień nazwę");
        Select("tekst.txt");
        Stand.Answer("600");
        Ui.On("CHMOD", Ui.Press("Yes"));
        Click("CHMOD");
        Assert.Equal("600\n", Stand.Sh("stat -c %a " + Remote("zmiany/tekst.txt")));
        Select("tekst.txt");
        Click("Kopiuj");
        Go("/root/zmiany/cel");
        Ui.On("Operacja plikowa", Ui.Press("Yes"));
        Click("Wklej");
        Go("/root/zmiany");
        Select("przeniesiony");
        Click("Wytnij");
        Go("/root/zmiany/cel");
        Ui.On("Operacja plikowa", Ui.Press("Yes"));
        Click("Wklej");
        Go("/root/zmiany");
        Assert.Equal(["cel", "pelny", "skrypt.sh", "tekst.txt"], Names);
        Assert.Equal(["przeniesiony", "tekst.txt"], Directory.GetFileSystemEntries(Remote("zmiany/cel")).Select(Path.GetFileName).OrderBy(n => n));

        Select("tekst.txt");
        string? shown = null;
        Ui.On("Podgląd • /root/zmiany/tekst.txt", f => { shown = Ui.All<TextBox>(f).Single().Text; f.Close(); });
        Menu("Podgląd tekstu");
        Assert.Equal("linia 1\r\n", shown);
        Ui.On("Edytor • /root/zmiany/tekst.txt", f => { Ui.All<TextBox>(f).Single().Text = "linia 2\r\n"; Ui.All<Button>(f).Single(b => b.Text == "Zapisz z kopią").PerformClick(); });
        Ui.On("Zapisz plik", Ui.Press("Yes"));
        var saved = new List<string>();
        Ui.On("Zapisano plik", Ui.Press("OK", saved));
        Click("Edytuj");
        Assert.Equal("linia 2\n", File.ReadAllText(Remote("zmiany/tekst.txt")));
        var backup = Assert.Single(saved).Replace("Kopia: /root/", "");
        Assert.Equal("linia 1\n", File.ReadAllText(Remote(backup)));

        var mark = Stand.Mark();
        Select("skrypt.sh");
        Ui.On("Wykonaj skrypt", Ui.Press("Yes"));
        Menu("Wykonaj skrypt (.sh) • chmod +x");
        Assert.StartsWith("wt.exe -w new new-tab --title Pliki System32/OpenSSH/ssh.exe -p 2222 -o IdentitiesOnly=yes -i " + Stand.Keys + "/files.pub -t root@127.0.0.1 f='/root/zmiany/skrypt.sh'", Stand.Launched(mark, "wt.exe"));
        Ui.Until(() => File.Exists(Remote("zmiany/skrypt.out")));

        Select("tekst.txt", "pelny");
        Ui.On("Potwierdź usunięcie", Ui.Press("Yes"));
        Click("Usuń");
        Assert.False(Directory.Exists(Remote("zmiany/pelny")) || File.Exists(Remote("zmiany/tekst.txt")));
        Assert.Equal(["cel", "skrypt.out", "skrypt.sh"], Names.Where(n => !n.Contains(".infrapilot-backup.")));
    }
}
