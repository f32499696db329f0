using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

// The desktop office. One window; screens swap in place.
public partial class MainWindow : Window
{
 private async Task DoLogin()
 {
  var tenant = (_tenantBox?.Text ?? "").Trim().ToLowerInvariant();
  var user = (_userBox?.Text ?? "").Trim();
  var pass = _passBox?.Text ?? "";
  if (tenant.Length == 0) throw new InvalidOperationException("Enter the company code.");
  if (user.Length == 0) throw new InvalidOperationException("Enter your username.");
  if (pass.Length == 0) throw new InvalidOperationException("Enter your password.");
  _api.Tenant = tenant;
  // Clears the cached legend so another company's entries are not reused after switching tenants.
  _legend.Clear();
  _legendReady = false;
  _legendTenant = "";
  var r = await _api.Call("login", new Dictionary<string, object?> { ["username"] = user, ["password"] = pass, ["tenant"] = _api.Tenant });
  _api.Token = JsonFields.S(r, "token");
  var t = JsonFields.S(r, "tenant");
  // A tenant returned by the server replaces the typed code.
  if (t.Length > 0) _api.Tenant = t;
  var u = r.TryGetProperty("user", out var uEl) ? uEl : default;
  var co = r.TryGetProperty("company", out var coEl) ? coEl : default;
  _userName = JsonFields.S(u, "name");
  if (_userName.Length == 0) _userName = JsonFields.S(u, "username");
  _userRole = JsonFields.S(u, "role");
  _canBackup = JsonFields.B(r, "can_backup");
  _companyName = JsonFields.S(co, "name");
  if (_companyName.Length == 0) _companyName = _api.Tenant;
  _companyZip = JsonFields.S(co, "zip");
  _companyPhone = JsonFields.S(co, "phone");
  _companyEmail = JsonFields.S(co, "email");
  _companyAddress = JsonFields.S(co, "address");
  // Empty parts are skipped, so city "Austin", state "TX" and no zip give "Austin, TX".
  _companyCity = string.Join(", ", new[] { JsonFields.S(co, "city"), JsonFields.S(co, "state"), _companyZip }.Where(s => s.Length > 0));
  ZipGeo.Office = _companyZip;
  _tz = JsonFields.S(co, "timezone");
  _today = JsonFields.S(co, "today");
  _dashDate = _today;
  _listDate = _today;
  _prefs.Tenant = _api.Tenant;
  _prefs.Username = (_saveUser?.IsChecked == true) ? user : "";
  _prefs.SaveUser = _saveUser?.IsChecked == true;
  _prefs.SavePassword = _savePass?.IsChecked == true;
  _prefs.Password = _prefs.SavePassword ? pass : "";
  // A missing or indeterminate checkbox counts as checked, so the company code is kept unless the
  // box is explicitly cleared.
  _prefs.SaveCompany = _saveCompany?.IsChecked != false;
  if (!_prefs.SaveCompany) _prefs.Tenant = "";
  _prefs.Save();
  _loginError = null;
  // If the shell cannot be built, the window returns to login before any timer is started.
  try { BuildShell(); }
  catch (Exception se) { BuildLogin("Could not open the office. " + se.Message); return; }
  await RefreshChrome();
  await ShowDashboard(_today);
  _clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
  _clock.Tick += (_, _) => UpdateClock();
  _clock.Start();
  _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
  _poll.Tick += (_, _) => RefreshChromeQuietly();
  _poll.Start();
  _hear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
  _hear.Tick += (_, _) => HearNotesQuietly();
  _hear.Start();
  StartLiveWatch();
  UpdateClock();
  ProbeUpdate();
  _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
  _updateTimer.Tick += (_, _) => ProbeUpdate();
  _updateTimer.Start();
 }
 // Pulls the server's live revision on a timer. A changed revision arrives through
 // _api.LiveSeen (OnApiLive), which refreshes the open screen.
 private void StartLiveWatch()
 {
  _liveTimer?.Stop();
  _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
  _liveTimer.Tick += async (_, _) => await PullLive();
  _liveTimer.Start();
 }
 // The signed-in office, in place of the sign-in view: the top bar across the window, the rail down
 // the left, the screen host beside it and the foot strip under both; over them the scrim and sheet
 // layers and the shared popups that sheets, cards and menus open in.
 private void BuildShell()
 {
  HideFloats();
  Root.Children.Clear();
  // These are filled by key as the pieces are built; a new sign-in starts them afresh, with no
  // screen open yet, so the first screen marks its rail button and tab on the new shell.
  _screen = "";
  _railBtns.Clear();
  _railLabels.Clear();
  _tabBtns.Clear();
  _footLog.Clear();
  Title = "WelriNex — " + _companyName + "   " + VersionTag();
  var handlers = new FooterHandlers { owner = this };
  var top = BuildTop();
  top.Height = BarH;
  Grid.SetColumnSpan(top, 2);
  // Rail: the office mark and name, then one button per area. The keys are the ones Mark lights.
  _brandInitials = new TextBlock { Text = Initials(_companyName.Length > 0 ? _companyName : "MV"), FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6"),
   HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsVisible = _tenantLogo == null };
  _brandLogo = new Image { Source = _tenantLogo, Stretch = Stretch.Uniform, IsVisible = _tenantLogo != null };
  _brandMark = new Border { Width = 40, Height = 40, Background = Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(2),
   HorizontalAlignment = HorizontalAlignment.Center, Child = new Grid { Children = { _brandInitials, _brandLogo } } };
  _companyText = new TextBlock { Text = Short(_companyName, 18), FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#E5E7EB"),
   MaxWidth = 68, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
  var head = new StackPanel { Spacing = 4, Margin = new Thickness(0, 10, 0, 8), Children = { _brandMark, _companyText } };
  var buttons = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
  void RailButton(string key, int icon, string label, string screen)
  {
   var text = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#E5E7EB"), HorizontalAlignment = HorizontalAlignment.Center };
   var b = new Button
   {
    Classes = { "flat", "rail" }, Width = 66, MinHeight = 36, Padding = new Thickness(2, 5), Background = Brushes.Transparent,
    HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
    Content = new StackPanel { Spacing = 2, Children = { new TextBlock { Text = Ico(icon), FontFamily = IconFont, FontSize = 18, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center }, text } },
   };
   ToolTip.SetTip(b, label);
   // Extras opens its own menu beside the rail; every other button opens its screen.
   if (key == "extras") { _extrasBtn = b; b.Click += handlers.HandleExtrasClick; }
   else b.Click += new RailButtonScope { owner = this, screen = screen }.HandleClick;
   _railBtns[key] = b;
   _railLabels.Add(text);
   buttons.Children.Add(b);
  }
  RailButton("dash", 0xE80F, "Dashboard", "dashboard");
  RailButton("mail", 0xE715, "Mail", "mail");
  RailButton("appts", 0xE787, "Appointments", "appointments");
  RailButton("bookings", 0xE8F4, "Bookings", "bookings");
  RailButton("clients", 0xE716, "Clients", "clients");
  RailButton("sales", 0xE8D4, "Sales", "sales");
  RailButton("collect", 0xE8C7, "Collections", "collections");
  RailButton("accounting", 0xE8EF, "Accounting", "accounting");
  RailButton("staff", 0xE77B, "Staff", "staff");
  RailButton("reports", 0xE9D2, "Reports", "reports");
  RailButton("quality", 0xE734, "Quality", "quality");
  RailButton("extras", 0xE712, "Extras", "");
  RailButton("settings", 0xE713, "Settings", "settings");
  RailButton("help", 0xE897, "Help", "help");
  _rail = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
  var railScroll = new ScrollViewer { Content = buttons, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
  Grid.SetRow(railScroll, 1);
  _rail.Children.Add(head);
  _rail.Children.Add(railScroll);
  _rail.SizeChanged += handlers.FitRailOnResize;
  _side = new Border { Width = 76, Background = BrushOf("#1F2937"), Child = _rail };
  Grid.SetRow(_side, 1);
  // The screens mount here (Mount, RenderDashboard).
  _host = new Grid { Margin = new Thickness(12, 10, 12, 0) };
  Grid.SetRow(_host, 1);
  Grid.SetColumn(_host, 1);
  // Foot strip: who is signed in on the left, the note chips (Foot) in the middle, Log out on the
  // right, and the thin busy bar along its top edge.
  _status = new TextBlock { Text = SignedLine(), FontSize = 12, Foreground = BrushOf("#374151"), VerticalAlignment = VerticalAlignment.Center,
   Margin = new Thickness(12, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
  // Laid out from the right (Foot adds the newest first), so when the chips outgrow the strip it is
  // the oldest ones on the left that are cut off.
  _footStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, FlowDirection = FlowDirection.RightToLeft };
  _footNote = new Border { Child = _footStrip, ClipToBounds = true, IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
  var logout = new Button { Classes = { "quiet" }, Content = "Log out", FontSize = 12, Margin = new Thickness(8, 3, 12, 3), VerticalAlignment = VerticalAlignment.Center };
  logout.Click += handlers.HandleLogoutClick;
  _busyBar = new Border { Height = 3, Background = BrushOf("#6D28D9"), VerticalAlignment = VerticalAlignment.Top, IsVisible = false };
  _footGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), MinHeight = 34, Background = BrushOf("#E5E7EB") };
  Grid.SetColumn(_footNote, 1);
  Grid.SetColumn(logout, 2);
  Grid.SetColumnSpan(_busyBar, 3);
  _footGrid.Children.Add(_status);
  _footGrid.Children.Add(_footNote);
  _footGrid.Children.Add(logout);
  _footGrid.Children.Add(_busyBar);
  handlers.footGrid = _footGrid;
  _footGrid.SizeChanged += handlers.FitFootOnResize;
  Grid.SetRow(_footGrid, 2);
  Grid.SetColumnSpan(_footGrid, 2);
  var shell = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), ColumnDefinitions = new ColumnDefinitions("Auto,*") };
  shell.Children.Add(top);
  shell.Children.Add(_side);
  shell.Children.Add(_host);
  shell.Children.Add(_footGrid);
  // Minimized float windows park in the top bar's band, which moves with the window size.
  shell.SizeChanged += handlers.ParkMinisOnResize;
  Root.Children.Add(shell);
  // Above the float windows (ZIndex 70): the scrim layer ShowSheet and the cards paint into (ClosePop
  // restores this scrim), and the sheet layer PhoneSheets and the day sheets use. The sheet layer has
  // no background, so while empty it lets every press through (PhoneSheets only adds to it).
  _overlay = new Grid { IsVisible = false, ZIndex = 90, Background = new SolidColorBrush(Color.Parse("#66000000")) };
  _sheets = new Grid { ZIndex = 95 };
  // The shared popup (cards, menus) and the hover card beside list rows. The hover card opens and
  // closes on pointer enter and leave, so light dismiss is off, as on ChartTip: a light-dismiss
  // popup opened on a hover drew black on X11.
  _pop = new Popup { IsLightDismissEnabled = true, PlacementTarget = this };
  _fly = new Popup { IsLightDismissEnabled = false, Placement = PlacementMode.Right };
  Root.Children.Add(_overlay);
  Root.Children.Add(_sheets);
  Root.Children.Add(_pop);
  Root.Children.Add(_fly);
 }
 // Each rail button is about 52 px with its label and 38 without; when the rail is too short for all
 // of them with labels (or the rail is set collapsed), the labels go and the icons stay.
 private void FitRail()
 {
  if (_rail == null || _railLabels.Count == 0) return;
  var head = _rail.Children.Count > 0 ? _rail.Children[0].Bounds.Height : 0;
  bool show = !_collapsed && _rail.Bounds.Height - head >= _railBtns.Count * 52;
  foreach (var t in _railLabels) t.IsVisible = show;
 }
 private async Task DoLogout()
 {
  // Server errors are ignored so the local sign-out always completes.
  try { await _api.Call("logout"); } catch { }
  _api.Token = "";
  _legend.Clear(); _legendReady = false; _legendTenant = "";
  StopTimers();
  ClosePop();
  BuildLogin("Signed out.");
 }
 // Saves one generated PDF and shows it for printing; with print off it goes to the PDF viewer instead.
 private async Task PrintSaved(string b64, string file, bool print = true, string? job = null, string? note = null)
 {
  if (b64.Length == 0) throw new InvalidOperationException("No file came back.");
  if (file.Length == 0) file = "document.pdf";
  // Keeps only letters, digits, '-', '.' and '_', so "Invoice 12/3.pdf" becomes "Invoice123.pdf"
  // and path separators cannot leave the temp folder.
  var safe = new string(file.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_').ToArray());
  if (safe.Length == 0) safe = "document.pdf";
  if (!print)
  {
   await OpenServerPdf(b64, file);
   return;
  }
  // The same name reuses one temp path, overwriting the earlier copy.
  var path = Path.Combine(Path.GetTempPath(), "print-" + safe);
  await System.IO.File.WriteAllBytesAsync(path, Convert.FromBase64String(b64));
  ShowPdfPrint(path, job, note);
 }
}
