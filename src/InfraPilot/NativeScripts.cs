/*
 * Keeps a size-limited library of saved scripts in one file and runs scripts on a Linux host over
 * SSH. Read and Save pass the JSON through WindowsSecrets.Transform, zero their plain buffers, and
 * run Validate on every load and store. Library is the editor dialog: it lists the built-in
 * FactoryScripts items, which are read-only, ahead of the user's own scripts, and saves the whole
 * list on each change. Runner takes script text from a file, the clipboard or Library. It then
 * either opens a terminal or sends a base64-wrapped command through NativeClients.Remote, one
 * operation at a time.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace InfraPilot;
internal static class NativeScripts
{
 static string PathName=>Path.Combine(Program.BasePath,"script-library.dpapi");
 /// <summary>
 /// Checks the whole list and returns it unchanged, so Save can check inline. Any failed rule
 /// throws InvalidDataException.
 /// </summary>
 public static SavedScript[] Validate(SavedScript[] items)
 {
  // Duplicate ids are counted against the list length, so two entries with the same id fail here
  // just as 101 entries would.
  if(items.Length>100 || items.Select(x=>x.Id).Distinct().Count()!=items.Length)throw new InvalidDataException("Limit biblioteki: 100 unikalnych skryptów.");
  int total=0;foreach(SavedScript s in items){
   if(!Regex.IsMatch(s.Id,"^[a-f0-9]{32}$") || string.IsNullOrWhiteSpace(s.Name) || s.Name.Length>120 || s.Name.Any(char.IsControl) || s.Description.Length>500 || s.Description.Any(char.IsControl))throw new InvalidDataException("Nieprawidłowa nazwa lub opis.");
   // The limits count UTF-8 bytes, not characters. Three scripts of exactly 1048576 bytes total
   // 3145728 and pass, but one more byte anywhere fails. The running total is updated inside the
   // condition, so it grows only after the per-script checks pass.
   int n=System.Text.Encoding.UTF8.GetByteCount(s.Code);if(n>1048576 || s.Code.Contains('\0') || string.IsNullOrWhiteSpace(s.Code) || (total+=n)>3145728)throw new InvalidDataException("Limit 1 MiB na skrypt, 3 MiB łącznie.");
  }
  return items;
 }
 public static SavedScript[] Read()
 {
  // A missing file is an empty library, not an error.
  if(!File.Exists(PathName))return [];
  // The 25 MiB cap on the stored file is checked before reading it into memory.
  if(new FileInfo(PathName).Length>26_214_400)throw new InvalidDataException("Biblioteka za duża.");
  byte[] b=WindowsSecrets.Transform(File.ReadAllBytes(PathName),false);
  // The finally block zeroes the decoded bytes even when parsing, the format check or validation
  // throws.
  try{var d=JsonSerializer.Deserialize<LibraryDoc>(b)??throw new InvalidDataException();if(d.Format!="InfraPilot-Scripts" || d.Version!=1)throw new InvalidDataException("Format biblioteki.");return Validate(d.Items);}
  finally{CryptographicOperations.ZeroMemory(b);}
 }
 /// <summary>
 /// Validation runs before serializing, so an invalid list never reaches the disk.
 /// </summary>
 public static void Save(SavedScript[] items)
 {Directory.CreateDirectory(Program.BasePath);byte[] p=JsonSerializer.SerializeToUtf8Bytes(new LibraryDoc("InfraPilot-Scripts",1,Validate(items)));
  // The serialized plain JSON is zeroed even if the write throws.
  try{WindowsSecrets.Atomic(PathName,WindowsSecrets.Transform(p,true));}
  finally{CryptographicOperations.ZeroMemory(p);}
 }
 /// <summary>
 /// Every button action runs inside this wrapper, so the exceptions thrown by the handlers below
 /// are shown as message boxes instead of escaping the click event.
 /// </summary>
 static Button Btn(string text,Action a){var b=new Button{Text=text,AutoSize=true,Height=33};b.Click+=(_,_)=>{try{a();}catch(Exception e){MessageBox.Show(b.FindForm(),e.Message,"InfraPilot");}};return b;}
 static TextBox Editor()=>new(){Multiline=true,AcceptsTab=true,AcceptsReturn=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Fill,Font=new("Consolas",10),MaxLength=1048576};
 /// <summary>
 /// Returns an empty string when the dialog is cancelled, and callers treat empty as "do nothing".
 /// The 1 MiB check uses the file's byte length.
 /// </summary>
 static string ReadFile(Form owner)
 {using OpenFileDialog d=new(){InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Filter="Bash / tekst|*.sh;*.txt|Wszystkie|*.*"};
 if(d.ShowDialog(owner)!=DialogResult.OK)return "";if(new FileInfo(d.FileName).Length>1048576)throw new InvalidDataException("Limit 1 MiB.");return File.ReadAllText(d.FileName);
 }
 /// <summary>
 /// Returns the editor text only when pick is true and "Wczytaj do edytora" is pressed; otherwise
 /// it returns null. The initial text is shown in the editor with no list selection.
 /// </summary>
 public static string? Library(Form owner,bool pick=false,string initial="")
 {
  // id holds the selected script's id; an empty id means a new, unsaved script.
  var items=Read().ToList();var factory=FactoryScripts.Items(true);string id="";string? result=null;using var form=new Form{Text="InfraPilot – Biblioteka skryptów",Width=1100,Height=700,StartPosition=FormStartPosition.CenterParent,MinimumSize=new(650,440)};
  var left=new ListBox{Dock=DockStyle.Fill,DisplayMember="Name"};
  var split=new SplitContainer{Dock=DockStyle.Fill,Size=new(1060,600),SplitterDistance=360};split.Panel1.Controls.Add(left);
  var name=new TextBox{Dock=DockStyle.Fill,MaxLength=120};var desc=new TextBox{Dock=DockStyle.Fill,MaxLength=500};var code=Editor();code.Text=initial;
  var grid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new(8)};
  grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,75));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,32));grid.RowStyles.Add(new RowStyle(SizeType.Absolute,32));grid.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  grid.Controls.Add(new Label{Text="Nazwa",AutoSize=true},0,0);grid.Controls.Add(name,1,0);grid.Controls.Add(new Label{Text="Opis",AutoSize=true},0,1);grid.Controls.Add(desc,1,1);grid.Controls.Add(code,0,2);grid.SetColumnSpan(code,2);split.Panel2.Controls.Add(grid);
  // Rebuilds the list with factory scripts first, then everything by name, and reselects the entry
  // whose id equals select.
  Action<string> bind=select=>{left.BeginUpdate();try{left.Items.Clear();left.Items.AddRange(factory.Concat(items).OrderBy(x=>FactoryScripts.IsFactory(x.Id)?0:1).ThenBy(x=>x.Name).ToArray());
   if(select.Length>0){for(int i=0;i<left.Items.Count;i++)if(left.Items[i] is SavedScript x && x.Id==select){left.SelectedIndex=i;break;}}}finally{left.EndUpdate();}};
  Action<bool> edit=rw=>name.ReadOnly=desc.ReadOnly=code.ReadOnly=!rw;edit(true);
  Action reset=()=>{left.ClearSelected();id="";edit(true);name.Clear();desc.Clear();code.Clear();};
  // Factory scripts load read-only, so they can only be changed after copying them.
  left.SelectedIndexChanged+=(_,_)=>{if(left.SelectedItem is SavedScript s){id=s.Id;name.Text=s.Name;desc.Text=s.Description;code.Text=s.Code;edit(!FactoryScripts.IsFactory(s.Id));}};
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=43,AutoScroll=true,WrapContents=false};
  buttons.Controls.Add(Btn("Nowy",reset));
  // Keeps the text but clears id through reset, so the next save gets a fresh 32-hex Guid and a
  // new entry.
  buttons.Controls.Add(Btn("Kopiuj jako własny",()=>{if(string.IsNullOrWhiteSpace(code.Text))return;string n=name.Text,d=desc.Text,c=code.Text;reset();name.Text=n;desc.Text=d;code.Text=c;}));
  buttons.Controls.Add(Btn("Wczytaj plik",()=>{if(FactoryScripts.IsFactory(id))throw new InvalidOperationException("Skopiuj skrypt fabryczny jako własny.");string s=ReadFile(form);if(s.Length>0)code.Text=s;}));
  // Replaces any entry with the same id by the edited one. items and the list change only after
  // Save succeeds, so a failed validation leaves the dialog state as it was.
  buttons.Controls.Add(Btn("Zapisz",()=>{if(FactoryScripts.IsFactory(id))throw new InvalidOperationException("Skrypt fabryczny. Wybierz Kopiuj jako własny.");var s=new SavedScript(id.Length>0?id:Guid.NewGuid().ToString("N"),name.Text.Trim(),desc.Text.Trim(),code.Text);var all=items.Where(x=>x.Id!=s.Id).Append(s).ToArray();Save(all);items=all.ToList();bind(s.Id);}));
  buttons.Controls.Add(Btn("Usuń",()=>{if(id.Length==0)return;if(FactoryScripts.IsFactory(id))throw new InvalidOperationException("Nie można usunąć skryptu fabrycznego.");if(MessageBox.Show(form,"Usunąć skrypt?","InfraPilot",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;var next=items.Where(x=>x.Id!=id).ToArray();Save(next);items=next.ToList();reset();bind(""); }));
  // When no initial text is given, the first entry is selected, which puts a factory script or
  // saved script into the editor.
  if(pick)buttons.Controls.Add(Btn("Wczytaj do edytora",()=>{result=code.Text;form.Close();}));buttons.Controls.Add(Btn("Zamknij",form.Close));form.Controls.Add(split);form.Controls.Add(buttons);bind("");if(initial.Length==0 && left.Items.Count>0)left.SelectedIndex=0;form.ShowDialog(owner);code.Clear();return result;
 }
 /// <summary>
 /// Builds ids of the form ip-yyyyMMdd-HHmmss- plus eight hex characters. That is the exact shape
 /// the "logs" branch of Send accepts.
 /// </summary>
 static string Job()=>"ip-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8];
 /// <summary>
 /// The runner template is chosen by Program.Edition from embedded resources.
 /// </summary>
 static string Template()
 {using Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("InfraPilot.Assets.runner-"+Program.Edition+".sh")??throw new InvalidDataException("Brak szablonu.");using StreamReader r=new(s);return r.ReadToEnd();}
 /// <summary>
 /// Only root key-based Linux profiles are accepted.
 /// </summary>
 public static void Runner(Form owner,Profile p,CancellationToken life)
 {if(p.Mode!="Key"||p.Type!="Linux"||p.User!="root")throw new InvalidOperationException("Wybierz profil Linux SSH z kluczem.");
  using var form=new Form{Text="InfraPilot – Skrypt / GNU Screen",Width=920,Height=690,StartPosition=FormStartPosition.CenterParent};
  var edit=Editor();
  var result=new TextBox(){Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Dock=DockStyle.Bottom,Height=170,Font=new("Consolas",9)};
  var title=new Label{Dock=DockStyle.Top,Height=36,Text=$"CEL: {p.Group} / {p.Name} | {p.User}@{p.Host}:{p.Port}"};
  var top=new FlowLayoutPanel{Dock=DockStyle.Top,Height=41};var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=43};
  // The linked source is cancelled when the form closes, and also when the caller's life token is
  // cancelled.
  using var cancel=CancellationTokenSource.CreateLinkedTokenSource(life);bool busy=false;string currentJob="";
  // The busy flag lets only one remote call run at a time. Modes that open a terminal return
  // before busy is set.
  void Send(string mode)
  {if(busy)return;string cmd;byte[]? payload=null;string jobId=Job();
   if(mode=="terminal")
   {if(p.User!="root")throw new InvalidOperationException("Terminal skryptów tylko dla Admin/root.");string script=edit.Text.Replace("\r\n","\n").Replace('\r','\n').TrimStart('\uFEFF');if(string.IsNullOrWhiteSpace(script)||script.Contains('\0')||System.Text.Encoding.UTF8.GetByteCount(script)>16000)throw new InvalidDataException("Terminal: pusty skrypt lub limit 16 KB. Większe skrypty uruchom przez Screen.");if(MessageBox.Show(form,$"Uruchomić skrypt w terminalu na {p.User}@{p.Host}? Zmiany mogą wymagać kopii i okna serwisowego. Bez automatycznego rollbacku.","Potwierdzenie",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;string data=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(script+"\n"));NativeClients.OpenTerminal(p,"bash -c \"$(printf %s "+data+" | base64 -d)\"; rc=$?; echo InfraPilot-exit=$rc; printf 'Enter = zamknij terminal: '; read -r _; exit $rc");return;}
   if(mode=="foreground"||mode=="screen")
   {string script=edit.Text.Replace("\r\n","\n").Replace('\r','\n').TrimStart('\uFEFF');if(string.IsNullOrWhiteSpace(script)||script.Contains('\0')||System.Text.Encoding.UTF8.GetByteCount(script)>1048576)throw new InvalidDataException("Pusty lub za duży skrypt.");if(MessageBox.Show(form,$"Wykonać skrypt na {p.User}@{p.Host}? Bez automatycznego rollbacku.","Potwierdzenie",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;payload=System.Text.Encoding.UTF8.GetBytes(script+"\n");string tpl=Template().Replace("__MODE__",mode).Replace("__JOB__",jobId).Replace("__HASH__",Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant());cmd="bash -c \"$(printf %s "+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(tpl))+" | base64 -d)\"";currentJob=jobId;}
   else if(mode=="new"){NativeClients.OpenTerminal(p,"command -v screen >/dev/null 2>&1 || { echo 'Brak GNU Screen'; exit 127; }; screen -S "+jobId);return;}
   else if(mode=="attach"){string? s=Ask(form,"Nazwa lub PID.nazwa z listy",currentJob);if(s==null)return;if(!Regex.IsMatch(s,"^[A-Za-z0-9][A-Za-z0-9_.-]{0,100}$"))throw new InvalidDataException("Nazwa sesji.");NativeClients.OpenTerminal(p,"command -v screen >/dev/null 2>&1 || { echo 'Brak GNU Screen'; exit 127; }; screen -r "+s);return;}
   else if(mode=="list")cmd="command -v screen >/dev/null 2>&1 || { echo 'Brak GNU Screen'; exit 127; }; screen -ls";
   else if(mode=="jobs")cmd="ls -1 \"$HOME/.local/state/infrapilot/jobs\" 2>/dev/null || true";
   else {string? id=Ask(form,"Identyfikator zadania",currentJob);if(id==null)return;if(!Regex.IsMatch(id,"^ip-[0-9]{8}-[0-9]{6}-[a-f0-9]{8}$"))throw new InvalidDataException("Identyfikator zadania.");cmd="d=\"$HOME/.local/state/infrapilot/jobs/"+id+"\"; [ -d \"$d\" ] || exit 1; if [ -f \"$d/exit-code\" ]; then cat \"$d/exit-code\"; fi; if [ -f \"$d/output.log\" ]; then tail -n 100 -- \"$d/output.log\"; fi";}
   // Run is started without awaiting, so the dialog stays responsive while it works.
   busy=true;result.Text="Trwa operacja…";_=Run(cmd,payload);
  }
  async Task Run(string cmd,byte[]? payload)
  {try{var r=await NativeClients.Remote(p,cmd,payload,cancel.Token);if(!form.IsDisposed)result.Text=$"Exit: {r.Item1}\r\n"+r.Item2;}catch(OperationCanceledException){if(!form.IsDisposed)result.Text="Przerwano lokalne oczekiwanie. Zadanie Screen może nadal działać.";}catch(Exception e){if(!form.IsDisposed)result.Text=e.Message;}finally{if(payload!=null)CryptographicOperations.ZeroMemory(payload);busy=false;}
  }
  top.Controls.Add(Btn("Wczytaj plik",()=>{string s=ReadFile(form);if(s.Length>0)edit.Text=s;}));
  top.Controls.Add(Btn("Wklej",()=>edit.Text=Clipboard.GetText()));
  top.Controls.Add(Btn("Biblioteka",()=>{string? s=Library(form,true,edit.Text);if(s!=null)edit.Text=s;}));
  top.Controls.Add(Btn("Terminal (TTY)",()=>Send("terminal")));
  foreach(var x in new[]{("Uruchom","foreground"),("W Screen","screen"),("Nowy Screen","new"),("Lista Screen","list"),("Dołącz","attach"),("Zadania","jobs"),("Log","logs")})bottom.Controls.Add(Btn(x.Item1,()=>Send(x.Item2)));
  bottom.Controls.Add(Btn("Zamknij",form.Close));form.Controls.Add(edit);form.Controls.Add(result);form.Controls.Add(bottom);form.Controls.Add(top);form.Controls.Add(title);
  // Closing during a call needs confirmation. Cancelling only stops the local wait, not the remote
  // work.
  form.FormClosing+=(_,e)=>{if(busy&&MessageBox.Show(form,"Operacja trwa. Przerwać lokalne oczekiwanie? Skrypt może nadal działać na serwerze.","InfraPilot",MessageBoxButtons.YesNo)!=DialogResult.Yes){e.Cancel=true;return;}cancel.Cancel();};
  form.ShowDialog(owner);
  // The editor text is cleared after the dialog closes.
  edit.Clear();
 }
 /// <summary>
 /// Returns the entered text on OK and null on cancel. secret masks the input.
 /// </summary>
 public static string? Ask(Form parent,string label,string initial="",bool secret=false)
 {using Form f=new(){Text="InfraPilot",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(500,132),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};
  var t=new TextBox{Left=12,Top=38,Width=476,Text=initial,UseSystemPasswordChar=secret};
  f.Controls.Add(new Label{Text=label,Left=12,Top=12,Width=476});f.Controls.Add(t);var ok=new Button{Text="OK",Left=278,Top=82,Width=100,DialogResult=DialogResult.OK};var no=new Button{Text="Anuluj",Left=388,Top=82,Width=100,DialogResult=DialogResult.Cancel};f.Controls.Add(ok);f.Controls.Add(no);f.AcceptButton=ok;f.CancelButton=no;return f.ShowDialog(parent)==DialogResult.OK?t.Text:null;
 }
 /// <summary>
 /// The envelope stored in the library file. Read accepts only Format "InfraPilot-Scripts" with
 /// Version 1.
 /// </summary>
 private sealed record LibraryDoc(string Format,int Version,SavedScript[] Items);
}
