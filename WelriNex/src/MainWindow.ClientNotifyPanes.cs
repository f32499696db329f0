#pragma warning disable CS8600, CS8602, CS8604, CS8618, CS8632
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
  // Marketing side sheet: notes column placed in the grid's third column.
  static Grid AddMarketingRight(Grid grid, Control notes, Control save)
  {
    var right = new StackPanel { Spacing = 6 };
    right.Children.Add(new TextBlock { Text = "Notes", FontWeight = FontWeight.Bold, Foreground = BrushOf("#4C1D95") });
    right.Children.Add(notes);
    right.Children.Add(save);
    // The notes column goes into column index 2, so the grid needs at least three columns for it
    // to stand apart.
    Grid.SetColumn(right, 2);
    grid.Children.Add(right);
    return grid;
  }

  /// <summary>Customer tab notifications pane — email, SMS and retention messages, on by default.</summary>
  Control NotifyPane(JsonElement c, int id)
  {
    // Cached choices reset only when a different customer opens. Re-rendering the same customer
    // keeps unsaved local toggles instead of rereading them from the record.
    if (_ceNotifyClient != id) { _ceNotifyClient = id; _ceNotifyDirty = false; _ceMail = MasterOn(c, "notify_email"); _ceSms = MasterOn(c, "notify_sms"); _ceKeep = MasterOn(c, "notify_retention"); }
    var mod = new TextBlock { Text = "", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#B45309"), VerticalAlignment = VerticalAlignment.Center };
    var status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    CheckBox mail = new() { Content = "Email notifications", IsChecked = _ceMail, FontWeight = FontWeight.Bold, FontSize = 13, Foreground = BrushOf("#0F172A") };
    CheckBox sms = new() { Content = "SMS notifications", IsChecked = _ceSms, FontWeight = FontWeight.Bold, FontSize = 13, Foreground = BrushOf("#0F172A") };
    // Each click takes a new token, and only the newest request may clear the dirty flag or write
    // status. A slower earlier reply is dropped, and a failed call leaves the choice marked dirty.
    mail.Click += async (_, _) => { _ceNotifyDirty = true; _ceMail = mail.IsChecked == true; var t = ++_ceNotifyToken; try
      {
        var opts = await Api.PatchAsync($"https://app.example/api/clients/{id}", JsonSerializer.Serialize(new { notify_email = _ceMail }));
        if (t != _ceNotifyToken) return;
        _ceNotifyDirty = false;
        // The email toggle shows owner_email as returned; the SMS and retention toggles show
        // owner_phone through FormatPhone.
        if (opts is not null && opts.Value.TryGetProperty("owner_email", out var o)) mod.Text = JsonFields.S(o, "owner_email");
      }
      catch (Exception ex) { if (t == _ceNotifyToken) status.Text = ex.Message; } };
    sms.Click += async (_, _) => { _ceNotifyDirty = true; _ceSms = sms.IsChecked == true; var t = ++_ceNotifyToken; try
      {
        var opts = await Api.PatchAsync($"https://app.example/api/clients/{id}", JsonSerializer.Serialize(new { notify_sms = _ceSms }));
        if (t != _ceNotifyToken) return;
        _ceNotifyDirty = false;
        if (opts is not null && opts.Value.TryGetProperty("owner_phone", out var o)) mod.Text = Phone(JsonFields.S(o, "owner_phone"));
      }
      catch (Exception ex) { if (t == _ceNotifyToken) status.Text = ex.Message; } };
    // Come back follow-up toggle (six-week winback texts/emails).
    var keep = MvSwitch(_ceKeep, "#047857", async on => { _ceNotifyDirty = true; _ceKeep = on; var t = ++_ceNotifyToken; try
      {
        var opts = await Api.PatchAsync($"https://app.example/api/clients/{id}", JsonSerializer.Serialize(new { notify_retention = on }));
        if (t != _ceNotifyToken) return;
        _ceNotifyDirty = false;
        if (opts is not null && opts.Value.TryGetProperty("owner_phone", out var o)) mod.Text = Phone(JsonFields.S(o, "owner_phone"));
      }
      catch (Exception ex) { if (t == _ceNotifyToken) status.Text = ex.Message; } }, out var setKeep);
    var keepText = new TextBlock { Text = "Come back / retention texts and emails", FontSize = 13, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Foreground = BrushOf("#0F172A") };
    var keepRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { keep, keepText } };
    var smsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    smsRow.Children.Add(sms);
    var saveSms = Solid("Save", "#7C3AED");
    var cust = new Button { Content = new TextBlock { Text = "Click to customize", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#5B21B6") }, Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4), HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand) };
    cust.Click += (_, _) => OpenSmsCustom(id, mod);
    saveSms.Click += async (_, _) => { try
      {
        // The save sends the cached email and retention choices with an empty slug, and the reply
        // replaces the label text.
        mod.Text = SmsJson(await Api.PutAsync($"https://app.example/api/clients/{id}/sms-prefs", JsonSerializer.Serialize(new SmsPrefsForm(true, "", _ceMail, _ceKeep))));
      }
      catch (Exception ex) { mod.Text = ex.Message; } };
    smsRow.Children.Add(cust);
    smsRow.Children.Add(mod);
    var panel = new StackPanel { Spacing = 12, MaxWidth = 560, Children = {
      new TextBlock { Text = "Notifications", FontSize = 13, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#5B21B6") },
      mail,
      smsRow,
      keepRow,
      new TextBlock { Text = "On by default. Turn off email or SMS to stop those messages. Turn this off to stop the 6-week we-miss-you texts and emails for this customer, even when that campaign is on for the company.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap },
      saveSms, status } };
    // Bumping the token here also makes any PATCH still in flight from an earlier render drop its
    // reply. If a toggle was left unsaved, because its call failed or was overtaken, all three
    // flags are sent again in one PATCH. Otherwise only the text prefs are read.
    var t = ++_ceNotifyToken;
    if (_ceNotifyDirty)
    {
      _ = Guard(async () =>
      {
        try
        {
          var opts = await Api.PatchAsync($"https://app.example/api/clients/{id}", JsonSerializer.Serialize(new { notify_email = _ceMail, notify_sms = _ceSms, notify_retention = _ceKeep }));
          if (t != _ceNotifyToken) return;
          _ceNotifyDirty = false;
          mod.Text = ViewerModified(opts);
        }
        catch (Exception ex) { if (t == _ceNotifyToken) status.Text = ex.Message; }
      });
    }
    else _ = Guard(async () => { var prefs = await Api.GetTextPrefsAsync(id); if (prefs is not null) mod.Text = ViewerModified(prefs.Value, addressOnly: true); });
    return panel;
  }

  // A text-preference change as client_notify takes it (Api.PutAsync sends it as the keys): the
  // text channel, the message slug and its switch; Save sends no slug with the cached email
  // choice and the retention switch.
  private sealed record SmsPrefsForm(
    [property: JsonPropertyName("sms")] bool Sms,
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("on")] bool On,
    [property: JsonPropertyName("notify_retention")] bool? Retention = null);

  // The pane's "modified" label from a client_notify reply: set when the client's choices differ
  // from the company defaults (the reply's "modified" is 1 or true).
  static string SmsJson(JsonElement? reply) =>
    reply is { } r && (JsonFields.I(r, "modified") == 1 || JsonFields.B(r, "modified")) ? "(modified from default)" : "";

  // The same label; with addressOnly, the contact the notices go to (owner_email, else owner_phone).
  static string ViewerModified(JsonElement? reply, bool addressOnly = false)
  {
    if (!addressOnly || reply is not { } r) return SmsJson(reply);
    var mail = JsonFields.S(r, "owner_email");
    return mail.Length > 0 ? mail : Phone(JsonFields.S(r, "owner_phone"));
  }

  /// <summary>
  /// A missing, null or undefined key counts as on. Only a stored value can turn a channel off,
  /// which matches "on by default".
  /// </summary>
  static bool MasterOn(JsonElement c, string key) => !c.TryGetProperty(key, out var v) || v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || JsonFields.B(c, key);

  /// <summary>Custom per-client texting window.</summary>
  void OpenSmsCustom(int id, TextBlock mod)
  {
    var win = new Window { Title = "Customer SMS notifications", Width = 740, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White };
    var close = new Button { Width = 28, Height = 28, Background = BrushOf("#F1F5F9"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(14), Content = new TextBlock { Text = "×", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, Cursor = new Cursor(StandardCursorType.Hand) };
    close.Click += (_, _) => win.Close();
    var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 12) };
    header.Children.Add(new TextBlock { Text = "Customer SMS notifications", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
    Grid.SetColumn(close, 1); header.Children.Add(close);
    var err = new TextBlock { Foreground = BrushOf("#BE123C"), Margin = new Thickness(14, 0, 14, 8), TextWrapping = TextWrapping.Wrap };
    var list = new StackPanel { Spacing = 0 };
    var scroll = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    // Header pinned outside the scroller (only the rows scroll) with a divider line.
    var dock = new DockPanel { LastChildFill = true };
    DockPanel.SetDock(header, Dock.Top); DockPanel.SetDock(err, Dock.Top);
    dock.Children.Add(header); dock.Children.Add(err); dock.Children.Add(scroll);
    // The header leaves the dock before the divider takes it, since a control has one parent.
    dock.Children.Remove(header);
    var divider = new Border { BorderBrush = BrushOf("#EEEEEE"), BorderThickness = new Thickness(0, 0, 0, 1), Child = header };
    // The header is swapped out for a bordered copy at index 0 because DockPanel docks children in
    // order. The divider must come before err, and scroll must stay last so it fills the remaining
    // space.
    DockPanel.SetDock(divider, Dock.Top); dock.Children.Insert(0, divider);
    win.Content = new Border { BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1.5), Child = dock };
    list.Children.Add(new TextBlock { Text = "Loading…", Margin = new Thickness(12), Foreground = BrushOf("#64748B") });
    Pop(win);
    // The Loading placeholder stays until the window's JobListDialog (MainWindow.PortalAccountWizard.cs, MainWindow.ClientEditorAndNotify.cs) loads
    // client_notify op=get and draws the rows; on failure it says so in the list.
    _ = Guard(new JobListDialog { win = win, Owner = this, ClientId = id, mod = mod, list = list, err = err }.LoadNotifyAsync);
  }

  Control SmsToggle(int id, string slug, bool on, bool email, TextBlock mod, TextBlock err)
  {
    var toggle = MvSwitch(on, "#7C3AED", async v =>
    {
      // The email flag picks the email-prefs endpoint keyed by survey. Otherwise the slug is sent
      // to sms-prefs. Either response refreshes the summary label.
      mod.Text = SmsJson(email
        ? await Api.PutAsync($"https://app.example/api/clients/{id}/email-prefs", JsonSerializer.Serialize(new { survey = slug, active = v }))
        : await Api.PutAsync($"https://app.example/api/clients/{id}/sms-prefs", JsonSerializer.Serialize(new SmsPrefsForm(true, slug, v))));
      err.Text = "";
    }, out _);
    var wrap = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
    wrap.Children.Add(toggle);
    // Only email toggles and the two rating slugs get a channel label. The widths are fixed so the
    // switches stay aligned.
    if (email || slug is "service_rating" or "rating_followup")
      wrap.Children.Add(new TextBlock { Text = email ? "Email" : "Text", Width = email ? 34 : 28, FontSize = 10, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#64748B"), VerticalAlignment = VerticalAlignment.Center });
    return wrap;
  }

  static Control MvSwitch(bool start, string onColor, Func<bool, Task> changed, out Action<bool> setOn)
  {
    var sw = new MvSwitchState { onColor = onColor, changed = changed, state = start };
    // The knob is 18 wide on a 42-wide track, so the "on" margin is 42 - 18 - 3 = 21, mirroring
    // the 3 used when off.
    sw.Knob = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(start ? 21 : 3, 3, 0, 0), BoxShadow = BoxShadows.Parse("0 1 2 0 #40000000") };
    sw.track = new Border { Width = 42, Height = 24, CornerRadius = new CornerRadius(12), Background = BrushOf(start ? sw.onColor : "#CBD5E1"), Child = sw.Knob, Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center };
    // The caller receives ApplyState so it can move the switch itself; the pressed handler is the
    // user's path.
    setOn = sw.ApplyState;
    sw.track.PointerPressed += sw.OnPressed;
    return sw.track;
  }

  Control PortalClientPane(JsonElement c, int id, JsonElement portal)
  {
    var pane = new PortalPanel { Owner = this, ClientId = id };
    // Cloned so the snapshot stays valid after the document that owns c is disposed.
    pane.snap = c.Clone();
    pane.root = new StackPanel { MaxWidth = 560 };
    pane.msg = null;
    // Switching customer clears the wizard step and the typed email and password, so they never
    // carry over to another customer.
    if (_cePortalClient != pane.ClientId) { _cePortalClient = pane.ClientId; _cePortalStep = 0; _cePortalEmail = ""; _cePortalPass = ""; }
    // The login client_open found for this customer is the one shown, even when its email is no
    // longer the customer's: RefreshAsync looks the login up by the email the pane holds.
    if (_cePortalStep == 0 && JsonFields.B(portal, "exists")) _cePortalEmail = JsonFields.S(portal, "email");
    // Steps 1 to 3 redraw the setup form and step 4 shows the created account. Only step 0 fetches
    // from the server, so a re-render keeps wizard progress.
    if (_cePortalStep is >= 1 and <= 3) pane.Render();
    else if (_cePortalStep == 4) pane.ShowAccountCreated();
    else pane.root.Children.Add(new TextBlock { Text = "Loading portal…", FontSize = 13, Foreground = BrushOf("#64748B") });
    if (_cePortalStep == 0) pane.RefreshAsync();
    return pane.root;
  }

  void Notice(string title, string detail, bool ok)
  {
    var win = new Window { Title = title, Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, Background = Brushes.White };
    var ok_ = Solid("OK", ok ? "#059669" : "#BE123C"); ok_.HorizontalAlignment = HorizontalAlignment.Center;
    ok_.Click += (_, _) => win.Close();
    win.Content = new StackPanel { Margin = new Thickness(22, 18), Spacing = 8, Children = {
      new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Background = BrushOf(ok ? "#DCFCE7" : "#FEE2E2"), HorizontalAlignment = HorizontalAlignment.Center,
        Child = new TextBlock { Text = ok ? "✓" : "!", FontSize = 28, FontWeight = FontWeight.Black, Foreground = BrushOf(ok ? "#059669" : "#BE123C"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
      new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf(ok ? "#065F46" : "#9F1239"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap },
      new TextBlock { Text = detail, FontSize = 13, Foreground = BrushOf("#334155"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap },
      ok_ } };
    Pop(win);
  }

  /// <summary>
  /// The alphabet leaves out I, O, l, 0 and 1, giving 24 + 25 + 8 = 57 symbols. Ten picks from
  /// RandomNumberGenerator give about 58 bits.
  /// </summary>
  static string GenPw() { const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789"; var b = new char[10]; for (int i = 0; i < b.Length; i++) b[i] = chars[System.Security.Cryptography.RandomNumberGenerator.GetInt32(chars.Length)]; return new string(b); }

  static string SinceLabel(string raw)
  {
    if (string.IsNullOrWhiteSpace(raw)) return "";
    // Parsing tries the invariant culture first, then the current culture. Text that neither
    // accepts is shown unchanged, and blank input gives an empty label.
    return (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var d) || DateTime.TryParse(raw, out d))
      ? d.ToString("MMM d, yyyy")
      : raw;
  }

  /// <summary>Job prefill built from the open customer's fields.</summary>
  static JsonElement ClientJob(JsonElement c)
  {
    // Serializing and reparsing turns the dictionary into a JsonElement. The using disposes the
    // document, so the root must be cloned before it is returned.
    using var doc = JsonDocument.Parse(JsonSerializer.Serialize(new Dictionary<string, object?>
    {
      ["id"] = 0, ["client_id"] = JsonFields.I(c, "id").ToString(System.Globalization.CultureInfo.InvariantCulture),
      ["name"] = JsonFields.S(c, "name"), ["first"] = JsonFields.S(c, "first"), ["last"] = JsonFields.S(c, "last"),
      ["phone"] = JsonFields.S(c, "phone"), ["email"] = JsonFields.S(c, "email"), ["address"] = JsonFields.S(c, "address"),
      ["city"] = JsonFields.S(c, "city"), ["state"] = JsonFields.S(c, "state"), ["zip"] = JsonFields.S(c, "zip"),
      ["bedrooms"] = JsonFields.S(c, "bedrooms"), ["bathrooms"] = JsonFields.S(c, "bathrooms"), ["beds"] = JsonFields.S(c, "beds"),
      ["sqft"] = JsonFields.S(c, "sqft"), ["access"] = JsonFields.S(c, "access")
    }));
    return doc.RootElement.Clone();
  }

  // Puts one of the client's work orders on the work-order screen (workorder_open).
  void StageCenter(JsonElement wo)
  {
    // Shown in place of the client's sheet, as its other rows do.
    CloseClientSheet();
    _billWo = JsonFields.I(wo, "id");
    _billAppt = JsonFields.I(wo, "appointment_id");
    _ = Guard(RenderWorkOrder);
  }

  Control WorkPane(int clientId, List<JsonElement> rows)
  {
    // Cells and click actions come from the same list in the same order, so row i opens work order
    // i. An empty list shows the placeholder text.
    return EditorTable(new[] { "NUMBER", "DATE", "SERVICE", "STATUS" },
      rows.Select(w => new Control[] { CellText(JsonFields.S(w, "number")), CellText(ShortDate(JsonFields.S(w, "date"))), CellText(JsonFields.S(w, "service")), CellText(JsonFields.S(w, "status")) }),
      rows.Select(w => new Action(() => StageCenter(w))).ToList(), "No work orders.");
  }
}
