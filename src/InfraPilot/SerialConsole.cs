/*
 * Shows a modal dialog for picking a COM port and baud rate, then opens a PowerShell window that
 * runs an embedded serial-console script with those values. Select builds the form, lists ports
 * from the registry's SERIALCOMM map and preselects a preset. It uses the profile's stored preset
 * if one is set, otherwise it guesses from words in the profile's name and description. It returns
 * Settings only when the user confirms. Launch checks port and rate with the same validators
 * before building its command.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.Win32;
namespace InfraPilot;

internal static class SerialConsole
{
  static readonly string[] Presets = ["Ręcznie", "DCN S4600 (9600)", "DCN S5750 (115200 – sprawdź model)", "DCN S5750E-SI vEI (9600)", "TP-Link JetStream (38400)"];
  /// <summary>
  /// Accepts COM1 through COM9999 with no leading zero, in any letter case; "com3" passes, while
  /// "COM0" and "COM01" fail.
  /// </summary>
  internal static bool ValidPort(string port) => System.Text.RegularExpressions.Regex.IsMatch(port, "^COM[1-9][0-9]{0,3}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
  internal static bool ValidRate(int baud) => baud is 9600 or 19200 or 38400 or 57600 or 115200 or 230400;
  /// <summary>
  /// Maps a Presets index to its rate; index 0 and any unknown index give 0, which callers read as
  /// "no rate to impose".
  /// </summary>
  static int Rate(int i) => i switch { 1 or 3 => 9600, 2 => 115200, 4 => 38400, _ => 0 };
  static string[] Ports()
  {
    using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
    if (k == null) return [];
    // Null or blank values become "" and are dropped by ValidPort, which also guarantees digits
    // after "COM" for int.Parse. Sorting numerically puts COM10 after COM2.
    return k.GetValueNames().Select(n => k.GetValue(n)?.ToString()?.ToUpperInvariant() ?? "").Where(ValidPort).Distinct().OrderBy(x => int.Parse(x[3..])).ToArray();
  }
  internal static Settings? Select(Form owner, Profile? p)
  {
    using var f = new Form { Text = "InfraPilot – konsola USB / RS232", ClientSize = new(570, 275), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new("Segoe UI", 9) };
    var port = new ComboBox { Left = 150, Top = 43, Width = 300, DropDownStyle = ComboBoxStyle.DropDown };
    var preset = new ComboBox { Left = 150, Top = 83, Width = 400, DropDownStyle = ComboBoxStyle.DropDownList }; preset.Items.AddRange(Presets);
    // S5750E-SI must be tested before S5750, because that shorter text also matches the longer
    // model name. With no profile, h is " " and auto is 0. A stored preset found in Presets
    // overrides the guess.
    string h = p?.Name + " " + p?.Description; int auto = h.Contains("S5750E-SI", StringComparison.OrdinalIgnoreCase) ? 3 : h.Contains("S5750", StringComparison.OrdinalIgnoreCase) ? 2 : h.Contains("S4600", StringComparison.OrdinalIgnoreCase) ? 1 : h.Contains("TP-Link", StringComparison.OrdinalIgnoreCase) || h.Contains("JetStream", StringComparison.OrdinalIgnoreCase) ? 4 : 0; int pi = Array.IndexOf(Presets, p?.SerialPreset ?? ""); preset.SelectedIndex = pi >= 0 ? pi : auto;
    // Baud comes from the profile's valid stored rate, otherwise from the preset's rate, otherwise
    // 9600.
    var baud = new ComboBox { Left = 150, Top = 123, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList }; baud.Items.AddRange(["9600", "19200", "38400", "57600", "115200", "230400"]); baud.SelectedItem = (p != null && ValidRate(p.SerialBaud) ? p.SerialBaud : Rate(preset.SelectedIndex) is > 0 ? Rate(preset.SelectedIndex) : 9600).ToString();
    var message = new Label { Left = 12, Top = 165, Width = 540, Height = 54, Text = "8 bitów / brak parzystości / 1 bit stopu / bez kontroli przepływu. Presety są podpowiedziami; sprawdź instrukcję modelu. Ctrl+] zamyka terminal." };
    void refresh()
    {
      // Port choice is the only detected port, otherwise the current text if it is still listed,
      // otherwise the profile's port, otherwise empty.
      string current = port.Text; string[] ports = Ports(); port.Items.Clear(); port.Items.AddRange(ports); port.Text = ports.Length == 1 ? ports[0] : ports.Contains(current) ? current : p != null && ports.Contains(p.SerialPort) ? p.SerialPort : ""; message.Text = ports.Length == 0 ? "Nie wykryto COM. Podłącz adapter USB–RS232, sprawdź sterownik i kliknij Odśwież lub wpisz port ręcznie." : "Wykryte porty: " + string.Join(", ", ports) + " | 8N1, bez flow control. Prędkość zależy od modelu.";
    }
    // Choosing the manual preset (rate 0) leaves the current baud selection alone.
    preset.SelectedIndexChanged += (_, _) => { int r = Rate(preset.SelectedIndex); if (r > 0) baud.SelectedItem = r.ToString(); };
    var refreshButton = new Button { Left = 460, Top = 42, Width = 90, Text = "Odśwież" };
    refreshButton.Click += (_, _) => { try { refresh(); } catch (Exception ex) { MessageBox.Show(f, ex.Message); } }; Settings? result = null;
    var ok = new Button { Left = 322, Top = 230, Width = 116, Text = "Połącz" }; var cancel = new Button { Left = 448, Top = 230, Width = 102, Text = "Anuluj", DialogResult = DialogResult.Cancel };
    // Returning before DialogResult is set keeps the dialog open on bad input. The typed port is
    // trimmed and upper-cased before it is checked.
    ok.Click += (_, _) => { string value = port.Text.Trim().ToUpperInvariant(); if (!ValidPort(value) || !int.TryParse(baud.Text, out int curBaud) || !ValidRate(curBaud)) { MessageBox.Show(f, "Wybierz prawidłowy COM i prędkość."); return; } result = new(value, curBaud, preset.Text); f.DialogResult = DialogResult.OK; };
    // The first refresh runs after the controls are added. Unlike the button handler, it does not
    // catch exceptions.
    f.Controls.AddRange([new Label { Left = 12, Top = 10, Width = 540, Text = p?.Name ?? "Połączenie niezależne od profilu" }, new Label { Left = 12, Top = 46, Text = "Port COM" }, new Label { Left = 12, Top = 86, Text = "Preset" }, new Label { Left = 12, Top = 126, Text = "Baud rate" }, port, preset, baud, message, refreshButton, ok, cancel]); f.AcceptButton = ok; f.CancelButton = cancel; refresh();
    return f.ShowDialog(owner) == DialogResult.OK ? result : null;
  }
  internal static void Launch(Settings s)
  {
    if (!ValidPort(s.Port) || !ValidRate(s.Baud)) throw new InvalidDataException("Nieprawidłowe parametry konsoli.");
    // The port goes inside single quotes, so ValidPort's pattern keeps quotes out of the script.
    // On failure, the catch shows the error and waits for Enter before exiting with 1.
    string core = NativeOnboarding.Resource("serial-console.ps1"); string bootstrap = "try { & {\n" + core + "\n} -ComPort '" + s.Port + "' -Baud " + s.Baud.ToString(CultureInfo.InvariantCulture) + " } catch { Write-Host $_.Exception.Message -ForegroundColor Red; [void](Read-Host 'Enter = zamknij'); exit 1 }";
    // -EncodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode produces.
    string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(bootstrap));
    string powershell = Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"]);
    using Process? process = Process.Start(new ProcessStartInfo(powershell) { UseShellExecute = true, ArgumentList = { "-NoLogo", "-NoProfile", "-EncodedCommand", encoded } });
    // Process.Start may return null; disposing the Process releases only the handle, and the
    // console window keeps running.
    if (process == null) throw new IOException("Nie udało się otworzyć konsoli COM.");
  }
  internal readonly record struct Settings(string Port, int Baud, string Preset);
}
