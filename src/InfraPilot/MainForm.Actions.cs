/*
 * Builds the form's table of named actions and turns those names into toolbar buttons, menu
 * entries and context items, all of which dispatch through RunAction. Most handlers act on the
 * current selection and re-check whether the profile fits, while CanExecute holds the per-profile
 * enablement rules. Work that changes the catalog goes through CanEditCatalog and the
 * catalogEditBusy flag, so an edit, a name sync or a restore cannot start while another edit,
 * bridge work or a backup snapshot is running. After a successful write, each path sets
 * backupPending, stamps lastChange in UTC, sets dirty to 1 and awaits Reload.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace InfraPilot
{
sealed partial class MainForm : Form
{
 /// <summary>
 /// Each Register call pairs a caption with an icon key and a handler. LegacyAction calls pass a
 /// caption, an icon key, a target string and two flags instead.
 /// </summary>
 void RegisterActions(){
  // The handler repeats the LinuxServiceCenter.Supported test that CanExecute uses, so a triggered
  // action still refuses an unsupported profile and explains why.
  Register("Linux Service Center", "linux", () => { var p=selected; if(p!=null && LinuxServiceCenter.Supported(p,true)) OpenLinuxService(p); else MessageBox.Show(this,"Wybierz profil Linux / NAS / hypervisor z kluczem SSH."); });
  Register("Monitoring TCP w tle", "settings", () => {
   // Turning monitoring off clears tcpResults so old reachability is no longer painted. Turning it
   // on calls RefreshTcp at once, so results appear without waiting.
   tcpEnabled=!tcpEnabled; if(tcpEnabled) RefreshTcp(); else tcpResults.Clear();
   UpdateListStatus(); PaintDetail();
   status.Text=tcpEnabled ? "Monitoring TCP włączony" : "Monitoring TCP wyłączony";
  });
  Register("Test TCP","connect",delegate{var p=selected; if(p!=null) CheckTcp(p);});
  Register("Konsola COM","connect",delegate{OpenSerial(selected);});
  Register("Panel WWW","web",delegate{var p=selected; if(p!=null)OpenWeb(p);});
  // Port view requires Type to be exactly "Switch", while history and backup below also accept
  // "MikroTik". The modal dialog is disposed when it closes.
  Register("Porty switcha / SNMP","switch",delegate{var p=selected;if(p!=null&&p.Type=="Switch")using(var d=new SwitchPortsDialog(p))d.ShowDialog(this);});
  Register("Historia konfiguracji switcha", "history", delegate {
   var p=selected;if(p!=null&&(p.Type=="Switch"||p.Type=="MikroTik"))
    try{SwitchPortsDialog.History(this,p);}catch(Exception e){MessageBox.Show(this,e.Message,"Historia konfiguracji");}});
  Register("Backup konfiguracji switcha","backup",delegate{var p=selected;if(p!=null&&(p.Type=="Switch"||p.Type=="MikroTik"))BackupSwitch(p);});
  Register("Dodaj profil","add",delegate{ AddNativeProfile(null,null); });
  // Passes an empty profile array and an empty string, so this command does not depend on the
  // selection.
  Register("Dodaj SSH (PowerShell)","add",delegate{Execute("add-key",new Profile[0],"",false);});
  // The folder is created first so opening it also works on first use. The Process object is
  // disposed right away; the opened window is unaffected.
  Register("Otwórz logi SSH","folder",delegate{try{Directory.CreateDirectory(SshDiagnostics.Folder);Process.Start(new ProcessStartInfo(SshDiagnostics.Folder){UseShellExecute=true}).Dispose();}catch(Exception e){MessageBox.Show(this,e.Message,"Logi SSH");}});
  Register("Połącz","connect",delegate{var p=selected; if(p!=null) ConnectNative(p); else MessageBox.Show(this,"Wybierz profil.");});
  Register("Edytuj opis","edit",delegate{EditNativeProfile(false);});
  Register("Zmień nazwę","edit",delegate{EditNativeProfile(true);});
  Register("Usuń profile","trash",delegate{TrashNative();});
  Register("Cofnij usunięcie","restore",delegate{UndoNative();});
  LegacyAction("Dodaj grupowo","add","Dodaj grupowo",false,false);
  LegacyAction("Import RustDesk","rust","Import RustDesk",false,false);
  Register("Import CSV","add",delegate{ImportNative(false);});
  Register("Sync WWW","key",delegate{ImportNative(true);});
  // Setting dirty to 1 before Reload sets the same flag a catalog write sets.
  Register("Odśwież","refresh",delegate{Interlocked.Exchange(ref dirty,1);Reload();});
  LegacyAction("Pomoc F1","help","Pomoc / F1",false,false);
  Register("SSH w karcie","ssh",delegate{var p=selected;if(p!=null&&p.Mode=="Key")OpenSshTab(p);else MessageBox.Show(this,"Wybierz profil SSH z kluczem.");});
  Register("Pliki","folder",delegate{var p=selected;if(p!=null&&p.Mode=="Key")OpenFiles(p);else MessageBox.Show(this,"Wybierz profil SSH z kluczem.");});
  Register("Sprawdź sejf","key",delegate{StartupVault(true);});
  Register("Bitwarden Desktop","key",delegate{try{NativeClients.OpenBitwardenDesktop();}catch(Exception e){MessageBox.Show(this,e.Message,"Bitwarden Desktop");}});
  Register("Pomoc SSH / SFTP","help",delegate{MessageBox.Show(this,"1. Odblokuj Bitwarden Desktop i włącz SSH Agent w ustawieniach.\r\n2. Zsynchronizuj sejf. CLI jest odrębną sesją.\r\n3. W PowerShell: ssh-add -L (sprawdź właściwy odcisk).\r\n4. WinSCP 6.7+: Preferences > Security > Authentication agent > OpenSSH ssh-agent. Nie Pageant.\r\n5. Zweryfikuj klucz hosta przez SSH. Nie akceptuj zmiany bez sprawdzenia.\r\n6. Użyj Pliki, jeśli nie potrzebujesz WinSCP.\r\n7. Pomoc > Otwórz logi SSH. Nie przesyłaj kluczy ani haseł.","HOW TO • SSH / SFTP");});
  // CanExecute limits this to Key mode profiles whose KeyStorage is not "Local", compared
  // case-insensitively.
  Register("Import klucza do sejfu","key",delegate{var p=selected;if(p!=null&&CanExecute("Import klucza do sejfu",p))ImportPrivate(p);else MessageBox.Show(this,"Wybierz profil SSH z kluczem Vault.");});
  Register("WinSCP / SFTP","sftp",delegate{var p=selected; if(p!=null) SftpNative(p); else MessageBox.Show(this,"Wybierz profil.");});
  Register("+ RDP","rdp",delegate{AddNativeProfile("RDP",null);});
  Register("+ VNC","vnc",delegate{AddNativeProfile("VNC",null);});
  Register("+ WinBox","winbox",delegate{AddNativeProfile("WinBox",null);});
  Register("+ RustDesk","rust",delegate{AddNativeProfile("RustDesk",null);});
  Register("+ HTTPS","web",delegate{AddNativeProfile("HTTPS",null);});
  LegacyAction("WinSCP opcje","settings","WinSCP ustawienia",false,false);
  Register("Skrypt / Screen","script",delegate{var p=selected;if(p!=null&&CanExecute("Skrypt / Screen",p))NativeScriptDialog(p);else MessageBox.Show(this,"Wybierz profil Linux SSH z kluczem.");});
  Register("Biblioteka skryptów","library",delegate{NativeScriptDialog(null);});
  // Backups is a folder under Program.BasePath, created if missing before it is opened.
  Register("Kopie lokalne","folder",delegate{try{var d=Path.Combine(Program.BasePath,"Backups");Directory.CreateDirectory(d);Process.Start(new ProcessStartInfo(d){UseShellExecute=true}).Dispose();}catch(Exception e){MessageBox.Show(this,e.Message);}});
  Register("Odblokuj sejf","key",delegate{ToggleVault(false);});
  Register("Zablokuj sejf","key",delegate{ToggleVault(true);});
  LegacyAction("SSH Agent","key","SSH Agent",false,false);
  LegacyAction("Konto CLI","settings","Konto CLI",false,false);
  LegacyAction("Zaloguj CLI","key","vault-login",false,false);
  // Backup and Backup e-mail differ only in the first flag passed to BackupNative. Restore goes
  // through RestoreWithBravebex, which checks CanEditCatalog first.
  Register("Backup","backup",delegate{BackupNative(false,false);});Register("Backup e-mail","backup",delegate{BackupNative(true,false);});LegacyAction("Szyfrowanie kopii","key","Szyfrowanie kopii",false,false);LegacyAction("Cel backupu","settings","Cel backupu",false,false);Register("Przywróć","restore",delegate{RestoreWithBravebex();});LegacyAction("Diagnostyka","settings","Diagnostyka",false,false);LegacyAction("Historia","history","Historia",false,false);LegacyAction("Instalacja","settings","Instalacja",false,false);
  Register("Login / hasło","key",delegate{var p=selected;if(p!=null)CredentialNative(p);});
  Register("Wdróż klucz NAS","key",delegate{var p=selected;if(p!=null)InstallExistingNasKey(p);});
  // Manual RDP runs only for profiles in RDP mode. The favourite toggle runs inside NativeEdit, so
  // it is blocked during other catalog work and followed by a reload.
  Register("RDP ręcznie","rdp",delegate{var p=selected;if(p!=null&&p.Mode=="RDP")try{NativeClients.Connect(p,true);}catch(Exception e){MessageBox.Show(this,e.Message);}});LegacyAction("RustDesk ustawienia","rust","remote-details",true,false);LegacyAction("Otwórz BravebexDesk","bravebex","bravebex",true,false);Register("Ulubione","star",delegate{var p=selected;if(p!=null)NativeEdit(delegate{NativeCatalog.Favorite(RecordsPath,p);});});
  // Copy uses the profile's Address. Opening the device card sets detailShown, which also makes
  // SelectedProfiles return only the selected profile.
  Register("Wycofaj SSH","key",delegate{var p=selected;if(p!=null&&CanExecute("Wycofaj SSH",p))try{NativeOnboarding.Offboard(this,p);}catch(Exception e){MessageBox.Show(this,e.Message);}});Register("Dodaj RDP do urządzenia","rdp",delegate{var p=selected;if(p!=null)AddNativeProfile("RDP",p);});Register("Dodaj VNC do urządzenia","vnc",delegate{var p=selected;if(p!=null)AddNativeProfile("VNC",p);});Register("Dodaj RustDesk do urządzenia","rust",delegate{var p=selected;if(p!=null)AddNativeProfile("RustDesk",p);});Register("Dodaj WWW do urządzenia","web",delegate{var p=selected;if(p!=null)AddNativeProfile("HTTPS",p);});Register("Kopiuj IP / ID","copy",delegate{if(selected!=null)Clipboard.SetText(selected.Address);});Register("Karta urządzenia","computer",delegate{if(selected!=null){detailShown=true;PaintDetail();}});Register("Ustawienia synchronizacji nazw","bravebex",()=>ConfigureBravebex());Register("Synchronizuj nazwy teraz","refresh",()=>SyncBravebex(true));Register("Uzgodnij nazwę RustDesk","bravebex",()=>ResolveBravebex());Register("SSH root (klucz)","root",delegate{var p=selected;if(p!=null&&SshPlatform.CanRoot(p,true))ConnectSynologyRoot(p);});
  // Unbinding asks for Yes/No first, then writes an empty binding through NativeEdit. The four SSH
  // policy entries call PolicyNative with the verbs block, allow, status and confirm.
  Register("Drukarki / LAN","printer",delegate{using(var d=new PrinterUi(printers))d.ShowDialog(this);});LegacyAction("Beszel","web","Beszel",false,false);LegacyAction("Otwórz monitoring","web","beszel-open",true,false);Register("Status Beszel","settings",delegate{ConfigureMonitor();});Register("Powiąż Beszel","linux",delegate{BindMonitor();});Register("Usuń powiązanie","settings",delegate{var p=selected;if(p!=null&&MessageBox.Show(this,"Usunąć powiązanie z Beszelem?","Beszel",MessageBoxButtons.YesNo)==DialogResult.Yes)NativeEdit(delegate{NativeCatalog.Bind(RecordsPath,p,"");});});LegacyAction("Odśwież RustDesk","rust","rust-refresh",false,false);Register("Blokuj hasła SSH","key",delegate{var p=selected;if(p!=null)PolicyNative(p,"block");});Register("Zezwól na hasła","key",delegate{var p=selected;if(p!=null)PolicyNative(p,"allow");});Register("Polityka SSH","key",delegate{var p=selected;if(p!=null)PolicyNative(p,"status");});Register("Potwierdź zmianę","key",delegate{var p=selected;if(p!=null)PolicyNative(p,"confirm");});Register("O programie","help",About);Register("Pomoc autora","help",delegate{MessageBox.Show(this,"Example Support\nPomoc: pomoc@support.example\nNie wysyłaj haseł, tokenów ani kluczy prywatnych.","Pomoc autora");});Register("Zatrzymaj operacje pomocnicze","settings",delegate{CancelBridge();});Register("Uruchom starszą wersję awaryjną","other",delegate{OpenLegacy();});
 }
 /// <summary>
 /// Builds one toolbar row: a filling panel with a wrapping flow panel of buttons and a 105-pixel
 /// label on the left. Each button is also stored in toolbarButtons by action name.
 /// </summary>
 Control Row(string label,params string[] names){
  var h=new BufferedPanel{Dock=DockStyle.Fill,BackColor=UiTheme.Surface,Margin=new Padding(12,2,12,2),Padding=new Padding(4,0,4,0)};
  var f=new BufferedFlowPanel{Dock=DockStyle.Fill,BackColor=UiTheme.Surface,Margin=Padding.Empty,Padding=Padding.Empty,WrapContents=true}; f.AutoScroll=false;
  var l=new Label{Text=label,Dock=DockStyle.Left,Width=105,TextAlign=ContentAlignment.TopLeft,Padding=new Padding(8,9,0,0),ForeColor=UiTheme.Muted,Font=new Font("Segoe UI",9,FontStyle.Bold)};
  // The foreach variable is a new variable on each pass, so each lambda calls RunAction with its
  // own key and not the last one.
  foreach(string key in names){ var b=MakeButton(ActionCaption(key),actionIcons[key],()=>RunAction(key),0); tips.SetToolTip(b,ActionCaption(key)); toolbarButtons[key]=b; f.Controls.Add(b); }
  // The flow panel is added before the label, so docking lays out the label on the left first and
  // the Fill panel takes the remaining width. Tag holds the flow panel so callers can reach the
  // buttons.
  h.Controls.Add(f);h.Controls.Add(l);h.Tag=f;
  return h;
 }
 /// <summary>
 /// Adds one top-level menu with one entry per key. Each entry's icon comes from the shared image
 /// list through IconKey.
 /// </summary>
 void AddMenu(MenuStrip parent,string caption,params string[] keys){
  var m=new ToolStripMenuItem(caption);
  foreach(string key in keys){
   var item=new ToolStripMenuItem(ActionCaption(key),icons.Images[IconKey(actionIcons[key])],(object _,EventArgs __)=>RunAction(key));
   m.DropDownItems.Add(item);
  }
  parent.Items.Add(m);
 }
 void ContextItem(ContextMenuStrip m,string key){
  // Tag stores the action name so the item can later be matched back to its action.
  var item=new ToolStripMenuItem(ActionCaption(key),icons.Images[IconKey(actionIcons[key])],(object _,EventArgs __)=>RunAction(key)){Tag=key};
  m.Items.Add(item);
 }
 /// <summary>
 /// Order of the checks matters. Three actions are always available, profile deletion depends only
 /// on the selection, and every later rule needs a profile. Names not listed return true. Example:
 /// for a Password mode profile, "WinSCP / SFTP" is true and "Pliki" is false.
 /// </summary>
 bool CanExecute(string action,Profile p){
  if(action=="Cofnij usunięcie" || action=="Biblioteka skryptów" || action=="Konsola COM")return true;
  if(action=="Usuń profile")return SelectedProfiles().Length>0;
  if(p==null)return false;
  if(action=="Uzgodnij nazwę RustDesk")return p.Mode=="RustDesk";
  if(action=="Linux Service Center")return LinuxServiceCenter.Supported(p,true);
  if(action=="Porty switcha / SNMP")return p.Type=="Switch";
  if(action=="Backup konfiguracji switcha"||action=="Historia konfiguracji switcha")return p.Type=="Switch"||p.Type=="MikroTik";
  if(action=="Panel WWW"||action=="Test TCP")return p.Mode!="RustDesk";
  if(action=="SSH root (klucz)")return SshPlatform.CanRoot(p,true);
  if(action=="RDP ręcznie")return p.Mode=="RDP";
  // True for any mode other than Key, or for a Key profile that SshPlatform.NasKey accepts.
  if(action=="Login / hasło")return p.Mode!="Key" || SshPlatform.NasKey(p);
  if(action=="Wdróż klucz NAS")return SshPlatform.CanDeployNas(p,true);
  if(action=="WinSCP / SFTP")return p.Mode=="Key" || p.Mode=="Password";
  if(action=="Pliki" || action=="SSH w karcie")return p.Mode=="Key";
  if(action=="Import klucza do sejfu")return p.Mode=="Key" && !p.KeyStorage.Equals("Local",StringComparison.OrdinalIgnoreCase);
  // Requires Key mode, Type "Linux" and a User of exactly "root", using ordinal string equality.
  if(action=="Blokuj hasła SSH" || action=="Zezwól na hasła" || action=="Polityka SSH" || action=="Potwierdź zmianę")return p.Mode=="Key" && p.Type=="Linux" && p.User=="root";
  if(action=="Skrypt / Screen" || action=="Wycofaj SSH")return p.Mode=="Key" && p.Type=="Linux";
  return true;
 }
 /// <summary>
 /// Names are ignored once the form is closing or closed. Names with no registered handler do
 /// nothing.
 /// </summary>
 void RunAction(string name){if(closing||closed)return;if(actions.TryGetValue(name,out Action a))a();}
 Profile[] SelectedProfiles(){
  // When the detail card is shown, it takes priority over any multi-selection in the list.
  if(detailShown&&selected!=null)return new Profile[]{selected};
  // OfType drops list items whose Tag is not a Profile, so the array can be empty.
  return list.SelectedItems.Cast<ListViewItem>().Select(x=>x.Tag).OfType<Profile>().ToArray();
 }
 /// <summary>
 /// The profile store is the Hosts folder under Program.BasePath, rebuilt from the base path on
 /// each read.
 /// </summary>
 static string RecordsPath{get{return Path.Combine(Program.BasePath,"Hosts");}}
 bool CanEditCatalog(){
  if(closing||closed)return false;
  // Refuses if another catalog edit, bridge work, a deployment or a backup snapshot is running.
  // backupSnapshot is read with Volatile.Read so a value set on another thread is seen.
  if(catalogEditBusy||bridge.Busy||bridge.Deployment||Volatile.Read(ref backupSnapshot)!=0){
   // When the bridge reports no current action, the message names SSH deployment.
   MessageBox.Show(this,"Trwa zapis lub operacja: "+(bridge.CurrentAction.Length>0?bridge.CurrentAction:"wdrażanie SSH")+". Dokończ ją przed zmianą katalogu.","InfraPilot");
   return false;
  }
  return true;
 }
 /// <summary>
 /// The write runs on the thread pool. The busy flag is set before the first await, so a second
 /// call made meanwhile is refused by CanEditCatalog. Errors are shown here and do not escape to
 /// callers that don't await.
 /// </summary>
 async Task NativeEdit(Action write){
  if(!CanEditCatalog())return;
  catalogEditBusy=true;
  try{
   // The form may have started closing while the write ran. In that case nothing else is touched,
   // and the finally block still clears the flag.
   await Task.Run(write);if(closing||closed)return;
   backupPending=true;lastChange=DateTime.UtcNow;Interlocked.Exchange(ref dirty,1);await Reload();
  }catch(Exception e){if(!closed&&!closing)MessageBox.Show(this,e.Message,"InfraPilot",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
  finally{catalogEditBusy=false;}
 }
 /// <summary>
 /// Checks CanEditCatalog but does not set catalogEditBusy itself. The sync baseline is reset
 /// before the restore command is executed.
 /// </summary>
 async Task RestoreWithBravebex(){
  if(!CanEditCatalog())return;
  try{BravebexSync.ResetBaseline();await Execute("Przywroc katalog",new Profile[0],"",false);}
  catch(Exception ex){MessageBox.Show(this,ex.Message,"Przywróć");}
 }
 void ConfigureBravebex(){
  if(!CanEditCatalog())return;
  // If the dialog returns settings with Automatic enabled, a manual sync starts at once without
  // being awaited.
  try{var settings=BravebexSync.Configure(this);if(settings!=null&&settings.Automatic)SyncBravebex(true);}
  catch(Exception ex){MessageBox.Show(this,ex.Message,"BravebexDesk");}
 }
 async Task SyncBravebex(bool manual){
  // Returns silently when any busy condition holds. Automatic runs also skip while the list or
  // tree is scrolling; manual runs ignore scrolling.
  if(closing||closed||!Enabled||loading||catalogEditBusy||bridge.Busy||bridge.Deployment||nativeBackupBusy||Volatile.Read(ref backupSnapshot)!=0||(!manual&&(list.Scrolling||tree.Scrolling)))return;
  catalogEditBusy=true;
  try{
    var current=BravebexSync.Load();
    if(current==null){
      if(manual)MessageBox.Show(this,"Najpierw skonfiguruj BravebexDesk.");
      return;
    }
    // Automatic triggers do nothing unless the saved settings enable automatic mode.
    if(!manual&&!current.Automatic)return;
    // The linked token cancels when the form's lifetime token fires or after 30 seconds. Either
    // case ends in the OperationCanceledException handler below.
    using(var limit=CancellationTokenSource.CreateLinkedTokenSource(life.Token)){
     limit.CancelAfter(TimeSpan.FromSeconds(30));
     var ct=limit.Token;
     // Profiles are loaded fresh from RecordsPath instead of being taken from the displayed list.
     var loaded=await Catalog.LoadAsync(RecordsPath,ct);
     var result=await Task.Run(()=>BravebexSync.Run(current,RecordsPath,loaded.Profiles,ct),ct);
     if(closing||closed)return;
     // Only pulled changes alter local records, so only they mark a backup as pending and trigger
     // a reload. Pushes alone do not.
     if(result.Pulled>0){backupPending=true;lastChange=DateTime.UtcNow;Interlocked.Exchange(ref dirty,1);await Reload();}
     string summary=string.Format("BravebexDesk: dopasowane {0}, pobrane {1}, wysłane {2}, konflikty {3}, pominięte {4}, odłożone {5}.",result.Matched,result.Pulled,result.Pushed,result.Conflicts,result.Skipped,result.Deferred);
     // Automatic runs update the status only if something moved or conflicted. Example: Matched 12
     // with all other counts 0 leaves the status text unchanged.
     if(manual || result.Pulled + result.Pushed + result.Conflicts > 0)status.Text=summary;
     if(manual)MessageBox.Show(this,summary+"\r\nRozbieżności: wybierz profil i użyj Uzgodnij nazwę RustDesk.","BravebexDesk");
    }
   }catch(OperationCanceledException){if(!closing){status.Text="BravebexDesk: przekroczono czas synchronizacji.";if(manual)MessageBox.Show(this,"Przekroczono czas synchronizacji. Ponów.","BravebexDesk");}}
   catch(Exception ex){if(!closing){status.Text="BravebexDesk: synchronizacja nieukończona.";if(manual)MessageBox.Show(this,ex.Message,"BravebexDesk");}}
  finally{catalogEditBusy=false;}
 }
 /// <summary>
 /// The selection is checked before CanEditCatalog. The calls below use only the form's lifetime
 /// token, with no time limit.
 /// </summary>
 async Task ResolveBravebex(){
  var p=selected;if(p==null || p.Mode!="RustDesk"){MessageBox.Show(this,"Wybierz profil RustDesk.");return;}
  if(!CanEditCatalog())return;
  catalogEditBusy=true;
  try{
   // Missing settings raise an exception, which the general catch shows as a message.
   var s=BravebexSync.Load()??throw new InvalidOperationException("Najpierw skonfiguruj BravebexDesk.");
   var loaded=await Catalog.LoadAsync(RecordsPath,life.Token);
   var peer=await BravebexSync.Find(s,p,loaded.Profiles,life.Token);
   if(closing||closed)return;
   // The third button (Cancel) is the default, so pressing Enter makes no change. Yes sends the
   // local name and No takes the remote one.
   var choice=MessageBox.Show(this,"RustDesk ID: "+peer.RustId+"\r\nInfraPilot: "+p.Name+"\r\nBravebexDesk: "+peer.Name+"\r\n\r\nTak = wyślij nazwę z InfraPilot.\r\nNie = pobierz nazwę z BravebexDesk.\r\nAnuluj = bez zmian.","Uzgodnij nazwę RustDesk",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button3);
   if(choice==DialogResult.Cancel)return;
   // The flag passed is true only for Yes, which selects the direction of the rename.
   await Task.Run(()=>BravebexSync.Resolve(s,RecordsPath,p,peer,choice==DialogResult.Yes,life.Token),life.Token);
   if(closing||closed)return;
   backupPending=true;lastChange=DateTime.UtcNow;Interlocked.Exchange(ref dirty,1);await Reload();
   status.Text="BravebexDesk: uzgodniono nazwę.";
  }catch(OperationCanceledException){}catch(Exception ex){if(!closing)MessageBox.Show(this,ex.Message,"BravebexDesk");}
  finally{catalogEditBusy=false;}
 }
}
}
