/*
 * Drives a staff availability picker, a weekly staff schedule with PDF export, and the cold-call
 * buttons and dialog hooks of the main window. Small state classes each hold one part of the
 * screen and a link back to MainWindow. In the availability picker, DayCell buttons toggle days in
 * a selection that AvailabilitySaver shares and then sends in one call. ScheduleState keeps the
 * shown week, a load counter and the last loaded result, and the export draws from that result.
 * The cold-call classes pass chip clicks, lead opens, dialog buttons and session release to
 * MainWindow methods, mostly through Guard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
private sealed partial class AvailabilitySaver
{
public MainWindow Owner = null!;
public int id;
public string name = "";
/// <summary>
/// Holds the days clicked so far as yyyy-MM-dd strings, the same form as the keys of off, which
/// maps each day already off to its reason_type.
/// </summary>
public HashSet<string> picked = new();
public Dictionary<string, string> off = new();
public ComboBox reason = null!;
public TextBox note = null!;
internal async Task MarkOffAsync()
{
// An empty selection throws before anything is sent to the server.
if (picked.Count == 0) throw new InvalidOperationException("Click the days first.");
// With no reason selected it sends "personal", and a null note goes as an empty string.
await Owner._api.Call("staff", new Dictionary<string, object?> { ["op"] = "availability_set", ["id"] = id, ["dates"] = picked.ToArray(), ["available"] = false, ["reason_type"] = reason.SelectedItem as string ?? "personal", ["reason_note"] = note.Text ?? "" });
Owner.ClosePop();
// Reopening loads the schedule again and builds a new saver, so the colours follow the server and
// the selection starts empty.
await Owner.OpenStaffAvailability(id, name);
}
internal async Task MarkFreeAsync()
{
if (picked.Count == 0) throw new InvalidOperationException("Click the days first.");
// Marking days free again sends no reason fields.
await Owner._api.Call("staff", new Dictionary<string, object?> { ["op"] = "availability_set", ["id"] = id, ["dates"] = picked.ToArray(), ["available"] = true });
Owner.ClosePop();
await Owner.OpenStaffAvailability(id, name);
}
}
// Five weeks from today as day buttons: red days are already off, green are free. Picked days
// are marked off (with a reason) or free again in one call.
private async Task OpenStaffAvailability(int id, string name)
{
var from = DateTime.Today;
// From today through today plus 34 days is 35 days, which fills the five rows of seven buttons
// built below.
var data = await _api.Call("staff", new Dictionary<string, object?> { ["op"] = "schedule", ["id"] = id, ["from"] = from.ToString("yyyy-MM-dd"), ["to"] = from.AddDays(34).ToString("yyyy-MM-dd") });
var saver = new AvailabilitySaver { Owner = this, id = id, name = name };
foreach (var o in JsonFields.List(data, "time_off"))
if (DateTime.TryParse(JsonFields.S(o, "date"), out var d)) saver.off[d.ToString("yyyy-MM-dd")] = JsonFields.S(o, "reason_type");
// The first column is today, not a fixed weekday, so a column does not keep the same weekday from
// week to week.
var days = new Avalonia.Controls.Primitives.UniformGrid { Columns = 7 };
for (int i = 0; i < 35; i++)
{
var d = from.AddDays(i);
var cell = new DayCell { Owner = saver, day = d.ToString("yyyy-MM-dd") };
cell.dayButton = new Button { Content = d.ToString("ddd d MMM"), FontSize = 11, Margin = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Stretch, BorderThickness = new Thickness(2), Background = BrushOf(saver.off.ContainsKey(cell.day) ? "#FEE2E2" : "#ECFDF5"), BorderBrush = BrushOf(saver.off.ContainsKey(cell.day) ? "#FCA5A5" : "#6EE7B7") };
cell.dayButton.Click += cell.OnDayClicked;
days.Children.Add(cell.dayButton);
}
saver.reason = new ComboBox { ItemsSource = new[] { "personal", "vacation", "sick", "other" }, SelectedIndex = 0, Width = 160 };
saver.note = new TextBox { Watermark = "Note (optional)", Width = 260 };
var body = new StackPanel { Spacing = 10 };
body.Children.Add(new TextBlock { Text = "Click the days, then mark them off or available.", FontSize = 13, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
body.Children.Add(days);
body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { saver.reason, saver.note } });
body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { DeskBtn("Mark off", "#BE123C", saver.MarkOffAsync), DeskBtn("Mark available", "#047857", saver.MarkFreeAsync) } });
ShowCard("Availability — " + name, body, 640);
}
private sealed class DayCell
{
public string day = "";
public Button dayButton = null!;
public AvailabilitySaver Owner = null!;
internal void OnDayClicked(object? sender, RoutedEventArgs e)
{
// HashSet.Add returns false when the day is already in the set, so a second click removes it and
// the button works as a toggle.
if (!Owner.picked.Add(day)) Owner.picked.Remove(day);
// A picked day gets a purple border, and unpicking it brings back the red or green border of its
// off status.
dayButton.BorderBrush = Owner.picked.Contains(day) ? BrushOf("#7C3AED") : BrushOf(Owner.off.ContainsKey(day) ? "#FCA5A5" : "#6EE7B7");
}
}
private sealed class ScheduleState
{
public MainWindow Owner = null!;
public DateTime start;
public int epoch;
public TextBlock rangeBlock = null!;
public bool snapOk;
public StackPanel week = null!;
public int staffId;
public string staffName = "";
public TextBlock nameBlock = null!;
public JsonElement snap;
public DateTime snapFrom;
internal void ExportPdf()
{
Owner.Guard(ExportPdfAsync);
}
internal void GoToPreviousWeek()
{
start = start.AddDays(-7);
_ = LoadWeekAsync();
}
internal void GoToNextWeek()
{
start = start.AddDays(7);
_ = LoadWeekAsync();
}
internal void GoToToday(object? sender, RoutedEventArgs e)
{
e.Handled = true;
start = DateTime.Today.Date;
_ = LoadWeekAsync();
}
internal async Task LoadWeekAsync()
{
// Each load takes a new epoch number. After the await, a result or error from an older load is
// dropped, so quick week paging never paints a stale week.
int loadEpoch = ++epoch;
var f = start.Date;
var t = f.AddDays(6);
rangeBlock.Text = ScheduleRange(f, t);
// Cleared while loading so the export refuses to run until this week has arrived.
snapOk = false;
week.Children.Clear();
week.Children.Add(new TextBlock { Text = "Loading the week…", FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), Margin = new Thickness(4, 8, 4, 0) });
try
{
var result = await Owner._api.Call("staff", new Dictionary<string, object?> { ["op"] = "schedule", ["id"] = staffId, ["from"] = f.ToString("yyyy-MM-dd"), ["to"] = t.ToString("yyyy-MM-dd") });
if (loadEpoch != epoch) return;
var nm = JsonFields.S(result, "name");
// The shown name changes only when the server returns a non-empty one.
if (nm.Length > 0)
{
staffName = nm.Trim();
nameBlock.Text = staffName;
}
snap = result;
snapFrom = f;
snapOk = true;
Owner.PaintWeek(week, f, result);
}
catch (Exception ex)
{
if (loadEpoch != epoch) return;
week.Children.Clear();
week.Children.Add(new TextBlock { Text = ex.Message.Length > 0 ? ex.Message : "Could not load the schedule.", FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#B91C1C"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 8, 4, 0) });
}
}
internal async Task ExportPdfAsync()
{
// Export uses snap and snapFrom, the last week that loaded in full, and not start.
if (!snapOk) throw new InvalidOperationException("The week is still loading.");
var f = snapFrom.Date;
var pages = Owner.SchedulePages(staffName, f, snap);
var raw = new List<(byte[] jpeg, int w, int h)>();
foreach (var card in pages)
{
// Pixel size is the card's size rounded up, never below 1 by 1.
int w = Math.Max(1, (int)Math.Ceiling(card.Width)), h = Math.Max(1, (int)Math.Ceiling(card.Height));
// An explicit layout pass at that size before rendering the card into an offscreen bitmap at 96
// DPI.
card.Measure(new Size(w, h)); card.Arrange(new Rect(0, 0, w, h));
var shot = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
shot.Render(card);
using var ms = new MemoryStream();
shot.Save(ms);
// Avalonia's saved image is decoded by SkiaSharp and encoded again as JPEG at quality 86. Each
// page keeps its pixel width and height for the PDF.
using var bmp = SKBitmap.Decode(ms.ToArray()) ?? throw new InvalidOperationException("Could not draw the schedule.");
using var img = SKImage.FromBitmap(bmp);
using var jpg = img.Encode(SKEncodedImageFormat.Jpeg, 86) ?? throw new InvalidOperationException("Could not draw the schedule.");
raw.Add((jpg.ToArray(), bmp.Width, bmp.Height));
}
var pdf = SchedulePdf(raw);
await Owner.DeliverPdf(Convert.ToBase64String(pdf), $"schedule-{staffId}.pdf", true, "Schedule " + staffName, "The 7 days on screen. Each day stays on one page.");
}
}
private sealed class ColdCallChips
{
public JsonElement counts;
public MainWindow Owner = null!;
internal void AddCountChip(string view, string label, string key, string bg, string border, string ink)
{
var handler = new ChipClickHandler { Owner = this, view = view };
// The count falls back to 0 when counts is not a JSON object.
int n = counts.ValueKind == JsonValueKind.Object ? JsonFields.I(counts, key) : 0;
// The chip for the current view gets a darker border twice as thick.
bool on = Owner._ccView == handler.view;
var chip = new Button { Content = label + ": " + n, Background = BrushOf(bg), Foreground = BrushOf(ink), BorderBrush = BrushOf(on ? "#5B21B6" : border), BorderThickness = new Thickness(on ? 2 : 1), CornerRadius = new CornerRadius(99), Padding = new Thickness(10, 3), Margin = new Thickness(6, 0, 0, 4), FontSize = 12, FontWeight = FontWeight.Bold, Cursor = new Cursor(StandardCursorType.Hand) };
chip.Click += handler.OnChipClicked;
Owner._ccChips.Children.Add(chip);
}
internal Task RenderColdCallQuiet()
{
return Owner.RenderColdCall(true);
}
}
private sealed class ChipClickHandler
{
public string view = "";
public ColdCallChips Owner = null!;
internal async void OnChipClicked(object? sender, RoutedEventArgs e)
{
// Clicking the chip that is already selected switches back to the "active" view.
Owner.Owner._ccView = Owner.Owner._ccView == view ? "active" : view;
await Owner.Owner.Guard(Owner.RenderColdCallQuiet);
}
}
private sealed class ColdLeadOpenHandler
{
public MainWindow Owner = null!;
public int id;
internal async void OnOpenLeadClicked(object? sender, RoutedEventArgs e)
{
await Owner.Guard(OpenLeadAsync);
}
internal Task OpenLeadAsync()
{
return Owner.OpenColdCall(id);
}
}
private sealed class ColdLeadOpenSwallowHandler
{
public MainWindow Owner = null!;
public int id;
internal async void OnOpenLeadSwallowClicked(object? sender, RoutedEventArgs ev)
{
// Marks the click handled so it stops travelling up the tree, which ColdLeadOpenHandler does not
// do.
ev.Handled = true;
await Owner.Guard(OpenLeadAsync);
}
internal Task OpenLeadAsync()
{
return Owner.OpenColdCall(id);
}
}
private sealed class CcSessionReleaseHandler
{
public CcOpen session = null!;
public MainWindow Owner = null!;
internal void OnSessionReleased(object? sender, EventArgs e)
{
// Release runs at most once per session because Released is set before the other steps.
if (session.Released)
{
return;
}
session.Released = true;
// The shared field is cleared only if it still points to this session, so a newer open session
// stays in place.
if (Owner._ccOpen == session)
{
Owner._ccOpen = null;
}
if (session.Live)
{
// Only a live session is released on the server, and the call is not awaited.
_ = Owner.ReleaseColdCall(session.Id);
}
}
}
private sealed partial class ColdCallDialogHandlers
{
public CcOpen Dialog = null!;
public MainWindow Owner = null!;
internal void CloseSession()
{
try
{
// Any error while closing the window is swallowed.
Dialog.Win.Close();
}
catch
{
}
}
internal async void OnSaveNoteClicked(object? sender, RoutedEventArgs e)
{
await Owner.Guard(SaveColdNoteAsync);
}
internal Task SaveColdNoteAsync()
{
return Owner.SaveColdCallNote();
}
internal void OnArmChanged(object? sender, SelectionChangedEventArgs e)
{
// The script is repainted only when Arm is true.
if (Dialog.Arm)
{
Owner.PaintColdScript(Dialog);
}
}
internal async void OnMarkCalledClicked(object? sender, RoutedEventArgs e)
{
await Owner.Guard(MarkColdCalledAsync);
}
internal Task MarkColdCalledAsync()
{
// Marks the lead as called, passing an empty string.
return Owner.MarkColdCalled("");
}
}
}
