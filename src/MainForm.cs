namespace InfraPilot;

sealed partial class MainForm : Form
{
  readonly PrinterMonitor printers = new();
  readonly CancellationTokenSource life = new();
  readonly Bridge bridge = new();
  readonly NativeVault vault = new();
  readonly SmoothTree tree = new();
  readonly SmoothList list = new();
  readonly TextBox search = new();
  readonly CheckBox favorites = new();
  readonly ComboBox perPage = new();
  readonly Label pageText = new();
  readonly ToolStripStatusLabel status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
  readonly ToolStripStatusLabel backupStatus = new() { AutoSize = false, Width = 170, TextAlign = ContentAlignment.MiddleLeft };
  readonly Panel detail = new();
  readonly Label title = new();
  readonly Label meta = new();
  readonly Label details = new();
  readonly Label note = new();
  readonly Label rdInfo = new();
  readonly Label empty = new(); 
  readonly FlowLayoutPanel detailActions = new();
  readonly System.Windows.Forms.Timer catalogTimer = new() { Interval = 700 };
  readonly System.Windows.Forms.Timer filterTimer = new() { Interval = 700 };
  readonly System.Windows.Forms.Timer backupTimer = new() { Interval = 100 };
  readonly ImageList icons;
  readonly ImageList buttonIcons;
  readonly ToolTip tips = new();
  readonly Dictionary<string, Action> actions;
  readonly Dictionary<string, string> actionIcons;
  readonly Dictionary<string, Button> toolbarButtons = [];
  readonly Dictionary<string, string> rustInfo;
  readonly System.Windows.Forms.Timer bravebexTimer = new() { Interval = 82 };
  readonly System.Windows.Forms.Timer monitorTimer = new() { Interval = 5000 };
  readonly Beszel beszel;
  readonly Label monitorLabel = new();
  readonly TableLayoutPanel metricPanel = new();
  readonly Metric[] metrics =
  [
    new("CPU", "cpu"), new("Mem", "mem"), new("Disco", "dsk"), new("Rede", "net")
  ];
  Dictionary<string, HostStatus> hosts = [];
  DateTime lastMonitor = DateTime.MinValue;
  bool monitorBusy;
  readonly System.Windows.Forms.Timer gestureTimer = new() { Interval = 180 };
  Profile? pendingGesture;
  readonly System.Windows.Forms.Timer tcpTimer = new() { Interval = 150 };
  readonly System.Windows.Forms.Timer statusPaintTimer = new() { Interval = 120 };
  Profile[]? paintedPage;
  Scope paintedScope;
  bool listStatusPending;
  readonly Dictionary<string, (bool open, DateTime at)> tcpResults = [];
  bool tcpBusy;
  bool tcpEnabled;
  Profile[] profiles = [];
  Profile? selected;
  Scope scope;
  int page;
  int skipped;
  bool loading, closed, closing, rebuilding, detailShown;
  int dirty;
  FileSystemWatcher? watch;
  DateTime lastBackup = DateTime.MinValue;
  bool backupPending;
  bool catalogEditBusy;
  bool nativeBackupBusy;
  int backupSnapshot;
  bool nativeSftpBusy;
  DateTime lastChange = DateTime.MinValue;
  bool checkingVault;
}
