using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace InfraPilot;

sealed class Bridge : IDisposable
{
    Process? proc; string? dir; public string CurrentAction { get; private set; } = ""; public string BorrowedSession { private get; set; } = "";
    CancellationTokenSource? active; bool stopping;
    public bool Busy => active != null || stopping;
    public bool Unlocked { get; private set; }
    public bool Deployment => dir != null && File.Exists(Path.Combine(dir, "deployment.active"));
    public bool Running { get { try { var p = proc; return p != null && !p.HasExited; } catch { return false; } } }
    public string EnginePath => Path.Combine(AppContext.BaseDirectory, "Compatibility", Program.Edition + ".ps1");
    public string RustInfo { get; private set; } = "";
    async Task Ensure(CancellationToken ct)
    {
        if (!Running)
        {
            if (Deployment)
                throw new InvalidOperationException("Poprzednie wdrożenie mogło pozostać aktywne. Sprawdź jego terminal i zakończ aplikację dopiero po weryfikacji serwera.");
            var borrowed = BorrowedSession; DisposeProcess(); BorrowedSession = borrowed;
            if (!File.Exists(EnginePath)) throw new FileNotFoundException("Brak wymaganych plików programu. Ponów instalację.");
            dir = Path.Combine(Program.BasePath, "NativeBridge", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
            var bootstrap = @"$t=[IO.File]::ReadAllText($env:TKLM_SELF); $p=[regex]::Split($t,'(?m)^# TKLM_POWERSHELL\r?$'); & ([scriptblock]::Create($p[1]))";
            var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\WindowsPowerShell\v1.0\powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-NoLogo", "-NoProfile", "-STA", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(bootstrap)) }) psi.ArgumentList.Add(a);
            foreach (var name in new[] { "TKLM_ACTION", "BW_SESSION", "TKLM_VAULT_SESSION", "TKLM_BW_PASSWORD", "IP_CREDENTIAL_DONE" }) psi.Environment.Remove(name);
            if (BorrowedSession.Length > 0) psi.Environment["TKLM_VAULT_SESSION"] = BorrowedSession;
            psi.Environment["TKLM_SELF"] = EnginePath; psi.Environment["IP_NATIVE_BRIDGE"] = "1"; psi.Environment["IP_BRIDGE_DIR"] = dir;
            psi.Environment["IP_PARENT_PID"] = Environment.ProcessId.ToString();
            proc = Process.Start(psi) ?? throw new InvalidOperationException("Nie można uruchomić operacji pomocniczych.");
            proc.OutputDataReceived += static (_, _) => { }; proc.ErrorDataReceived += static (_, _) => { }; proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        }
        var waited = Stopwatch.StartNew();
        while (!File.Exists(Path.Combine(dir!, "ready"))) { ct.ThrowIfCancellationRequested(); if (!Running) throw new InvalidOperationException("Operacje pomocnicze zostały zakończone. Sprawdź, czy poprzednia wersja jest zamknięta."); if (waited.Elapsed > TimeSpan.FromSeconds(35)) throw new TimeoutException("Nie udało się przygotować operacji. Wybierz Narzędzia → Zatrzymaj operacje pomocnicze."); await Task.Delay(150, ct); }
    }
    public async Task Run(string action, IEnumerable<string> records, string value, string group, CancellationToken ct)
    {
        if (Busy) throw new InvalidOperationException("Aktywna operacja: " + CurrentAction);
        using var request = CancellationTokenSource.CreateLinkedTokenSource(ct); active = request; CurrentAction = action;
        try
        {
            await Ensure(request.Token); request.Token.ThrowIfCancellationRequested();
            var id = Guid.NewGuid().ToString("N"); var file = Path.Combine(dir!, id);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(new { action, records = records.ToArray(), value, group }), new UTF8Encoding(false));
            File.Move(file + ".tmp", file + ".request");
            while (!File.Exists(file + ".reply")) { request.Token.ThrowIfCancellationRequested(); if (!Running) throw new InvalidOperationException("Operacja pomocnicza została zakończona."); await Task.Delay(180, request.Token); }
            request.Token.ThrowIfCancellationRequested();
            using var doc = JsonDocument.Parse(File.ReadAllText(file + ".reply")); var r = doc.RootElement;
            RustInfo = r.TryGetProperty("rustInfo", out var ri) ? ri.GetString() ?? "" : "";
            Unlocked = r.GetProperty("unlocked").GetBoolean(); File.Delete(file + ".reply");
            if (!r.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(r.GetProperty("message").GetString());
        }
        finally { if (ReferenceEquals(active, request)) { active = null; CurrentAction = ""; } }
    }
    public async Task Stop()
    {
        if (stopping) return; stopping = true;
        try
        {
            active?.Cancel();
            if (proc != null && Running)
            {
                if (dir != null) File.WriteAllText(Path.Combine(dir, "stop"), "1");
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                try { await proc.WaitForExitAsync(wait.Token); }
                catch (OperationCanceledException) { if (!proc.HasExited) proc.Kill(); }
            }
        }
        catch { }
        finally { DisposeProcess(); stopping = false; }
    }
    void DisposeProcess()
    {
        try { proc?.Dispose(); } catch { } proc = null; Unlocked = false; BorrowedSession = "";
        if (dir != null) { try { Directory.Delete(dir, true); } catch { } dir = null; }
    }
    public void Dispose() { try { active?.Cancel(); if (Running) proc!.Kill(); } catch { } DisposeProcess(); }
}
