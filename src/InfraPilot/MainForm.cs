/*
 * Builds the main InfraPilot window: it creates its services, timers and controls, lays them out
 * in an eight-row table, and wires input, timer and lifecycle events. Startup work waits for the
 * Shown event, which first awaits Reload and then starts the background timers, the watcher,
 * monitoring and the vault. Tree selection sets the scope and clears the filter, while list
 * selection sets the selected field, which the gesture timer checks before running a single-click
 * action. Closing takes two passes: FormClosing cancels the first close, stops and awaits
 * everything, then sets closed and calls Close again.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace InfraPilot;

sealed partial class MainForm : Form
{
 public MainForm()
 {
  // These four services are created first; FormClosing stops the bridge and locks the vault, and
  // FormClosed disposes the bridge, printers and the cancellation source.
  printers=new PrinterMonitor();life=new CancellationTokenSource();bridge=new Bridge();vault=new NativeVault();
  tree=new SmoothTree{Dock=DockStyle.Fill,HideSelection=false,BackColor=UiTheme.Surface,ForeColor=Navy,ItemHeight=26,BorderStyle=BorderStyle.None};
  list=new SmoothList{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,HideSelection=false,MultiSelect=true,BorderStyle=BorderStyle.None,ShowGroups=true};
  search=new(){Width=365,BorderStyle=BorderStyle.FixedSingle,PlaceholderText="Szukaj nazwy, IP, opisu lub grupy…"};
  favorites=new(){Text="Tylko ulubione",AutoSize=true,Margin=new(8,8,4,0)};
  perPage=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=95};
  pageText=new(){AutoSize=true,Margin=new(8,8,8,0)};
  status=new(){Spring=true,TextAlign=ContentAlignment.MiddleLeft};
  backupStatus=new(){Spring=true,TextAlign=ContentAlignment.MiddleLeft};
  detail=new BufferedPanel{Dock=DockStyle.Fill,Padding=new(24,18,24,18),BackColor=Color.White,AutoScroll=true,Visible=false};
  title=new(){AutoSize=false,Height=37,Font=new("Segoe UI",18F,FontStyle.Bold),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
  meta=new(){Dock=DockStyle.Top,Height=35,ForeColor=Navy};
  details=new(){Dock=DockStyle.Top,Height=80,ForeColor=Navy};
  note=new(){Dock=DockStyle.Top,Height=49,ForeColor=Color.DimGray};
  rdInfo=new(){Dock=DockStyle.Top,Height=55,ForeColor=Navy,Visible=false};
  empty=new(){Text="Brak wyników — kliknij Wyczyść lub wybierz inną grupę.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Color.DimGray,Visible=false};
  detailActions=new BufferedFlowPanel{Dock=DockStyle.Top,Height=48,WrapContents=true,Padding=new(0,5,0,0),AutoScroll=false};
  // filterTimer is a 180 ms debounce for the search box, catalogTimer polls the dirty flag every
  // 1.2 s, and backupTimer calls CheckBackup every 30 s.
  catalogTimer=new(){Interval=1200};filterTimer=new(){Interval=180};backupTimer=new(){Interval=30000};
  icons=new(){ColorDepth=ColorDepth.Depth32Bit,ImageSize=new Size(20,20)};buttonIcons=new(){ColorDepth=ColorDepth.Depth32Bit,ImageSize=new Size(16,16)};
  // The Ordinal comparers make keys match only by exact characters, so labels with Polish
  // diacritics must be spelled exactly as registered.
  tips=new();actions=new(StringComparer.Ordinal);actionIcons=new(StringComparer.Ordinal);toolbarButtons=new(StringComparer.Ordinal);rustInfo=new(StringComparer.Ordinal);
  bravebexTimer=new(){Interval=60_000};monitorTimer=new(){Interval=60_000};beszel=new();
  monitorLabel=new(){Dock=DockStyle.Top,Height=34,Font=new("Segoe UI",11F,FontStyle.Bold)};metricPanel=new(){Dock=DockStyle.Top,Height=126,ColumnCount=3,RowCount=1,Padding=new(0,0,0,10)};metrics=new Metric[]{new("CPU"),new("RAM"),new("Dysk systemowy")};hosts=new(StringComparer.Ordinal);
  // The gesture delay is the system double-click time plus 35 ms, so a queued single click fires
  // only after a double click can no longer arrive; with a 500 ms setting it waits 535 ms.
  lastMonitor=DateTime.MinValue;gestureTimer=new(){Interval=SystemInformation.DoubleClickTime+35};tcpTimer=new(){Interval=60_000};statusPaintTimer=new(){Interval=180};paintedPage=Array.Empty<Profile>();tcpResults=new(StringComparer.Ordinal);tcpEnabled=true;
  // dirty starts at 1, so the first catalog tick can reload. A scope with an empty Id stands for a
  // group or the root rather than a single profile.
  profiles=Array.Empty<Profile>();scope=new Scope("","","");dirty=1;lastBackup=DateTime.UtcNow;backupPending=true;lastChange=DateTime.UtcNow;
  // Layout stays suspended until the matching ResumeLayout calls at the end of the constructor, so
  // the many additions below are laid out only once.
  SuspendLayout();DoubleBuffered=true;
  Text="InfraPilot";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Font=new("Segoe UI",9F);MinimumSize=new(1080,620);Size=new(1320,800);StartPosition=FormStartPosition.CenterScreen;BackColor=Bg;AutoScaleMode=AutoScaleMode.Dpi;
  // Icons are loaded before the image lists are attached to the tree and list.
  LoadIcons();tree.ImageList=icons;list.SmallImageList=icons;RegisterActions();
  var rootLayout=new BufferedTablePanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Margin=Padding.Empty,Padding=Padding.Empty};rootLayout.SuspendLayout();
  // Row heights by index: 0 header 48, 1 menu 28, 2 to 4 toolbar rows 40 each, 5 search bar 44.
  // Row 6 then takes all remaining height and row 7 holds the two status strips in 49 px.
  foreach(var height in new[]{48,28,40,40,40,44})rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,height));
  rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100F));rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,49F));
  var header=new Panel{Dock=DockStyle.Fill,BackColor=Navy,Margin=Padding.Empty};
  var logo=new PictureBox{Location=new(20,9),Size=new(30,30),SizeMode=PictureBoxSizeMode.Zoom,Image=Icon?.ToBitmap()};header.Controls.Add(logo);
  header.Controls.Add(new Label{Text="InfraPilot",ForeColor=Color.White,Font=new("Segoe UI",16F,FontStyle.Bold),Location=new(65,10),AutoSize=true});
  var edition=new Label{Text=Program.Edition.ToUpperInvariant(),Dock=DockStyle.Right,Width=100,ForeColor=Color.FromArgb(211,221,230),TextAlign=ContentAlignment.MiddleCenter,Font=new("Segoe UI",9F,FontStyle.Bold)};header.Controls.Add(edition);
  rootLayout.Controls.Add(header,0,0);
  // Setting MainMenuStrip makes this strip the form's main menu for keyboard menu access.
  var menu=new MenuStrip{Dock=DockStyle.Fill,Margin=Padding.Empty,BackColor=Color.White,Renderer=new ToolStripProfessionalRenderer(new UiTheme.MenuColors())};MainMenuStrip=menu;
  AddMenu(menu,"Profile","Dodaj profil","Dodaj SSH (PowerShell)","Dodaj grupowo","Edytuj opis","Zmień nazwę","Usuń profile","Cofnij usunięcie","Odśwież","Import RustDesk","Import CSV","Sync WWW");
  AddMenu(menu,"Połączenia","Połącz","SSH w karcie","WinSCP / SFTP","Pliki","+ RDP","+ VNC","+ WinBox","+ RustDesk","+ HTTPS","WinSCP opcje","Login / hasło","Wdróż klucz NAS","RDP ręcznie","Konsola COM","Panel WWW","Monitoring TCP w tle");
  AddMenu(menu,"Sejf","Bitwarden Desktop","Odblokuj sejf","Zablokuj sejf","SSH Agent","Konto CLI","Zaloguj CLI","Sprawdź sejf");
  AddMenu(menu,"Klucze","Import klucza do sejfu");
  AddMenu(menu,"BravebexDesk","Ustawienia synchronizacji nazw","Synchronizuj nazwy teraz","Uzgodnij nazwę RustDesk");
  AddMenu(menu,"Monitoring","Beszel","Status Beszel","Powiąż Beszel","Usuń powiązanie","Odśwież RustDesk","Drukarki / LAN","Porty switcha / SNMP","Backup konfiguracji switcha","Historia konfiguracji switcha");
  AddMenu(menu,"Backup","Backup","Backup e-mail","Szyfrowanie kopii","Cel backupu","Przywróć","Kopie lokalne");
  AddMenu(menu,"Narzędzia","Linux Service Center","Skrypt / Screen","Biblioteka skryptów","Historia","Diagnostyka","Instalacja","Polityka SSH","Blokuj hasła SSH","Zezwól na hasła","Potwierdź zmianę","Wycofaj SSH","Pomoc F1","O programie","Pomoc autora","Zatrzymaj operacje pomocnicze","Uruchom starszą wersję awaryjną");
  AddMenu(menu,"Pomoc","Pomoc F1","O programie","Pomoc autora","Pomoc SSH / SFTP","Otwórz logi SSH");
  rootLayout.Controls.Add(menu,0,1);

  // The loop below adds resize handlers only when Row returns a Panel whose Tag is a
  // FlowLayoutPanel, so each toolbar row must have that shape.
  rootLayout.Controls.Add(Row("PROFILE",["Dodaj profil","Połącz","Zmień nazwę","Edytuj opis","Odśwież","Import RustDesk","Sync WWW"]),0,2);
  rootLayout.Controls.Add(Row("POŁĄCZENIA",["WinSCP / SFTP","Pliki","+ RDP","+ VNC","+ WinBox","+ RustDesk","+ HTTPS","Konsola COM"]),0,3);
  rootLayout.Controls.Add(Row("OBSŁUGA",["Bitwarden Desktop","Odblokuj sejf","Status Beszel","Backup","Przywróć","Biblioteka skryptów","Drukarki / LAN"]),0,4);
  // perPage starts at index 0, the "50" entry. The ‹ button moves back only while page > 0, and ›
  // moves forward only while page+1 < PageCount(); with 3 pages, page 2 is the last one › reaches.
  var searchBar=new FlowLayoutPanel{Dock=DockStyle.Fill,Margin=new(16,3,16,3),Padding=new(0,5,0,0),WrapContents=false,AutoScroll=true};searchBar.Controls.Add(new Label{Text="Szukaj:",AutoSize=true,Margin=new(0,8,8,0)});searchBar.Controls.Add(search);searchBar.Controls.Add(MakeButton("Wyczyść","refresh",ClearFilter,85));perPage.Items.AddRange(["50","100","Wszystkie"]);perPage.SelectedIndex=0;searchBar.Controls.Add(perPage);searchBar.Controls.Add(MakeButton("‹","",()=>{if(page>0){page--;PaintList();}},36));searchBar.Controls.Add(pageText);searchBar.Controls.Add(MakeButton("›","",()=>{if(page+1<PageCount()){page++;PaintList();}},36));searchBar.Controls.Add(favorites);
  rootLayout.Controls.Add(searchBar,0,5);
  // index is copied per iteration so each lambda keeps its own row number. FitRow reruns when the
  // flow panel resizes, when the host changes visibility, and once when the form is first shown.
  for(var row=2;row<=4;row++){var index=row;if(rootLayout.GetControlFromPosition(0,index) is Panel host&&host.Tag is FlowLayoutPanel flow){flow.SizeChanged+=(_,_)=>FitRow(rootLayout,index,host,flow);host.VisibleChanged+=(_,_)=>FitRow(rootLayout,index,host,flow);Shown+=(_,_)=>FitRow(rootLayout,index,host,flow);}}
  // The explicit size lets SplitterDistance 265 satisfy both minimums while the container is
  // built: 265 ≥ 180 and 1150 − 265 − 5 = 880 ≥ 420.
  var split=new SplitContainer{Dock=DockStyle.Fill,Size=new(1150,600),Panel1MinSize=180,Panel2MinSize=420,SplitterDistance=265,SplitterWidth=5,BackColor=BorderColor,Margin=new(16,0,16,0)};
  // The list, the empty-result label and the detail panel share Panel2 and are all docked to fill
  // it; empty and detail start hidden.
  split.Panel1.Controls.Add(tree);split.Panel2.BackColor=Color.White;split.Panel2.Controls.Add(list);split.Panel2.Controls.Add(empty);split.Panel2.Controls.Add(detail);
  rootLayout.Controls.Add(split,0,6);
  list.Columns.Add("Nazwa",205);list.Columns.Add("Beszel",145);
  // Together with the two columns above, the list has eleven columns, starting with Nazwa and
  // Beszel.
  foreach(var (name,width) in new[]{("Połączenia",185),("Typ",95),("IP / DNS",155),("Dostęp",110),("Login",100),("Port",60),("Grupa",110),("Lokalizacja",130),("Opis",260)})list.Columns.Add(name,width);
  var titleRow=new TableLayoutPanel{Dock=DockStyle.Top,Height=45,ColumnCount=2,RowCount=1};titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130F));
  titleRow.Controls.Add(title,0,0);titleRow.Controls.Add(MakeButton("Wróć do listy","",BackToList,125),1,0);
  detailActions.SizeChanged+=(_,_)=>ResizeDetailActions();detailActions.VisibleChanged+=(_,_)=>ResizeDetailActions();
  // Controls docked Top stack in reverse order of adding, so the last one added appears highest.
  detail.Controls.Add(detailActions);detail.Controls.Add(note);detail.Controls.Add(rdInfo);detail.Controls.Add(details);
  // Each of the three metric columns gets a third of the width.
  for(var column=0;column<3;column++){metricPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F/3));metricPanel.Controls.Add(metrics[column],column,0);}
  // After these additions the detail panel reads, top to bottom: titleRow, meta, monitorLabel,
  // metricPanel, details, rdInfo, note, detailActions.
  detail.Controls.Add(metricPanel);detail.Controls.Add(monitorLabel);detail.Controls.Add(meta);detail.Controls.Add(titleRow);
  titleRow.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
  var statusRows=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Margin=new(12,0,12,0)};statusRows.RowStyles.Add(new RowStyle(SizeType.Percent,50F));statusRows.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
  var statusStrip=new StatusStrip{Dock=DockStyle.Fill,SizingGrip=false,BackColor=Bg};statusStrip.Items.Add(status);
  var backupStrip=new StatusStrip{Dock=DockStyle.Fill,SizingGrip=false,BackColor=Bg};backupStrip.Items.Add(backupStatus);
  statusRows.Controls.Add(statusStrip,0,0);statusRows.Controls.Add(backupStrip,0,1);
  rootLayout.Controls.Add(statusRows,0,7);
  Controls.Add(rootLayout);

  // The rebuilding guard ignores selection changes raised while the tree is being refilled. A node
  // whose scope has a non-empty Id opens the detail view.
  tree.AfterSelect+=(_,e)=>{if(rebuilding||e.Node?.Tag is not Scope sc)return;scope=sc;detailShown=sc.Id.Length>0;ClearFilter();};
  tree.NodeMouseDoubleClick+=(_,e)=>{if(e.Button==MouseButtons.Left&&e.Node?.Tag is Scope sc&&sc.Id.Length>0&&profiles.FirstOrDefault(p=>p.Id==sc.Id) is {} p)GestureDouble(p);};
  // A right click cancels any queued gesture and selects the clicked node, so the context menu
  // acts on it. A single left click queues a gesture only for profiles of type Switch.
  tree.NodeMouseClick+=(_,e)=>{if(e.Button==MouseButtons.Right){gestureTimer.Stop();pendingGesture=null;tree.SelectedNode=e.Node;return;}if(e.Button==MouseButtons.Left&&e.Clicks==1&&e.Node?.Tag is Scope sc&&sc.Id.Length>0&&profiles.FirstOrDefault(p=>p.Id==sc.Id) is {} p&&p.Type=="Switch")QueueGesture(p);};
  // Every keystroke restarts the filter timer, so the list repaints once typing has paused for 180
  // ms, back on the first page with the detail view hidden.
  search.TextChanged+=(_,_)=>{filterTimer.Stop();filterTimer.Start();};filterTimer.Tick+=(_,_)=>{filterTimer.Stop();page=0;detailShown=false;PaintList();};
  favorites.CheckedChanged+=(_,_)=>{if(!rebuilding){page=0;PaintList();}};
  perPage.SelectedIndexChanged+=(_,_)=>{page=0;PaintList();};
  // selected is set only when exactly one item is selected; a multi-selection or no selection
  // leaves it null.
  list.SelectedIndexChanged+=(_,_)=>{if(!rebuilding)selected=list.SelectedItems.Count==1?(Profile)list.SelectedItems[0].Tag!:null;};
  // The queued click runs only if the form is not closing and the queued profile is still the
  // single selected one, so clicking elsewhere before the delay cancels it.
  gestureTimer.Tick+=(_,_)=>{gestureTimer.Stop();var p=pendingGesture;pendingGesture=null;if(p!=null&&!closing&&!closed&&selected is {} current&&current.Id==p.Id)GestureSingle(current);};
  // Requiring no modifier keys keeps Ctrl or Shift selection clicks from queueing a gesture.
  list.MouseClick+=(_,e)=>{if(e.Button==MouseButtons.Left&&e.Clicks==1&&ModifierKeys==Keys.None&&list.GetItemAt(e.X,e.Y)?.Tag is Profile p&&list.SelectedItems.Count==1)QueueGesture(p);};
  list.MouseDoubleClick+=(_,e)=>{if(e.Button==MouseButtons.Left&&ModifierKeys==Keys.None&&list.GetItemAt(e.X,e.Y)?.Tag is Profile p)GestureDouble(p);};
  // On right click, an unselected item replaces the selection, while right-clicking an item that
  // is already selected keeps the whole multi-selection for the context menu.
  list.MouseDown+=(_,e)=>{if(e.Button!=MouseButtons.Right)return;gestureTimer.Stop();pendingGesture=null;var item=list.GetItemAt(e.X,e.Y);if(item!=null&&!item.Selected){list.SelectedItems.Clear();item.Selected=true;}};
  var context=new ContextMenuStrip{Renderer=new ToolStripProfessionalRenderer(new UiTheme.MenuColors())};
  foreach(var name in new[]{"Połącz","Karta urządzenia","Panel WWW","Konsola COM","Zmień nazwę","Edytuj opis","WinSCP / SFTP","Pliki","Login / hasło","Wdróż klucz NAS","RDP ręcznie","Kopiuj IP / ID","Ulubione","RustDesk ustawienia","Otwórz BravebexDesk","Dodaj RDP do urządzenia","Dodaj VNC do urządzenia","Dodaj RustDesk do urządzenia","Dodaj WWW do urządzenia","Linux Service Center","Skrypt / Screen","Biblioteka skryptów","Diagnostyka","Wycofaj SSH"})ContextItem(context,name);
  foreach(var name in new[]{"Uzgodnij nazwę RustDesk","Powiąż Beszel","Otwórz monitoring","Usuń powiązanie","Odśwież RustDesk","SSH root (klucz)","Porty switcha / SNMP","Backup konfiguracji switcha","Historia konfiguracji switcha","Blokuj hasła SSH","Zezwól na hasła","Polityka SSH","Potwierdź zmianę"})ContextItem(context,name);
  context.Items.Add(new ToolStripSeparator());ContextItem(context,"Usuń profile");ContextItem(context,"Cofnij usunięcie");
  // PrepareContext runs each time the menu opens; the same menu is shared by the list, the tree
  // and the detail panel.
  context.Opening+=(_,e)=>PrepareContext(context,e);
  list.ContextMenuStrip=context;tree.ContextMenuStrip=context;detail.ContextMenuStrip=context;
  KeyPreview=true;
  // KeyPreview lets the form see keys before the focused control. F2, Delete and Enter act only
  // while the tree or list has focus, so typing in the search box is not taken over. Ctrl+A
  // selects all only in the list.
  KeyDown+=(_,e)=>{if(e.Control&&e.KeyCode==Keys.F){search.Focus();e.SuppressKeyPress=true;}else if(e.Control&&e.KeyCode==Keys.A&&list.Focused){foreach(ListViewItem item in list.Items)item.Selected=true;e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.F5){RunAction("Odśwież");e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.F1){RunAction("Pomoc F1");e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.F2&&(tree.Focused||list.Focused)){RunAction("Zmień nazwę");e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Delete&&(tree.Focused||list.Focused)){RunAction("Usuń profile");e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Enter&&(tree.Focused||list.Focused)){RunAction("Połącz");e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Escape&&search.Focused){ClearFilter();}};
  // The catalog reloads only when marked dirty and neither view is scrolling, so a reload does not
  // disturb a scroll in progress. Volatile.Read gives a fresh read of the flag on each tick.
  catalogTimer.Tick+=(_,_)=>{if(Volatile.Read(ref dirty)==1&&!list.Scrolling&&!tree.Scrolling)Reload();};
  backupTimer.Tick+=(_,_)=>CheckBackup();
  // One-shot timer: bursts of list status requests within 180 ms collapse into a single
  // UpdateListStatus call.
  statusPaintTimer.Tick+=(_,_)=>{statusPaintTimer.Stop();if(listStatusPending)UpdateListStatus();};
  // The catalog is loaded before anything else starts, and the method stops if closing began
  // during that await. The periodic Tick handlers are attached here, after the first load, so
  // their timers never tick before a catalog exists.
  Shown+=async(_,_)=>{await Reload();if(closing||closed)return;RefreshTcp();if(watch==null)SetupWatch();catalogTimer.Start();backupTimer.Start();tcpTimer.Tick+=(_,_)=>RefreshTcp();tcpTimer.Start();CheckBackup();bravebexTimer.Tick+=(_,_)=>SyncBravebex(false);bravebexTimer.Start();printers.Start();monitorTimer.Tick+=(_,_)=>RefreshMonitoring();monitorTimer.Start();RefreshMonitoring();await StartupVault(false);};
  // The first close request is always cancelled so shutdown can be awaited; once closed is set,
  // the second Close passes straight through, and closing blocks repeat requests meanwhile.
  FormClosing+=async(_,e)=>{if(closed)return;e.Cancel=true;if(closing)return;
   // An SSH deployment in progress blocks closing entirely, with only a warning.
   if(bridge.Deployment){MessageBox.Show(this,"Trwa wdrażanie SSH. Przed zamknięciem sprawdź terminal i możliwość wycofania zmian.","InfraPilot");return;}
   // The second button, No, is the default here, so pressing Enter keeps the program open.
   if(catalogEditBusy&&MessageBox.Show(this,"Trwa operacja administracyjna. Anulować i zamknąć? Przy wdrożeniu SSH sprawdź niezależną konsolę i rollback; nie restartuj serwera.","InfraPilot",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
   if(bridge.Busy&&MessageBox.Show(this,"Trwa operacja administracyjna. Zamknąć InfraPilot? Aktywna sesja serwera może pozostać otwarta; nie przerywaj wdrażania SSH.","InfraPilot",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
   // life.Cancel signals every operation holding its token before the watcher, monitoring and
   // printer services are released.
   closing=true;tcpTimer.Stop();statusPaintTimer.Stop();gestureTimer.Stop();pendingGesture=null;life.Cancel();catalogTimer.Stop();filterTimer.Stop();backupTimer.Stop();watch?.Dispose();bravebexTimer.Stop();monitorTimer.Stop();beszel.Dispose();printers.Dispose();status.Text="Zamykanie sesji…";
   // Locking the vault is limited to 4 seconds; on a timeout or any other failure the vault is
   // forgotten instead. Only then does closed let the repeated Close finish.
   await bridge.Stop();using(var stopVault=new CancellationTokenSource(TimeSpan.FromSeconds(4))){try{await vault.Lock(stopVault.Token);}catch{vault.Forget();}}closed=true;Close();};
  // After the form has closed, the remaining timers, the bridge, the tooltips, the image lists and
  // the cancellation source are disposed.
  FormClosed+=(_,_)=>{tcpTimer.Dispose();statusPaintTimer.Dispose();gestureTimer.Dispose();catalogTimer.Dispose();filterTimer.Dispose();backupTimer.Dispose();bridge.Dispose();tips.Dispose();icons.Dispose();buttonIcons.Dispose();life.Dispose();bravebexTimer.Dispose();monitorTimer.Dispose();printers.Dispose();};
  // The inner table is resumed first, then the form, so the whole tree is laid out once.
  rootLayout.ResumeLayout(true);ResumeLayout(true);
 }
}
