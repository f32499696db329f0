/*
 * Sets up the main window and its sign-in screen. The constructor gives every field a starting
 * value, applies a saved window place handed over by UpdateScreenNote, loads the logo and icon,
 * and draws the sign-in form. When the window opens, OnOpenedPlace tells the updater and Program
 * that the UI is up, then moves the restored position onto the screen that overlaps the saved
 * screen most. BuildLogin clears Root and drops the office shell. LoginForm then creates the
 * company code, username and password boxes that OnSignupReturn fills before it starts DoLogin
 * through Guard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each field gets a value before InitializeComponent and BuildLogin run, so the sign-in screen
    /// and any early handler find strings and collections set rather than null.
    /// </summary>
    public MainWindow()
    {
        _staffMonth = "";
        _collSort = "date";
        _collBucket = "all";
        _dspDepart = "8:00 AM";
        _bookStatus = "pending";
        _invBackKind = "";
        _invBackTab = "";
        _invBackScreen = "";
        _woBackKind = "";
        _woBackTab = "";
        _woBackScreen = "";
        _legend = new List<(string, string)>();
        _legendTenant = "";
        _clientQuery = "";
        _clientStatus = "";
        _clientStaff = "";
        _clientKind = "";
        _clientPage = 1;
        _clientPicked = new HashSet<int>();
        _clientMails = new Dictionary<int, string>();
        _clientTypes = new List<string>();
        _clientSources = new List<string>();
        _ceMail = true;
        _ceSms = true;
        _ceKeep = true;
        _cePortalEmail = "";
        _cePortalPass = "";
        _ccView = "active";
        _categoryFilter = "";
        _ccTown = "";
        _ccQuery = "";
        _ccTypeKeys = new List<string>();
        _ccTownKeys = new List<string>();
        // These five keys are the fixed status views, in the order they are listed.
        _ccStatusKeys = new List<string> { "active", "open", "called", "moved", "deleted" };
        _dspHash = "";
        _dspSteps = new List<string>();
        _estClientName = "";
        _estBackScreen = "";
        _floatWins = new Dictionary<string, FloatWin>();
        _smsPhotos = new Dictionary<string, byte[]>();
        _smsPhotoLoads = new Dictionary<string, Task<byte[]>>();
        _giftRows = new List<JsonElement>();
        _giftPick = -1;
        _giftQuery = "";
        _updateChannel = "";
        _updateUrl = "";
        _updaterUrl = "https://downloads.example/mw-updater.apk";
        _updaterCode = 1;
        _updateBuilt = "";
        _updateNotes = "";
        _updateLog = new List<(string, string, string[])>();
        _updateCheckedUtc = DateTime.MinValue;
        _calMode = "week";
        _calFp = "";
        _calFpKey = "";
        // The week cache and its pending loads compare keys ordinally, so two keys that differ
        // only in letter case are separate entries.
        _weekMem = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        _weekOrder = new List<string>();
        _weekTasks = new Dictionary<string, Task<JsonElement>>(StringComparer.Ordinal);
        _flashYmd = "";
        _calPin = "";
        _calQuery = "";
        _provFilter = "";
        calPixelsPerHour = 58;
        _calWxHours = new Dictionary<string, JsonElement>();
        _calWxHourBusy = new HashSet<string>();
        // Live revision keys ignore letter case, unlike the week cache above.
        _liveRev = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        _livePending = "";
        _mailFolder = "inbox";
        _mailIdentity = "";
        _mailQuery = "";
        _mailSplit = 220;
        _mailPick = new HashSet<int>();
        _mailFolders = new List<JsonElement>();
        _api = new MvApi();
        // Preferences are loaded here because LoginForm later reads the saved tenant, username and
        // password from them.
        _prefs = UiPrefs.Load();
        _revMonths = 6;
        _screen = "";
        _query = "";
        _dashDate = "";
        _listDate = "";
        _banner = "";
        _reportSlug = "";
        _reportRange = "6";
        _today = "";
        _tz = "America/Detroit";
        _userName = "";
        _userRole = "";
        _companyName = "";
        _companyZip = "";
        _serviceCatalog = new List<string>();
        _popularServices = new List<string>();
        _companyPhone = "";
        _companyEmail = "";
        _companyAddress = "";
        _companyCity = "";
        _calMonth = "";
        _calWeek = "";
        _clientLetter = "";
        _stickies = new List<JsonElement>();
        _sigHello = "";
        _sigKpi = "";
        _sigAppt = "";
        _sigChart = "";
        _sigUnpaid = "";
        _sigBook = "";
        _sigRecent = "";
        _sigApproved = "";
        _sigPhone = "";
        _footLog = new List<(string, string)>();
        _railBtns = new Dictionary<string, Button>();
        _tabBtns = new Dictionary<string, Button>();
        _railLabels = new List<TextBlock>();
        _logoB64 = "";
        _colonLit = true;
        _officePick = -1;
        _officeScreen = "";
        _qFrom = "";
        _qTo = "";
        _sysSort = "cpu";
        _coreHist = new Dictionary<string, List<double>>();
        _deskPick = -1;
        _deskScreen = "";
        _deskSel = new HashSet<int>();
        _payTake = 40;
        _bookFlash = "";
        _booksTab = "overview";
        _booksPage = 1;
        _booksFilter = "all";
        _booksQ = "";
        _booksFrom = "";
        _booksTo = "";
        _booksShownFrom = "";
        _booksShownTo = "";
        _booksRegister = "bank";
        _booksFlash = "";
        _crZip = "";
        researchQuery = "house cleaning";
        _crArea = "";
        ownCompanyName = "";
        radiusMiles = 20;
        _crLimit = 20;
        _crSort = "overall";
        _crDir = "desc";
        _crRows = new List<JsonElement>();
        _revOnly = "";
        _revName = "";
        _revCycleSites = new List<int>();
        _revCycleTpl = "review-20-off";
        _revQuery = "";
        _revSitePicks = new List<(int, CheckBox)>();
        _revPicks = new List<(string, CheckBox, bool)>();
        _sqlQIndex = new Dictionary<string, JsonElement>();
        // A value of -1 means nothing is picked, the same as with _giftPick, _officePick and
        // _deskPick.
        _stickyShown = -1;

        // This must run before BuildLogin, which clears and fills Root.
        InitializeComponent();
        // When Take returns null, the window keeps its default start-up placement and
        // OnOpenedPlace returns early.
        _updatePlace = UpdateScreenNote.Take();
        if (_updatePlace is not null)
        {
            // Manual placement is needed for Position to take effect. A saved width or height
            // below the window minimum is ignored, and the default size is kept.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(_updatePlace.X, _updatePlace.Y);
            if (_updatePlace.W >= MinWidth) Width = _updatePlace.W;
            if (_updatePlace.H >= MinHeight) Height = _updatePlace.H;
        }
        // The list of screens is only checked after the window has opened, so the correction onto
        // a real screen happens in OnOpenedPlace.
        Opened += OnOpenedPlace;
        _api.LiveSeen += OnApiLive;
        _collapsed = _prefs.Collapsed;
        LoadLogo();
        // A null error leaves the error box hidden on the first sign-in screen.
        BuildLogin(null);
        SignupReturn.Arrived += OnSignupReturn;
        // A signup that came in before this handler was subscribed is waiting in Pending. It is
        // replayed here, and OnSignupReturn clears Pending.
        if (SignupReturn.Pending is not null) OnSignupReturn(SignupReturn.Pending);
        Program.TakeSignupUrl();
    }

    /// <summary>Tells the updater this window is visible.</summary>
    void SignalUpdaterReady() => Program.TellUpdaterReady();

    // ----- relaunch position -----
    //
    // The saved place is moved onto the screen that overlaps the saved screen most; when no screen
    // overlaps and the saved point is off every screen, the window is centred instead.
    void OnOpenedPlace(object? sender, EventArgs e)
    {
        SignalUpdaterReady();
        // The window is published and up: from here UI-thread faults go to the crash file, and a
        // second launch that came during start-up raises it now.
        Program.HookUi();
        Program.MarkUiReady();
        // The handler removes itself, so the ready signals and the placement run only once per
        // window.
        Opened -= OnOpenedPlace;
        var place = _updatePlace;
        // The place is cleared so it is used only once.
        _updatePlace = null;
        if (place is null) return;
        try
        {
            var screens = Screens?.All;
            // The correction needs at least one screen and a saved screen with a positive size.
            // Otherwise only the maximized flag below is applied.
            if (screens is { Count: > 0 } && place.SW > 0 && place.SH > 0)
            {
                Screen? best = null;
                int bestArea = 0;
                var saved = new PixelRect(place.SX, place.SY, place.SW, place.SH);
                foreach (var screen in screens)
                {
                    // For example, if the saved screen and a candidate screen have the same 1920
                    // by 1080 bounds, the overlap is 2073600. A screen placed beside the saved one
                    // gives 0 and is never picked.
                    int area = OverlapArea(saved, screen.Bounds);
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = screen;
                    }
                }
                if (best is not null && bestArea > 0)
                    Position = new PixelPoint(place.X + best.Bounds.X - place.SX, place.Y + best.Bounds.Y - place.SY);
                else if (Screens?.ScreenFromPoint(new PixelPoint(place.X + 80, place.Y + 80)) is null)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    WindowState = WindowState.Normal;
                    // If the primary screen is unknown, the first listed screen is used instead.
                    var target = Screens?.Primary ?? screens[0];
                    var work = target.WorkingArea;
                    // ClientSize is in device-independent units, so it is scaled to pixels before
                    // centring. For example, a working area 1920 wide with a client width of 1000
                    // at scale 1.5 gives X equal to work.X plus 210.
                    Position = new PixelPoint(work.X + (work.Width - (int)(ClientSize.Width * target.Scaling)) / 2,
                        work.Y + (work.Height - (int)(ClientSize.Height * target.Scaling)) / 2);
                    // The early return means a centred window stays Normal, even if it was saved
                    // maximized.
                    return;
                }
            }
            // Reached after moving onto the best screen, when the saved point is already on a
            // screen, or when no usable saved screen size exists.
            if (place.Max)
                WindowState = WindowState.Maximized;
        }
        catch { /* a place restored by hand never blocks the window from opening */ }
    }

    /// <summary>
    /// Returns 0 when the rectangles only touch or are apart. For example, (0,0,100,100) and
    /// (50,50,100,100) give left 50, top 50, right 100 and bottom 100, so the area is 2500.
    /// </summary>
    static int OverlapArea(PixelRect a, PixelRect b)
    {
        int left = Math.Max(a.X, b.X);
        int top = Math.Max(a.Y, b.Y);
        int right = Math.Min(a.X + a.Width, b.X + b.Width);
        int bottom = Math.Min(a.Y + a.Height, b.Y + b.Height);
        int w = right - left;
        int h = bottom - top;
        return w > 0 && h > 0 ? w * h : 0;
    }

    /// <summary>The app's own logo, then the window icon.</summary>
    void LoadLogo()
    {
        // The asset is copied into a rewound memory stream and the bitmap is built from that copy.
        // Any failure leaves _logo unset.
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://WelriNex/Assets/mwlogo.jpg"));
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            _logo = new Bitmap(copy);
        }
        catch { }
        // This is a separate try, so a missing logo does not stop the window icon from loading.
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://WelriNex/Assets/welrinex.png"));
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            Icon = new WindowIcon(copy);
        }
        catch { }
    }

    // ----- brushes -----
    static IBrush BrushOf(string hex)
    {
        // Empty text falls back to black. The cache is keyed by the exact text, so two spellings
        // of one colour get separate entries. Text that Color.Parse rejects throws, and nothing is
        // cached for it.
        if (string.IsNullOrEmpty(hex)) hex = "#000000";
        if (_brushCache.TryGetValue(hex, out var brush)) return brush;
        var solid = new SolidColorBrush(Color.Parse(hex));
        _brushCache[hex] = solid;
        return solid;
    }

    // ----- formatting helpers -----
    static string Ico(int cp) => char.ConvertFromUtf32(cp);

    /// <summary>
    /// A fixed en-US culture gives a dollar sign and comma grouping on any machine. Money0 rounds
    /// to whole dollars.
    /// </summary>
    static string Money(double n) => n.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
    static string Money0(double n) => n.ToString("C0", System.Globalization.CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Keeps only the digits and drops a leading 1 from an 11-digit number. For example,
    /// 1-555-123-4567 becomes (555) 123-4567. Any other digit count returns the input unchanged.
    /// </summary>
    static string Phone(string raw)
    {
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length == 11 && digits[0] == '1') digits = digits.Substring(1);
        if (digits.Length != 10) return raw;
        return $"({digits.Substring(0, 3)}) {digits.Substring(3, 3)}-{digits.Substring(6)}";
    }

    /// <summary>
    /// Checking the last two digits first makes 11, 12, 13 and 111 take "th", while 21 takes "st"
    /// and 102 takes "nd".
    /// </summary>
    static string OrdinalSuffix(int d)
    {
        if (d % 100 is 11 or 12 or 13) return "th";
        return (d % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
    }

    /// <summary>
    /// Tries the configured zone, then fixed Eastern ids in both the IANA and Windows styles,
    /// skipping blank ids and any id the system cannot find. It falls back to the local zone.
    /// </summary>
    TimeZoneInfo Zone()
    {
        foreach (var id in new[] { _tz, "America/Detroit", "US/Eastern", "Eastern Standard Time" })
            if (!string.IsNullOrWhiteSpace(id))
                try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch { }
        return TimeZoneInfo.Local;
    }

    /// <summary>Stops the background timers.</summary>
    void StopTimers()
    {
        // Each timer may be null, so the null-conditional calls let this run on the sign-in screen
        // as well as from the office.
        _clock?.Stop();
        _poll?.Stop();
        _hear?.Stop();
        _liveTimer?.Stop();
        _updateTimer?.Stop();
    }

    /// <summary>Opens a link in the default browser.</summary>
    static void OpenBrowser(string url)
    {
        try
        {
            // Shell execution lets the operating system open the link with its default handler.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure is rethrown with a readable message. The original exception is not
            // attached as the inner exception.
            throw new InvalidOperationException("Could not open the link. " + ex.Message);
        }
    }

    /// <summary>Shows a secondary window without blocking.</summary>
    void Pop(Window win) => win.Show(this);

    /// <summary>Shows a secondary window modally and waits for it to close.</summary>
    Task PopDialog(Window win) => win.ShowDialog(this);

    // ----- sign in -----
    void BuildLogin(string? error)
    {
        // Timers are stopped first, so no background timer keeps running behind the sign-in
        // screen.
        StopTimers();
        Title = "WelriNex — Sign in   " + VersionTag();
        // LoginForm runs here, replacing the text box fields before Root is cleared. PillH serves
        // as the vertical padding.
        var card = new Border
        {
            Width = 420,
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(28, PillH),
            BoxShadow = BoxShadows.Parse("0 18 40 0 #33000000"),
            Child = LoginForm(error)
        };
        HideFloats();
        Root.Children.Clear();
        // The office shell went with it: until the next sign-in builds one, messages come here
        // (Toast) and screen loads that finish late have nowhere to mount.
        _host = null;
        // The gradient runs diagonally from the top-left corner to the bottom-right corner.
        var wash = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        wash.GradientStops.Add(new GradientStop(Color.Parse("#374151"), 0));
        wash.GradientStops.Add(new GradientStop(Color.Parse("#1F2937"), 1));
        var column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 14
        };
        // PillH is also the size of the mark beside the name.
        column.Children.Add(BrandRow(28, "WelriNex", PillH));
        column.Children.Add(new TextBlock
        {
            Text = "Staff office",
            Foreground = BrushOf("#E5E7EB"),
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 13,
            Margin = new Thickness(0, -8, 0, 4)
        });
        column.Children.Add(card);
        var holder = new Panel();
        holder.Children.Add(column);
        // One border with the gradient fills Root, and the column inside it is centred both ways.
        Root.Children.Add(new Border { Background = wash, Child = holder });
    }

    Control LoginForm(string? error)
    {
        // The state object holds the reveal flag and the Show button, and provides the click and
        // key handlers. The owner reference lets those handlers reach this window.
        var state = new LoginFormState();
        state.owner = this;
        // Fields are prefilled from saved preferences. The password is filled only when saving it
        // was enabled.
        _tenantBox = Field("Company code", _prefs.Tenant);
        _userBox = Field("Username", _prefs.Username);
        _passBox = Field("Password", _prefs.SavePassword ? _prefs.Password : "");
        // Masked at first; TogglePassword uses the revealed flag to switch between masked and
        // shown.
        _passBox.PasswordChar = '●';
        state.revealed = false;

        var eye = new Button
        {
            Width = 72,
            Height = CalSlot,
            Margin = new Thickness(6, 0, 0, 0),
            Background = BrushOf("#EDE9FE"),
            BorderBrush = BrushOf("#6D28D9"),
            BorderThickness = new Thickness(1.5),
            Foreground = BrushOf("#5B21B6"),
            Content = new TextBlock
            {
                Text = "Show",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#5B21B6"),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        eye.Classes.Add("flat");
        state.Eye = eye;
        state.Eye.Click += state.TogglePassword;
        var passRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(state.Eye, 1);
        passRow.Children.Add(_passBox);
        passRow.Children.Add(state.Eye);

        // The box starts checked if either the username or the password was saved before.
        bool remember = _prefs.SaveUser || _prefs.SavePassword;
        var save = new CheckBox
        {
            Content = "Save credentials on this computer",
            IsChecked = remember,
            Foreground = BrushOf("#111827"),
            FontSize = 13
        };
        // One checkbox backs all three saved settings, so they always carry the same choice.
        _saveUser = save;
        _savePass = save;
        _saveCompany = save;

        var forgot = new Button
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0),
            Content = new TextBlock
            {
                Text = "Forgot password?",
                Foreground = BrushOf("#6D28D9"),
                FontSize = 12,
                TextDecorations = TextDecorations.Underline
            }
        };
        forgot.Classes.Add("flat");
        forgot.Click += state.OpenForgotPassword;

        _loginError = new TextBlock
        {
            Text = error ?? "",
            Foreground = BrushOf("#9F1239"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        var errorBox = new Border
        {
            Background = BrushOf("#FFF1F2"),
            BorderBrush = BrushOf("#FB7185"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8),
            IsVisible = !string.IsNullOrEmpty(error),
            Child = _loginError
        };
        // The text block itself stays visible. Whether the message shows is decided by errorBox,
        // which is visible only when an error was passed in.
        _loginError.IsVisible = true;

        var signIn = new Button
        {
            Content = "Sign in",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontSize = 14,
            Padding = new Thickness(12, 10)
        };
        signIn.Classes.Add("solid");
        // Clicking the button and the key handlers on the password and username boxes all route
        // into the state object.
        signIn.Click += state.HandleLogin;
        _passBox.KeyDown += state.HandleKeyDown;
        _userBox.KeyDown += state.HandleKeyUp;

        var signupText = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
        // Two runs give one button a plain prompt followed by an underlined call to action.
        signupText.Inlines!.Add(new Run("New to WelriNex?  ")
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = BrushOf("#4C1D95")
        });
        signupText.Inlines.Add(new Run("Click to get started")
        {
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#6D28D9"),
            TextDecorations = TextDecorations.Underline
        });
        var signup = new Button
        {
            Background = BrushOf("#FAF5FF"),
            BorderBrush = BrushOf("#C4B5FD"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(16, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = signupText
        };
        signup.Classes.Add("quiet");
        signup.Click += state.OpenSignup;

        // Children are added in display order, so the signup button sits above the fields and the
        // sign-in button comes last.
        var form = new StackPanel { Spacing = 10 };
        form.Children.Add(new TextBlock { Text = "Sign in", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        form.Children.Add(new TextBlock
        {
            Text = "Use your company code, such as brightspark, pridania, or dev. MW Developers is dev.",
            FontSize = 12,
            Foreground = BrushOf("#6B7280"),
            TextWrapping = TextWrapping.Wrap
        });
        form.Children.Add(signup);
        form.Children.Add(Label("Company code"));
        form.Children.Add(_tenantBox);
        form.Children.Add(Label("Username"));
        form.Children.Add(_userBox);
        form.Children.Add(Label("Password"));
        form.Children.Add(passRow);
        form.Children.Add(new Border
        {
            Background = BrushOf("#F5F3FF"),
            BorderBrush = BrushOf("#1E293B"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8),
            Child = save
        });
        form.Children.Add(forgot);
        form.Children.Add(errorBox);
        form.Children.Add(signIn);
        return form;
    }

    /// <summary>The app mark beside the name, centred, as the sign-in screen shows it.</summary>
    static Control BrandRow(double fontSize, string text, double markSize) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
        Spacing = 10,
        Children =
        {
            new MvMark { Width = markSize, Height = markSize, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>
    /// A finished web signup hands back the new login: it is put in the sign-in form and signed in
    /// at once. The empty record is the failed-redemption signal.
    /// </summary>
    void OnSignupReturn(SignupReturn.Creds creds)
    {
        // Taken once, so the same login is not replayed by a later window or wake.
        SignupReturn.Pending = null;
        // A signed-in office stays as it is.
        if (_api.Token.Length > 0) return;
        // An empty email or password is the failed-redemption signal. The message is shown and the
        // fields are left as they are.
        if (creds.Email.Length == 0 || creds.Password.Length == 0)
        {
            ShowLoginFault("The signup link could not be used. Sign in with the details from your welcome e-mail.");
            return;
        }
        // The boxes exist only after LoginForm has run, so without them the login is not filled
        // in.
        if (_tenantBox == null || _userBox == null || _passBox == null) return;
        _tenantBox.Text = creds.Tenant;
        _userBox.Text = creds.Email;
        _passBox.Text = creds.Password;
        // The login task is discarded, and Guard wraps DoLogin while it runs on its own.
        _ = Guard(DoLogin);
    }
}
