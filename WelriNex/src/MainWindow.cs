using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private string _staffMonth;
    private string _collSort;
    private string _collBucket;
    private string _dspDepart;
    private JsonElement _dspPrint;
    private string _bookStatus;
    private int _billAppt;
    private int _billInvoice;
    private int _billWo;
    private bool _billPay;
    private bool _billNotify;
    private int _payEpoch;
    private int _refundEpoch;
    private string _invBackKind;
    private int _invBackId;
    private string _invBackTab;
    private string _invBackScreen;
    private bool _collInvoiceReturn;
    private string _woBackKind;
    private int _woBackId;
    private string _woBackTab;
    private string _woBackScreen;
    private JsonElement _billCompany;

    // ---------- Documents screen colors ----------

    private readonly System.Collections.Generic.List<(string Key, string Color)> _legend;
    private bool _legendReady;
    private string _legendTenant;
    // Position this pane's dimmer right under the heading row.
    private Avalonia.Controls.Grid _docsShade;
    private int _docsGen;

    // ---------- The Client File ----------

    private string _clientQuery;
    private string _clientStatus;
    private string _clientStaff;
    private string _clientKind;
    private int _clientPage;
    private int _clientSeq;
    private int _clientFind;
    private bool _clientPortal;
    private readonly HashSet<int> _clientPicked;
    private readonly Dictionary<int, string> _clientMails;
    private List<string> _clientTypes;
    private List<string> _clientSources;
    // Data slots the second pull fills into a standing panel.
    private Avalonia.Controls.StackPanel _clientList;
    private Avalonia.Controls.TextBlock _kpiLeadN;
    private Avalonia.Controls.TextBlock _kpiLeadSub;
    private Avalonia.Controls.TextBlock _kpiNewN;
    private Avalonia.Controls.TextBlock _kpiNewSub;
    private Avalonia.Controls.TextBlock _kpiTotalN;
    private Avalonia.Controls.TextBlock _kpiTotalSub;
    private Avalonia.Controls.TextBlock _clientPager;
    private Avalonia.Controls.Button _clientPrev;
    private Avalonia.Controls.Button _clientNext;
    // Which client Notify rows belong to.
    private int _ceNotifyClient;
    private bool _floatLayer;
    private int _hoverSeq;
    // The Notify grid's three flags, back on screen when a draft
    // re-opens for edit.
    private bool _ceMail;
    private bool _ceSms;
    private bool _ceKeep;
    // The portal-invite form: set when a client is open with access.
    private int _cePortalClient;
    private int _cePortalStep;
    private string _cePortalEmail;
    private string _cePortalPass;
    // Someone has typed into Notify — past a pristine open, a
    // background refresh never paints over it.
    private bool _ceNotifyDirty;
    private int _ceNotifyToken;

    private string _ccView;
    private string _categoryFilter;
    private string _ccTown;
    private string _ccQuery;
    private bool _ccLock;
    private bool _ccBusy;
    private JsonElement _ccPayload;
    private Avalonia.Controls.Control _ccRoot;
    // Spinner frames, painted straight into the panes we hold refs to.
    private Avalonia.Controls.TextBlock _ccLeft;
    private Avalonia.Controls.TextBlock _ccShown;
    private Avalonia.Controls.Border _ccBarFill;
    private Avalonia.Controls.Grid _ccBar;
    // Data slots the second pull fills into a standing panel.
    private Avalonia.Controls.Panel _ccChips;
    private Avalonia.Controls.Panel _ccCats;
    private Avalonia.Controls.TextBox _ccSearch;
    private Avalonia.Controls.ComboBox _ccTypeBox;
    private Avalonia.Controls.ComboBox _ccTownBox;
    private Avalonia.Controls.ComboBox _ccStatusBox;
    private Avalonia.Controls.Panel _ccRows;
    private Avalonia.Controls.TextBlock _ccEmpty;
    private List<string> _ccTypeKeys = new();
    private List<string> _ccTownKeys = new();
    // Same order as the five status labels SyncColdCombos adds; "active" is the default view.
    private readonly List<string> _ccStatusKeys = new() { "active", "open", "called", "moved", "deleted" };
    private DispatcherTimer _ccTimer;
    private CcOpen _ccOpen;

    // ---------- Dispatch ----------

    private DispatchMap _dspMapView; // the standing Dispatch map — which step's jobs it holds
    private DispatcherTimer _dspWatch; // reloads Dispatch while it's open, so other dispatchers appear
    private string _dspHash; // "techs|routes" the Dispatch board last rendered — skip a repaint when unchanged
    private int _dspWatchToken; // invalidates an in-flight watcher response once Dispatch is closed
    private bool _dspRouted;
    private System.Collections.Generic.List<string> _dspSteps;

    // ---------- The Email tab ----------

    private DispatcherTimer _emTimer;
    private int _emPulling;

    // ---------- Budget estimate ----------

    private int _estId;
    private int _estClient;
    private string _estClientName;
    private bool _estEditing;
    private string _estBackScreen;
    private System.Text.Json.JsonElement _estPendingLead;
    private bool _estHasPendingLead;
    private System.Text.Json.JsonElement _estSeedClient;
    private bool _estHasSeedClient;

    // The floating window layer — rooted at MainWindow (see FloatLayer).
    private FloatLayer _floats;
    private readonly Dictionary<string, FloatWin> _floatWins; // client id → its open window (one over each client)

    private const double MiniW = 160;
    private const double BarH = 76;

    private readonly Dictionary<string, byte[]> _smsPhotos;
    private readonly Dictionary<string, Task<byte[]>> _smsPhotoLoads;
    // The gift-card dialog's loaded rows and which one is picked (-1 until the card is).
    private readonly List<JsonElement> _giftRows;
    private int _giftPick = -1;
    private string _giftQuery = "";

    private Button _helpBtn;
    private Border _helpGlow;
    private Border _updatePill;
    private DispatcherTimer _helpPulse;
    private DispatcherTimer _updateFlash;
    private DateTime _updateFlashStart;
    private int _helpPulseTick;
    private CancellationTokenSource _updateCts;
    private bool _updateKnown;
    private bool _updateNewer;
    private bool _updateBusy;
    private string _updateChannel;
    private string _updateUrl;
    private string _updaterUrl;
    private long _updaterCode;
    private bool _androidHelperDownload;
    private long _updateBytes;
    private string _updateBuilt;
    private string _updateNotes;
    private readonly List<(string, string, string[])> _updateLog;
    private DateTime _updateCheckedUtc;
    // The update feed; the WELRINEX_UPDATE_FEED setting points it elsewhere (a stand-in on this machine).
    internal static string UpdateFeed => Environment.GetEnvironmentVariable("WELRINEX_UPDATE_FEED") is { Length: > 0 } feed ? feed : "https://updates.example/windows-version.json";

    private string _calMode;
    private string _calFp;
    private string _calFpKey;
    private readonly Dictionary<string, JsonElement> _weekMem;
    private readonly List<string> _weekOrder;
    private readonly Dictionary<string, Task<JsonElement>> _weekTasks;
    private string _flashYmd;
    private string _calPin;
    private string _calQuery;
    private bool _hideCalCxl;
    private string _provFilter;
    private int _searchToken;
    private const double CalSlot = 36;
    private double calPixelsPerHour;
    private Border _dropGhost;
    private Canvas _dropHost;
    private int _calWxGen;
    private Popup _calWxPop;
    private StackPanel _calWxTip;
    private CalWxSlot _calWxOpen;
    private readonly Dictionary<string, JsonElement> _calWxHours;
    private readonly HashSet<string> _calWxHourBusy;
    /// <summary>
    /// The day grid runs from 7 to 24, which is 17 hours. At 36 pixels per slot that gives 17 × 36
    /// = 612, the value of CalGrid.
    /// </summary>
    private const int CalStart = 7;
    private const int CalEnd = 24;
    private const double CalGrid = 612;

    private readonly Dictionary<string, long> _liveRev;
    private Border _livePill;
    private TextBlock _livePillText;
    private DispatcherTimer _liveTimer;
    private DispatcherTimer _liveAnim;
    private DateTime _liveAnimStart;
    private bool _livePulling;
    private bool _liveAgain;
    private bool _liveQuiet;
    private int _liveBusy;
    private string _livePending;

    private string _mailFolder;
    private string _mailIdentity;
    private string _mailQuery;
    private int _mailId;
    private double _mailSplit;
    private readonly HashSet<int> _mailPick;
    private List<JsonElement> _mailFolders;

    private const string IconFace = "Segoe MDL2 Assets, Segoe Fluent Icons, Segoe UI Symbol";
    private readonly MvApi _api;
    private readonly UiPrefs _prefs;
    private DispatcherTimer _clock;
    private DispatcherTimer _poll;
    private DispatcherTimer _updateTimer;
    private DispatcherTimer _hear;

    private bool _collapsed;
    private bool _hideCxl;
    private int _revMonths;
    private int _cleanShift;
    private string[] _cleanLabels;
    private double[] _cleanValues;
    private string _screen;
    private string _dashDate;
    private string _listDate;
    private string _banner;
    private string _reportSlug;
    private string _reportRange;
    private int _reportDay;
    private string _today;
    private string _tz;
    private string _userName;
    private string _userRole;
    private bool _canBackup;
    private string _companyZip;
    private readonly List<string> _serviceCatalog;
    private readonly List<string> _popularServices;
    private string _calMonth;
    private string _calWeek;
    private string _clientLetter;
    private JsonElement _lastDash;
    private List<JsonElement> _stickies;
    private Border _wxHost;
    private JsonElement _wxBase;
    private int _wxShiftDays;
    private int _wxFailures; // weather failures in a row, for the retry backoff
    private Popup _fly;
    private Border _side;
    private Grid _rail;
    private Border _stickySlot;
    private ScrollViewer _remScroller;
    private StackPanel _reminders;
    private ScrollViewer _dashScroll;
    private Border _slotHello;
    private Border _slotKpi;
    private Border _slotAppt;
    private Border _slotChart;
    private Border _slotUnpaid;
    private Border _slotBook;
    private Border _slotRecent;
    private Border _slotApproved;
    private string _sigHello;
    private string _sigKpi;
    private string _sigAppt;
    private string _sigChart;
    private string _sigUnpaid;
    private string _sigBook;
    private string _sigRecent;
    private string _sigApproved;
    private string _sigPhone;
    private Border _hello;
    private Border _busyBar;
    private Border _footNote;
    private Grid _footGrid;
    private StackPanel _footStrip;
    private readonly List<(string, string)> _footLog;
    private TextBlock _clockHour;
    private TextBlock _clockColon;
    private TextBlock _clockRest;
    private TextBlock _dateText;
    private TextBlock _companyText;
    private Border _mailBadge;
    private TextBlock _mailBadgeText;
    private Border _msgBadge;
    private TextBlock _msgBadgeText;
    private Border _bellBadge;
    private TextBlock _bellBadgeText;
    private readonly Dictionary<string, Button> _railBtns;
    private readonly Dictionary<string, Button> _tabBtns;
    private readonly List<TextBlock> _railLabels;
    private Button _moreBtn;
    private Button _extrasBtn;
    private Button _msgBtn;
    private Button _bellBtn;
    private Grid _topBar;
    private StackPanel _tabRow;
    private Popup _pop;
    private Grid _overlay;
    private Grid _sheets;
    private bool _phoneFit;
    private bool _phoneFitQueued;
    private bool _clientSheet;
    private bool _sheetOn;
    private TextBox _userBox;
    private TextBox _passBox;
    private TextBox _tenantBox;
    private TextBlock _loginError;
    private StackPanel _companyCodePanel;
    private Image _brandLogo;
    private TextBlock _brandInitials;
    private Border _brandMark;
    private string _logoB64;
    private CheckBox _saveUser;
    private CheckBox _savePass;
    private CheckBox _saveCompany;
    private UpdateScreenNote _updatePlace;
    private static Bitmap _envelopePhoto;

    private bool _colonLit;
    private int _navToken;
    private bool _dashBuilding;
    private bool _parentRetry; // the deferred retry is armed once per wake
    private DispatcherTimer _radarTimer;
    private RadarBoard _radarBoard;
    private int _officePick = -1; // the office the Favorites sheet stands for (-1 none)
    private string _officeScreen = "";
    private System.Text.Json.JsonElement _quality;
    private string _qFrom;
    private string _qTo;
    private DispatcherTimer _smsTimer;
    private DispatcherTimer _sysTimer;
    private int _smsPulling; // re-entrancy guard for RefreshSms (only one owner)
    private int _sysPulling; // re-entrancy guard for SysTick (only one owner)
    private string _sysSort;
    private readonly Dictionary<string, List<double>> _coreHist;
    private int _bakToken;                  // the open export's cancel token (0 = none)
    private Window _bakWin;                 // the progress box — a second export can't open its own
    private TextBlock _bakCur;              // the table being dumped right now
    private TextBlock _bakPct;              // whole percent, recomputed per report
    private Border _bakFill;                // the bar's fill, sized to the share
    private StackPanel _bakLog;             // one line per table as it's read
    private StackPanel _bakDone;            // the untimed doc tables' row counts, ticked off as the backend reports them
    private int _bakSeen;                   // how many rows of the backend's log belong to this export
    private int _deskPick = -1;
    private string _deskScreen;
    private readonly HashSet<int> _deskSel; // batch picks, by node index — empty means single-pick
    private int _payTake = 100;   // row limit for Pend. Payment, bumped and re-pulled by View More
    private bool _bookRejected;
    private string _bookFlash;
    private string _booksTab = "all";
    private int _booksPage;
    private bool _booksCustom;
    private string _booksFrom;
    private string _booksTo;
    private bool _booksWizardOff;
    private int _budgetShift;
    private string _crZip;
    private string researchQuery;
    private string _crArea;
    private string ownCompanyName;
    private int radiusMiles;
    private int _crLimit;
    private string _crSort;
    private string _crDir;
    private int _crToken;
    private bool _crFresh;
    private readonly List<JsonElement> _crRows;
    private string _revOnly;
    private string _revName;
    private bool _revCycle;
    private List<int> _revCycleSites;
    private string _revCycleTpl;
    private string _revQuery;
    private bool _revQuiet;
    private bool _revTplQuiet;
    private bool _revSitesBuilt;
    private bool _revHiddenOpen;
    private DispatcherTimer _revSearchTimer;
    private WrapPanel _revSites;
    private StackPanel _revReady;
    private StackPanel _revHidden;
    private Border _revHiddenWrap;
    private StackPanel _revSent;
    private TextBlock _revMsg;
    private TextBlock _revReadyN;
    private TextBlock _revReqN;
    private TextBlock _revHiddenN;
    private CheckBox _revAll;
    private TextBox _revSearch;
    private readonly List<(int Id, CheckBox Cb)> _revSitePicks;
    private readonly List<(string Id, CheckBox Cb, bool HasEmail)> _revPicks;
    private RevQueue _revQ;
    private DispatcherTimer _sqlLiteTimer;
    private DispatcherTimer _sqlSnapTimer;
    private int _sqlPulling;
    private readonly Dictionary<string, JsonElement> _sqlQIndex = new();
    // A sticky's laid size: the window's previous ceiling (wider than any
    // note asks for, so the measured height wraps rows the way the note will
    // set them) and the height once measured — zero while measurement is due
    // anew, so a ceiling change (a new parent reveals a pane, re-flowing the
    // text) or a re-entry after an exit re-measures from scratch.
    private double _stickyW;
    private double _stickyCeiling;
    // Reentry guard only — the note's box keeps its own text between entries.
    private bool _stickyBusy;
    // How many notes the window is currently showing — the count the visibility
    // filter last left in the slot, for the one-per-week nag's fresh list. Zero
    // when filtering hid every note.
    private int _stickyShown;

    internal Grid Root;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why the call returned false.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

    // The Win32 MEMORYSTATUSEX layout; dwLength must be set to its size before the call.
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>
    /// Builds the detail sheet for one calendar job. ymd is the day the job was opened from. The
    /// sheet is shown right away from the job's own fields, and the fuller load follows only when
    /// the job has a usable id.
    /// </summary>
    private void OpenDetail(JsonElement job, string ymd)
    {
        var state = new AppointmentDetailState();
        state.Owner = this;
        state.Day = ymd;
        // Cloned so the snapshot stays valid after the document the job came from is disposed.
        state.snap = job.Clone();
        // An id below 1 means the sheet never loads. It keeps showing only the facts from this
        // snapshot.
        state.AppointmentId = JsonFields.I(state.snap, "id");
        var title = new TextBlock { Text = "Appointment Details", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9"),
                                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // Solid builds the button. Its content is then swapped for a plain glyph on a transparent
        // background, so only the ✕ shows.
        var x = Solid("✕", "#E5E7EB");
        x.Content = new TextBlock { Text = "✕", Foreground = BrushOf("#6B7280"), FontSize = 16 };
        x.Background = Brushes.Transparent;
        x.Click += state.OnCloseClicked;
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(title);
        Grid.SetColumn(x, 1);
        head.Children.Add(x);
        // A local factory for the pill buttons: p is the fill, ink the label color and edge the
        // border.
        Button Tone(string label, string p, string ink, string edge)
        {
            var b = new Button();
            b.Content = new TextBlock { Text = label, Foreground = BrushOf(ink), FontWeight = FontWeight.Bold, FontSize = 12 };
            b.Background = BrushOf(p);
            b.BorderBrush = BrushOf(edge);
            b.BorderThickness = new Thickness(1);
            b.CornerRadius = new CornerRadius(14);
            b.Padding = new Thickness(10, 6);
            b.Margin = new Thickness(4, 0, 0, 0);
            b.Cursor = new Cursor(StandardCursorType.Hand);
            return b;
        }
        var print = Tone("Print", "#D1FAE5", "#047857", "#6EE7B7");
        var cancel = Tone("Close", "#FEE2E2", "#B91C1C", "#FCA5A5");
        var edit = Tone("Edit", "#EDE9FE", "#6D28D9", "#C4B5FD");
        var tasks = Tone("Tasks", "#E0F2FE", "#0369A1", "#7DD3FC");
        // The sheet has three close controls, each with its own handler: the header ✕ goes to
        // OnCloseClicked, this top Close pill to OnDismissClicked, and the bottom Close button to
        // OnCancelClicked.
        cancel.Click += state.OnDismissClicked;
        edit.Click += state.OnEditClicked;
        // The task menu starts hidden. The Tasks pill toggles it.
        state.taskMenu = new StackPanel { Spacing = 2, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
        // The note line stays hidden until the state puts a message in it.
        state.note = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(0, 6, 0, 0) };
        // Menu items show in the order they are added here.
        state.AddTaskMenuItem("Print Appt Work Order", state.OpenWorkOrderAsync);
        state.AddTaskMenuItem("Email Appt", state.SendEmail);
        state.AddTaskMenuItem("Mark as Completed", state.MarkCompleted);
        state.AddTaskMenuItem("Mark as Cancelled", state.MarkCancelled);
        state.AddTaskMenuItem("Mark as Hold", state.MarkOnHold);
        state.AddTaskMenuItem("Edit Appointment", state.OpenEditorAsync);
        tasks.Click += state.ToggleTaskMenu;
        print.Click += state.OnWorkOrderClicked;
        var actions = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(print);
        actions.Children.Add(cancel);
        actions.Children.Add(edit);
        actions.Children.Add(tasks);
        state.facts = new StackPanel { Spacing = 2, Margin = new Thickness(0, 8, 0, 0) };
        // The facts are filled from the snapshot before the sheet shows, so it never opens empty
        // while the load runs.
        state.FillFacts(state.snap);
        var close = new Button { Content = new TextBlock { Text = "Close", Foreground = BrushOf("#111827"), FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                                 Background = Brushes.White, BorderBrush = BrushOf("#D1D5DB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                                 Padding = new Thickness(8, 10), HorizontalAlignment = HorizontalAlignment.Stretch };
        close.Click += state.OnCancelClicked;
        var editBtn = Solid("Edit", "#7C3AED");
        editBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        editBtn.HorizontalContentAlignment = HorizontalAlignment.Center;
        editBtn.Click += state.OnEditOpenClicked;
        // Two equal columns with an 8-pixel gutter hold the bottom Close and Edit buttons.
        var lower = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"), Margin = new Thickness(0, 12, 0, 0) };
        lower.Children.Add(close);
        Grid.SetColumn(editBtn, 2);
        lower.Children.Add(editBtn);
        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(actions);
        body.Children.Add(state.taskMenu);
        body.Children.Add(state.facts);
        body.Children.Add(state.note);
        body.Children.Add(lower);
        ShowSheet(body, 780, true);
        // Without a positive id there is nothing to fetch.
        if (state.AppointmentId < 1) return;
        // Not awaited, so the sheet is on screen before the load finishes.
        state.LoadAsync();
    }

    private async Task EmailAppt(JsonElement job)
    {
        // The appointment's customer is made sure of before the mail text is fetched, which
        // depends on it.
        await EnsureApptCustomer(JsonFields.I(job, "id"));
        var p = await Api.Get("/workorder/appt-mail?id=" + JsonFields.I(job, "id"));
        // This failure and the client failure below show the same message, and both return before
        // the sheet closes.
        if (!JsonFields.B(p, "ok")) { ShowError(Loc.Text("ZAkTyw==")); return; }
        var client = await Api.Client(JsonFields.I(p, "client_id"));
        if (!JsonFields.B(client, "ok")) { ShowError(Loc.Text("ZAkTyw==")); return; }
        // The sheet closes and the Email screen opens before any composer appears.
        CloseSheet();
        ShowScreen("Email");
        // The contact outcome is posted only for a client with an id of 1 or more.
        if (JsonFields.I(client, "id") >= 1)
        {
            var st = await Api.Post("/admin/appointments/discard", new { id = JsonFields.I(job, "id"), outcome = "contacted_notice" });
            // A notice of "sms" gets a short toast. Any other notice shows an info box with the
            // server's text below the message.
            if (S(st, "notice") == "sms") ToastOk(Loc.Text("NgItEC0sExQtLyYVMAH3+PEY")); else ShowInfo(Loc.Text("9YqM646CdFmtJQIzdjnQ1/kY") + "\n\n" + JsonFields.S(st, "text"));
        }
        int id = JsonFields.I(client, "id");
        // Contacts with an empty "to" are dropped, so every composer below has an address.
        var mailbox = JsonFields.Arr(client, "contacts").Where(c => S(c, "to") != "").ToList();
        // With no addressable contact, one composer still opens with a blank address and the
        // fetched subject and body.
        if (mailbox.Count == 0) await Messenger.Compose(id, "", Loc.Text("gQHRBNi7HNK2hdyGu9Y8"), null, Array.Empty<string>(), null, null, null, null, 0, false, false, S(p, "mail_subject"), S(p, "mail_body"));
        foreach (var contact in mailbox)
        {
            // One composer opens per contact, one after another, and each lists every address.
            // contact_id must be present and numeric, or GetProperty and GetInt64 throw.
            // Convert.ToInt32 throws OverflowException for a value outside int range.
            await Messenger.Compose(id, JsonFields.S(contact, "to"), JsonFields.S(contact, "bezeichnung"), null, mailbox.Select(x => JsonFields.S(x, "to")), null, null, null, null, Convert.ToInt32(contact.GetProperty("contact_id").GetInt64()), false, false, S(p, "mail_subject"), S(p, "mail_body"));
        }
    }

    private static string S(JsonElement e, string name) => JsonFields.S(e, name);

    private void ShowError(string message) => Toast(message, true);

    private void ToastOk(string message) => Foot("ok", message);

    private void ShowInfo(string message) => Foot("info", message);

    // The appointment must name a customer before its mail can be written.
    private async Task EnsureApptCustomer(int apptId)
    {
        var r = await _api.Call("appt_get", new Dictionary<string, object?> { ["id"] = apptId });
        if (JsonFields.I(JsonFields.O(r, "appointment"), "client_id") < 1)
            throw new InvalidOperationException("This appointment has no customer on file.");
    }

    // Opens the composer and finishes when it is closed, so several open one after another.
    internal Task ComposeAndWait(string to, string subject, string body)
    {
        OpenCompose(to, subject, body);
        if (_pop is not { IsOpen: true } pop) return Task.CompletedTask;
        var closed = new TaskCompletionSource();
        void OnClosed(object? sender, EventArgs e) { pop.Closed -= OnClosed; closed.TrySetResult(); }
        pop.Closed += OnClosed;
        return closed.Task;
    }
}

// A customer's mail composer on the main window, to one contact with the mail's subject and body;
// done when the composer closes. The app's composer takes nothing else, so the other arguments
// (contact name, every address, contact id and the unnamed ones) go unused.
internal static class Messenger
{
    public static Task Compose(int clientId, string to, string contactName, object? extra1, IEnumerable<string> addresses, object? extra2, object? extra3, object? extra4, object? extra5, int contactId, bool flag1, bool flag2, string subject, string body)
    {
        var main = (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;
        return main?.ComposeAndWait(to, subject, body) ?? Task.CompletedTask;
    }
}

// The code keeps these messages hidden on purpose; they are not decoded here, so each is shown as written.
internal static class Loc
{
    public static string Text(string key) => key;
}
