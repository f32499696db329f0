/*
 * Builds and shows the appointment editor for one job. OpenEditModal reads the job's JSON fields
 * into a fresh AppointmentCommands instance, creates every control, stores the ones that must be
 * reached later on that instance, and wires their events to its handlers. All later behaviour of
 * the sheet therefore runs through that one object. The sheet is a DockPanel with a fixed top
 * (header, status rail, action pills, tasks popup), a fixed Cancel/Save footer and a scrolling
 * body in between; it is handed to ShowSheet, and LoadMetaAsync is then started without being
 * awaited. The AppointmentCommands part shown here only forwards button and box events to its
 * Task-returning methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaThickness = Avalonia.Thickness;
using AvaloniaCornerRadius = Avalonia.CornerRadius;
using StdCur = Avalonia.Input.StandardCursorType;
using JT = System.Text.Json.JsonElement;

namespace WelriNex;

/// <summary>
/// The appointment sheet: the editor that opens when a job is clicked.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Counter raised on every open; the new value is copied into that sheet's cmd.token, so sheets
    /// opened one after another carry different numbers (1, 2, 3…).
    /// </summary>
    private int _editorToken;

    /// <summary>
    /// Open the appointment window for one job. A job without an id is a brand-new
    /// appointment. `ymd` is the day the sheet was opened for; the Date field uses it
    /// when the job carries no date of its own.
    /// </summary>
    private void OpenEditModal(JT job, string ymd, string startText, string endText)
    {
        // One AppointmentCommands per open: job data, flags and control references for this sheet
        // all live on it, so two sheets never share this state.
        var cmd = new AppointmentCommands();
        cmd.Owner = this;
        cmd.job = job;
        cmd.ymd = ymd;
        // Pre-increment, so the first sheet ever opened gets token 1, not 0.
        cmd.token = ++_editorToken;
        // The id decides create versus edit further down: any id below 1 marks a new appointment.
        cmd.id = JsonFields.I(cmd.job, "id");

        cmd.clientId = JsonFields.S(cmd.job, "client_id");
        cmd.status = JsonFields.S(cmd.job, "status");
        // An empty status becomes "Active", which is also the first status entry and the fallback
        // selection of the status box.
        if (cmd.status.Length == 0) cmd.status = "Active";
        cmd.recur = JsonFields.B(cmd.job, "recurring");
        cmd.freq = JsonFields.S(cmd.job, "frequency");
        cmd.picked = new HashSet<string>();    // Providers who worked it (chips)
        // The provider set is seeded only with a non-empty provider_id, so a job without one
        // starts with no picked providers.
        if (JsonFields.S(cmd.job, "provider_id").Length > 0) cmd.picked.Add(JsonFields.S(cmd.job, "provider_id"));

        // ---- Invoicing state: drives the top-row mutators ----
        bool invoiced = (JsonFields.S(cmd.job, "invoice_id").Length > 0 && JsonFields.S(cmd.job, "invoice_id") != "0");
        // With invoiced counting an empty or "0" invoice_id as no invoice, paid is checked first
        // and wins: a paid job reads "Invoiced & Paid" whatever its invoice_id holds.
        bool paid = JsonFields.B(cmd.job, "paid");
        string invLabel;
        if (paid) invLabel = "Invoiced & Paid";
        else if (invoiced) invLabel = "Invoiced — Unpaid";
        else invLabel = "Uninvoiced";
        // Item1 is the pill background, Item2 both its border and text colour; the three cases
        // line up with the three labels above.
        var invColors = paid ? ("#D1FAE5", "#047857")
            : (invoiced ? ("#FEF3C7", "#92400E") : ("#F1F5F9", "#334155"));

        // ============ HEADER: title + invoice pill, ✕ close ============
        cmd.title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Drives the title text, the pill override below and whether the client finder is built.
        cmd.creating = cmd.id < 1;
        cmd.title.Children.Add(new TextBlock
        {
            Text = cmd.creating ? "New Appointment" : "Edit Appointment",
            FontSize = 16, FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#6D28D9"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // A new appointment replaces whatever label and colours the paid/invoiced checks produced
        // with a "Not saved yet" pill.
        if (cmd.creating)
        {
            invLabel = "Not saved yet";
            invColors = ("#EDE9FE", "#5B21B6");
        }
        cmd.title.Children.Add(new Border
        {
            Background = BrushOf(invColors.Item1), BorderBrush = BrushOf(invColors.Item2),
            BorderThickness = new AvaloniaThickness(1), CornerRadius = new AvaloniaCornerRadius(6),
            Padding = new AvaloniaThickness(6, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = invLabel, FontSize = 10, FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf(invColors.Item2),
            },
        });
        // achPill is cleared on the new instance before ApplyAchPill is handed the job.
        cmd.achPill = null;
        cmd.ApplyAchPill(cmd.job);

        // The × button takes its font size from PillH and its width from CalSlot, both members of
        // MainWindow.
        var closeBtn = new Button
        {
            Content = new TextBlock
            {
                Text = "×", FontSize = PillH, Foreground = BrushOf("#6B7280"),
                HorizontalAlignment = HorizontalAlignment.Center,
            },
            Background = Brushes.Transparent, Width = CalSlot, Height = 32,
            Padding = new AvaloniaThickness(0), Cursor = new Cursor(StdCur.Hand),
        };
        // Closing goes through the same instance's OnPopupClosed, so it acts on this sheet's
        // state.
        closeBtn.Click += cmd.OnPopupClosed;

        // The title takes the star column and the close button the Auto column, which keeps × at
        // the right edge however long the title gets.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(cmd.title);
        Grid.SetColumn(closeBtn, 1);
        header.Children.Add(closeBtn);

        // ============ STATUS RAIL: toggle pills + Save/Edit W.O./Tasks ============
        cmd.statusHost = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*"),
            Margin = new AvaloniaThickness(0, 6, 0, 0),
        };
        // statusBox and error stay null until they are built further down, so anything that runs
        // before then, RebuildStatusButtons included, sees them as null.
        cmd.statusBox = null;
        cmd.error = null;
        cmd.statusLock = false;
        // Each tuple is (stored status name, short label, description, accent colour). Only the
        // first item goes into the status ComboBox and is what MatchesStatus checks; the seven
        // entries match the seven star columns of statusHost.
        cmd.statuses = new[]
        {
            ("Active", "Active", "Active — firm job on the book. Team should go. This time slot is taken.", "#7C3AED"),
            ("Completed", "Done", "Done — the work is finished. Do not send a team.", "#059669"),
            ("Hold", "Hold", "Hold — real job, paused. Keep the slot. Do not dispatch until you take it off Hold.", "#D97706"),
            ("Cancelled", "Cancel", "Cancelled — this visit is off. Do not go.", "#DC2626"),
            ("Stand by", "Standby", "Stand by — tentative / fill-in only. Shows on the calendar but is not a promised visit. Pull it up only if a slot opens.", "#0284C7"),
            ("Locked Out", "Locked", "Locked Out — the team arrived and could not get in.", "#9F1239"),
            ("Bump", "Bump", "Bump — this time slot was given up. The work is still wanted. Reschedule instead of treating it as cancelled.", "#6D28D9"),
        };
        // Called once here, after statusHost and statuses exist and before statusHost is placed in
        // the rail.
        cmd.RebuildStatusButtons();

        var statusHead = new TextBlock
        {
            Text = "⚑", FontSize = 12, Foreground = BrushOf("#7C3AED"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new AvaloniaThickness(0, 6, 6, 0),
        };
        // The flag glyph sits in the Auto column; the status pill grid fills the rest.
        var statusRail = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        statusRail.Children.Add(statusHead);
        Grid.SetColumn(cmd.statusHost, 1);
        statusRail.Children.Add(cmd.statusHost);

        // TogglePill returns a pair: Item1 is what gets laid out in the right-hand wrap panel, and
        // Item2 is the part whose IsCheckedChanged is wired to the turnover handler. The initial
        // state comes from the job's "turnover" flag.
        cmd.turn = TogglePill("1-Day T/O", "#FEF2F2", "#EF4444", "#B91C1C",
            JsonFields.B(cmd.job, "turnover"));
        cmd.turnLive = false;
        cmd.assess = TogglePill("This appt is an assessment", "#EFF6FF", "#3B82F6", "#1D4ED8",
            JsonFields.B(cmd.job, "assessment"));

        // Right column: Save / Edit W.O. / (invoice) / Tasks ▾.
        cmd.saveHead = PillBtn("Save", "#059669", "#047857");
        var editWoHead = PillBtn("Edit W.O.", "#475569", "#1E293B");
        // Label chain: paid gives "Modify Invoice"; invoiced but unpaid gives "Edit and Bill";
        // otherwise a status equal to "Completed" in any case gives "Invoice & Bill", and anything
        // else "Complete & Bill". For example, status "completed" with invoice_id "0" yields
        // "Invoice & Bill". Unlike the pill, this label is not replaced for a new appointment, and
        // the same text is reused for the billing entry in the Tasks menu.
        string invHeadLabel = paid
            ? "Modify Invoice"
            : invoiced
                ? "Edit and Bill"
                : cmd.status.Equals("Completed", StringComparison.OrdinalIgnoreCase)
                    ? "Invoice & Bill"
                    : "Complete & Bill";
        // Its Click goes to OnInvoiceClicked, which opens billing just like the matching Tasks
        // entry.
        var invoiceHead = PillBtn(invHeadLabel, "#059669", "#065F46");
        var tasksBtn = PillBtn("Tasks ▾", "#0284C7", "#0369A1");

        // TASKS MENU: popover opened beneath the button.
        cmd.taskMenu = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"),
            BorderThickness = new AvaloniaThickness(1.5), CornerRadius = new AvaloniaCornerRadius(10),
            Padding = new AvaloniaThickness(4), Margin = new AvaloniaThickness(0),
            HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 220,
            BoxShadow = BoxShadows.Parse("0 10 24 0 #33000000"),
        };
        // Anchored under the Tasks button with light dismiss, so a click outside closes it. Its
        // Child is taskMenu, whose own Child is replaced by the entry panel during wiring.
        cmd.taskPopup = new Popup { PlacementTarget = tasksBtn, Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = 2, IsLightDismissEnabled = true, Child = cmd.taskMenu };
        // ToggleTaskPopup opens and closes the popup from the button; light dismiss covers outside
        // clicks.
        tasksBtn.Click += cmd.ToggleTaskPopup;

        // The order here is the on-screen order of the action pills; the WrapPanel moves them to a
        // new line when the sheet is too narrow.
        var right = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new AvaloniaThickness(0, 6, 0, 0) };
        right.Children.Add(cmd.turn.Item1);
        right.Children.Add(cmd.assess.Item1);
        right.Children.Add(cmd.saveHead);
        right.Children.Add(editWoHead);
        right.Children.Add(invoiceHead);
        right.Children.Add(tasksBtn);
        // The Grid holds both the stacked header rows and the Tasks popup, so the popup gets a
        // parent in the sheet's visual tree while taking no row of its own.
        var top = new Border { Background = BrushOf("#F5F2FC"),
            Padding = new AvaloniaThickness(12, 8, 16, 8), Child = new Grid { Children =
            {
                new StackPanel
                {
                    // Header, status rail and the pill row are stacked top to bottom.
                    Children = { header, statusRail, right },
                },
                cmd.taskPopup,
            } } };

        // ============ CLIENT ROW ============
        // First name + Last name in their own boxes.
        cmd.first = Field(JsonFields.S(cmd.job, "first").Length > 0 ? JsonFields.S(cmd.job, "first") : FirstOf(JsonFields.S(cmd.job, "name")), 120);
        // customerBox starts as the first-name box; when creating, it is repointed to the customer
        // search box, so it always names the box used for entering the customer.
        cmd.customerBox = cmd.first;
        // Each name box prefers its own field ("first" or "last") and only falls back to
        // FirstOf/LastOf on the combined "name" when that field is empty.
        cmd.last = Field(JsonFields.S(cmd.job, "last").Length > 0 ? JsonFields.S(cmd.job, "last") : LastOf(JsonFields.S(cmd.job, "name")));
        cmd.first.Watermark = "First";
        cmd.last.Watermark = "Last";
        // Stretching lets the last-name box fill the star column between the first-name box and
        // the edit button.
        cmd.last.HorizontalAlignment = HorizontalAlignment.Stretch;
        var editClient = new Button
        {
            Content = new TextBlock
            {
                Text = "✎", Foreground = BrushOf("#6D28D9"),
                HorizontalAlignment = HorizontalAlignment.Center,
            },
            Width = 28, Height = 28, Background = BrushOf("#F5F3FF"),
            BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new AvaloniaThickness(1),
            CornerRadius = new AvaloniaCornerRadius(8), Cursor = new Cursor(StdCur.Hand),
        };
        // The pencil button carries no text of its own, so the tooltip names its action.
        ToolTip.SetTip(editClient, "Edit customer");
        // OnEditClientClicked awaits OpenClientAsync on this sheet's instance.
        editClient.Click += cmd.OnEditClientClicked;
        // Columns: person icon, first name, last name in the star column, then the edit button.
        var clientRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            Margin = new AvaloniaThickness(0, 4, 0, 0),
        };
        // The icon is added without a column, so it lands in column 0.
        clientRow.Children.Add(new TextBlock { Text = "👤", VerticalAlignment = VerticalAlignment.Center,
            Margin = new AvaloniaThickness(0, 0, 6, 0) });
        Grid.SetColumn(cmd.first, 1);
        Grid.SetColumn(cmd.last, 2);
        Grid.SetColumn(editClient, 3);
        // Only the last-name box gets side margins, which spaces it from both neighbours.
        cmd.last.Margin = new AvaloniaThickness(6, 0, 6, 0);
        clientRow.Children.Add(cmd.first);
        clientRow.Children.Add(cmd.last);
        clientRow.Children.Add(editClient);

        // The address line is built in two joins that both skip empty parts: city, state and zip
        // are joined with ", ", and that result is joined to the street with " · ". For example
        // "12 Oak St", "Reno", "", "89501" gives "12 Oak St · Reno, 89501". If all four are empty,
        // the inner join yields "" and the outer filter drops it too.
        string addrDisp = string.Join(" · ", new[]
        {
            JsonFields.S(cmd.job, "address"),
            string.Join(", ", new[] { JsonFields.S(cmd.job, "city"), JsonFields.S(cmd.job, "state"), JsonFields.S(cmd.job, "zip") }
                .Where(s => s.Length > 0)),
        }.Where(s => s.Length > 0));
        // An entirely empty address shows a dash rather than a blank line.
        if (addrDisp.Length == 0) addrDisp = "—";
        cmd.addrText = new TextBlock { Text = addrDisp, FontSize = 12,
            Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap };

        // Wired further down to AddServiceAddress, next to the unit dropdown's delete button.
        var addBigAddr = new Button
        {
            Content = new TextBlock { Text = "+ Add address", FontSize = 10,
                FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#5B21B6") },
            Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#C4B5FD"),
            BorderThickness = new AvaloniaThickness(1), CornerRadius = new AvaloniaCornerRadius(6),
            Padding = new AvaloniaThickness(6, 2), HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = new Cursor(StdCur.Hand),
        };
        // The ADDRESS caption takes the star column and the add button the Auto column on the
        // right.
        var addrRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        addrRow.Children.Add(Muted("ADDRESS"));
        Grid.SetColumn(addBigAddr, 1);
        addrRow.Children.Add(addBigAddr);

        // MapBox returns a pair; Item1 is the control laid out in the thumbnail row and the one
        // that receives the pointer handlers below.
        cmd.street = MapBox("STREET");
        cmd.map = MapBox("MAP");
        // Hidden until a handler fills and shows it; it sits directly under the thumbnails in the
        // client section.
        cmd.thumbNote = new TextBlock { FontSize = 11, Foreground = BrushOf("#9F1239"),
            TextWrapping = TextWrapping.Wrap, IsVisible = false,
            Margin = new AvaloniaThickness(0, 4, 0, 0) };

        // The street thumbnail and the map tile each have their own handler.
        cmd.street.Item1.PointerPressed += cmd.OnStreetPressed;
        // The map tile is placed in column 2 of the thumbnail row only after that row has been
        // built into the section.
        cmd.map.Item1.PointerPressed += cmd.OnMapPressed;

        // ============ CONTACT ROW ============
        cmd.phone = JsonFields.S(cmd.job, "phone");
        // Phone and email are kept as raw strings on cmd; the display shows a dash for an empty
        // one, and email is also passed to ApptJobPanel.
        cmd.email = JsonFields.S(cmd.job, "email");
        var contact = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"),
                                  Margin = new AvaloniaThickness(0, 6, 0, 0) };
        // Shows the phone, or a dash when there is none.
        cmd.phoneText = new TextBlock { Text = cmd.phone.Length > 0 ? cmd.phone : "—", FontSize = 12,
            FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0F172A") };
        contact.Children.Add(Stack(Muted("PHONE"), cmd.phoneText));
        // Email is drawn in link blue and underlined only when present; an empty email shows a
        // plain dash.
        cmd.emailText = new TextBlock { Text = cmd.email.Length > 0 ? cmd.email : "—", FontSize = 12,
            FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0369A1"),
            TextDecorations = cmd.email.Length > 0 ? TextDecorations.Underline : null };
        // The value is a link, underlined only when filled.
        cmd.emailText.Cursor = new Cursor(StdCur.Hand);
        // The hand cursor and OnEmailPressed are attached whether or not an email exists.
        cmd.emailText.PointerPressed += cmd.OnEmailPressed;
        // Caption above value; put in the second star column beside the phone.
        var eStack = Stack(Muted("EMAIL"), cmd.emailText);
        Grid.SetColumn(eStack, 1);
        contact.Children.Add(eStack);

        // ============ PROPERTY ROW ============
        // Four fixed cells, never reflowing.
        cmd.beds = NumPair("Bedrooms", JsonFields.S(cmd.job, "bedrooms"), 1, 20, 1, "#7C3AED");
        cmd.make = NumPair("Beds to Make", JsonFields.S(cmd.job, "beds"), 1, 30, 1, "#059669");
        cmd.baths = NumPair("Baths", JsonFields.S(cmd.job, "bathrooms"), 1, 15, 0.5, "#7C3AED");
        cmd.sqft = NumPair("Sqft", JsonFields.S(cmd.job, "sqft"), 0, 6000, 50, "#7C3AED");
        // Four equal star columns, so the cells keep the same width whatever the values are.
        var propRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), Margin = new AvaloniaThickness(0, 4, 0, 0) };
        propRow.Children.Add(cmd.beds.Item1);
        // Bedrooms stays in column 0; the other three get a 6-unit left margin to space them.
        Grid.SetColumn(cmd.make.Item1, 1); Grid.SetColumn(cmd.baths.Item1, 2); Grid.SetColumn(cmd.sqft.Item1, 3);
        cmd.make.Item1.Margin = new AvaloniaThickness(6, 0, 0, 0);
        cmd.baths.Item1.Margin = new AvaloniaThickness(6, 0, 0, 0);
        cmd.sqft.Item1.Margin = new AvaloniaThickness(6, 0, 0, 0);
        propRow.Children.Add(cmd.make.Item1);
        propRow.Children.Add(cmd.baths.Item1);
        propRow.Children.Add(cmd.sqft.Item1);

        // Unit dropdown beside a delete button, paired by property_id.
        cmd.propertyId = JsonFields.S(cmd.job, "property_id");
        // The unit dropdown has no items when built; until something fills it, only the
        // placeholder shows.
        cmd.unit = new ComboBox { PlaceholderText = "Which unit",
                              MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The delete button starts hidden and only becomes useful once a unit is shown.
        cmd.delProp = new Button
        {
            Width = 28, Height = 28, Margin = new AvaloniaThickness(6, 0, 0, 0),
            Padding = new AvaloniaThickness(0),
            Background = BrushOf("#FFF1F2"), BorderBrush = BrushOf("#FB7185"),
            BorderThickness = new AvaloniaThickness(1), CornerRadius = new AvaloniaCornerRadius(6),
            IsVisible = false, Cursor = new Cursor(StdCur.Hand),
        };
        // The × glyph is centred in the fixed 28×28 button.
        cmd.delProp.Content = new TextBlock { Text = "×", FontSize = 16, FontWeight = FontWeight.Black,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = BrushOf("#BE123C") };
        // The tooltip says it deletes a service address, and the click goes to
        // ConfirmDeleteAddress.
        ToolTip.SetTip(cmd.delProp, "Delete this service address");
        // This row holds the unit dropdown in the star column and the delete button in the Auto
        // column.
        var accessRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        accessRow.Children.Add(cmd.unit);
        Grid.SetColumn(cmd.delProp, 1);
        accessRow.Children.Add(cmd.delProp);
        // Both address buttons are wired only after the unit dropdown and delete button exist.
        cmd.delProp.Click += cmd.ConfirmDeleteAddress;
        // The "+ Add address" button built earlier gets its handler here.
        addBigAddr.Click += cmd.AddServiceAddress;

        // ============ ACCESS ============
        cmd.access = Field(RealAccess(JsonFields.S(cmd.job, "access")));
        // The box is filled from RealAccess on the job's "access" text, and the watermark shows
        // only while it is empty.
        cmd.access.Watermark = "Gate, lockbox, door codes…";

        // ============ SERVICE & DATE & STATUS ============
        // Service is a typeahead: typing narrows the suggestion list.
        cmd.service = Field(JsonFields.S(cmd.job, "service"));
        // The box shows the job's service, while chosenService below keeps that same value apart
        // from whatever is typed later.
        cmd.service.Watermark = "Search service types…";
        // Starts equal to the job's service text; typing in the box does not change it by itself.
        cmd.chosenService = JsonFields.S(cmd.job, "service");
        // The suggestion rows go into this panel, which sits in the hidden serviceHits border
        // capped at 220 high with a scroll bar.
        cmd.serviceList = new StackPanel { Spacing = 0 };
        cmd.serviceHits = new Border
        {
            IsVisible = false, Background = Brushes.White,
            BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new AvaloniaThickness(1),
            CornerRadius = new AvaloniaCornerRadius(8), Margin = new AvaloniaThickness(0, 2, 0, 0),
            ClipToBounds = true,
            Child = new ScrollViewer { Content = cmd.serviceList, MaxHeight = 220 },
        };
        // The service lists start empty here; catalog holds string pairs.
        cmd.services = new List<string>();
        cmd.popular = new List<string>();
        cmd.catalog = new List<(string, string)>();
        // Both service flags start false on every new sheet.
        cmd.suppressSvc = false;
        cmd.svcHold = false;
        // Focus, click, typing and leaving the box each have their own handler on cmd.
        cmd.service.GotFocus += cmd.OnServiceGotFocus;
        cmd.service.PointerPressed += cmd.OnServicePointerPressed;
        cmd.service.TextChanged += cmd.OnServiceTextChanged;
        cmd.service.LostFocus += cmd.OnServiceLostFocus;

        // The job's own date wins; ymd, the day the sheet was opened for, is used only when the
        // job has none.
        cmd.date = Field(JsonFields.S(cmd.job, "date").Length > 0 ? JsonFields.S(cmd.job, "date") : cmd.ymd);

        // A ComboBox: keyboard and gamepad navigation come free.
        cmd.statusBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch,
                                    MinHeight = 32 };
        // Only the first item of each status tuple becomes a ComboBox item, in the same order as
        // statuses.
        foreach (var (name, _, _, _) in cmd.statuses) cmd.statusBox.Items.Add(name);
        // If no entry matches according to MatchesStatus, the box shows "Active" while cmd.status
        // keeps the job's own value.
        cmd.statusBox.SelectedItem = cmd.statuses.Any(cmd.MatchesStatus) ? cmd.status : "Active";
        // Attached after SelectedItem is set, so the initial selection does not run
        // OnStatusChanged.
        cmd.statusBox.SelectionChanged += cmd.OnStatusChanged;

        // ============ TIME ============
        var (startRow, startBox) = TimeSelect(startText.Length > 0 ? startText : JsonFields.S(cmd.job, "time"));
        // As for the start, a non-empty time passed in by the caller wins over the job's stored
        // value.
        var (endRow, endBox) = TimeSelect(endText.Length > 0 ? endText : JsonFields.S(cmd.job, "end"));
        // TimeSelect returns the row used in the layout and the box kept on cmd for later reads.
        cmd.start = startBox;
        cmd.end = endBox;

        // "— / 15m / 30m / … / 8h". Drives End.
        cmd.durOpts = new[]
        {
            ("—", 0), ("15m", 15), ("30m", 30), ("45m", 45), ("1h", 60), ("1.5h", 90),
            ("2h", 120), ("2.5h", 150), ("3h", 180), ("3.5h", 210), ("4h", 240),
            ("4.5h", 270), ("5h", 300), ("5.5h", 330), ("6h", 360), ("6.5h", 390),
            ("7h", 420), ("7.5h", 450), ("8h", 480),
        };
        // Items are the labels of durOpts added in order, so an item's index is also its index in
        // durOpts and gives its minutes, from 0 for "—" up to 480 for "8h".
        cmd.duration = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch,
                                  MinHeight = 32 };
        foreach (var (lbl, _) in cmd.durOpts) cmd.duration.Items.Add(lbl);
        // Index 0 is "—" (0 minutes); it is set before the handler is attached, so opening the
        // sheet does not change End.
        cmd.duration.SelectedIndex = 0;
        // Fine-adjust slider: -5..+5 steps.
        cmd.durAdj = new Slider { Minimum = -5, Maximum = 5, Value = 0, SmallChange = 1, LargeChange = 1,
            TickFrequency = 1, IsSnapToTickEnabled = true, Foreground = BrushOf("#7C3AED") };
        // adjLock starts false on every sheet.
        cmd.adjLock = false;
        // Twelve minute marks from 15 to 480; after 120 they keep whole hours only, while durOpts
        // also has the half hours (150, 210 and so on).
        cmd.durSnap = new[] { 15, 30, 45, 60, 90, 120, 180, 240, 300, 360, 420, 480 };
        // Both duration handlers are attached after the initial index and slider value are set.
        cmd.duration.SelectionChanged += cmd.OnDurationChanged;
        // PropertyChanged fires for any slider property, not only Value.
        cmd.durAdj.PropertyChanged += cmd.OnDurationSliderChanged;

        // ============ PRICING ============
        cmd.price = Field(JsonFields.D(cmd.job, "price").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                       90);
        // The slider covers 0–1000 and the job price is clamped into it: a price of 1250 puts the
        // slider at 1000 while the text box, formatted "0.00" in the invariant culture, shows
        // "1250.00" with a dot as decimal separator.
        cmd.slider = new Slider { Minimum = 0, Maximum = 1000,
            Value = Math.Clamp(JsonFields.D(cmd.job, "price"), 0, 1000) };
        // lockPrice starts false on each sheet.
        cmd.lockPrice = false;
        // Slider to text goes through PropertyChanged, which fires for every slider property; text
        // to slider goes through KeyUp, so it runs on each released key.
        cmd.slider.PropertyChanged += cmd.UpdatePriceFromSlider;
        cmd.price.KeyUp += cmd.ApplyPriceFromText;
        // The price box takes its own width in the Auto column and the slider stretches across the
        // rest.
        var priceRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        priceRow.Children.Add(cmd.price);
        Grid.SetColumn(cmd.slider, 1);
        cmd.slider.Margin = new AvaloniaThickness(8, 0, 0, 0);
        priceRow.Children.Add(cmd.slider);

        // ============ PROVIDERS (checkbox list) ============
        // Checkbox rows; clicking a row toggles; Unassigned clears all.
        cmd.teamHost = new StackPanel { Spacing = 0 };
        // Each entry pairs two strings with its CheckBox; the list and teamNone start empty or
        // null here.
        cmd.teamBoxes = new List<(string, string, CheckBox)>();
        cmd.teamNone = null;
        cmd.suppressTeam = false;
        // The button face shows the job's provider text or "Unassigned", trimmed with an ellipsis
        // when too long.
        cmd.teamFace = new TextBlock
        {
            Text = (JsonFields.S(cmd.job, "provider").Length > 0 ? JsonFields.S(cmd.job, "provider") : "Unassigned"),
            Foreground = BrushOf("#111827"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
        };
        cmd.teamFace.TextTrimming = TextTrimming.CharacterEllipsis;
        cmd.teamMenu = null;
        // The button and the menu below are both 320 wide and left-aligned, so the dropdown lines
        // up under the button.
        var teamBtn = new Button
        {
            Content = cmd.teamFace,
            Background = Brushes.White, BorderBrush = BrushOf("#D1D5DB"),
            BorderThickness = new AvaloniaThickness(1), CornerRadius = new AvaloniaCornerRadius(12),
            Padding = new AvaloniaThickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Left, Width = 320,
            HorizontalContentAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StdCur.Hand),
        };
        // The menu is an in-layout Border, not a Popup: it starts hidden and pushes the content
        // below it down when shown. Its content is teamHost, scrolling past 280.
        cmd.teamMenu = new Border
        {
            IsVisible = false, Width = 320, HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"),
            BorderThickness = new AvaloniaThickness(1), CornerRadius = new AvaloniaCornerRadius(12),
            Padding = new AvaloniaThickness(6, 4), Margin = new AvaloniaThickness(0, 4, 0, 0),
            BoxShadow = BoxShadows.Parse("0 16 40 0 #380F172A"),
            Child = new ScrollViewer { Content = cmd.teamHost,
                MaxHeight = 280 },
        };
        // ToggleTeamMenu opens and closes this menu from the button.
        teamBtn.Click += cmd.ToggleTeamMenu;

        // ============ NOTES ============
        cmd.notes = new TextBox { Text = JsonFields.S(cmd.job, "notes"), AcceptsReturn = true,
            MinHeight = 144, FontSize = 18,
            Watermark = "Job notes…", TextWrapping = TextWrapping.Wrap,
            BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new AvaloniaThickness(1),
            CornerRadius = new AvaloniaCornerRadius(8), Padding = new AvaloniaThickness(8, 6) };

        // Inline validation: a red note instead of stacked dialogs.
        cmd.error = new TextBlock { IsVisible = false, Foreground = BrushOf("#B91C1C"),
            FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new AvaloniaThickness(12, 0, 16, 0) };
        // Text of the error popup, capped at 240 wide to keep the bubble narrow.
        cmd.errorNote = new TextBlock { Foreground = BrushOf("#B91C1C"),
            FontWeight = FontWeight.SemiBold, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            MaxWidth = 240 };
        // No PlacementTarget is set here. Light dismiss is off, so outside clicks do not close it.
        cmd.errorPop = new Popup { Placement = PlacementMode.Right, IsLightDismissEnabled = false,
            Child = new Border { Background = Brushes.White, BorderBrush = Brushes.Black,
                BorderThickness = new AvaloniaThickness(2), CornerRadius = new AvaloniaCornerRadius(8),
                Padding = new AvaloniaThickness(10, 8), Margin = new AvaloniaThickness(8, 0, 0, 0),
                MaxWidth = 260, Child = cmd.errorNote } };
        // errorField starts null on each sheet.
        cmd.errorField = null;

        // ============ WIRING ============
        cmd.turn.Item2.IsCheckedChanged += cmd.OnTurnoverChanged;
        // Both Save buttons, this one and the footer's, go to OnSaveClicked, which runs SaveAsync
        // through Owner.Guard.
        cmd.saveHead.Click += cmd.OnSaveClicked;
        // The pills get their handlers only after the status, time, price and team controls exist.
        editWoHead.Click += cmd.OnWorkOrderClicked;
        invoiceHead.Click += cmd.OnInvoiceClicked;

        // Task menu entries.
        cmd.taskMenu.Child = new StackPanel();
        // Entries are added in this order, so it is also the on-screen order of the menu.
        cmd.AddTaskMenuItem("Generate and Print W/O", cmd.SaveAndPrintAsync);
        // The work order's PDF of the visit as saved, as the day card's menu entry of this name does.
        cmd.AddTaskMenuItem("Export W.O. PDF", () => PrintApptPdf(cmd.id, null, false));
        cmd.AddTaskMenuItem("Email Customer", cmd.SendConfirmationGuardedAsync);
        cmd.AddTaskMenuItem("Send confirmation", cmd.ConfirmAppointmentAsync);
        cmd.AddTaskMenuItem("1-Day T/O", cmd.ToggleTurnAsync);
        cmd.AddTaskMenuItem("Customer Media", cmd.OpenCustomerMediaAsync);
        // Reuses the billing label worked out for the top pill, so menu and pill read the same.
        cmd.AddTaskMenuItem(invHeadLabel, cmd.OpenBillingAsync);
        cmd.AddTaskMenuItem("Issue Refund", cmd.OpenRefundAsync);
        cmd.AddTaskMenuItem("Edit recurring services", cmd.OpenRecurringVisitsAsync);
        // OfficeAdmin() is checked once while the sheet opens; the delete entry is either added
        // now or not at all.
        if (OfficeAdmin()) cmd.AddTaskMenuItem("Delete Appointment", cmd.DeleteAppointmentAsync);

        // ============ REPEATS cadence ============
        cmd.freqWrap = new WrapPanel { Margin = new AvaloniaThickness(0, 4, 0, 0) };
        // Fills freqWrap, which is added under the "Repeats" caption in the body.
        cmd.BuildFrequencyChips();
        // ============ new-client finder (above Client Info when creating) ============
        Control? findBlock = null;
        // The customer finder exists only for new appointments; when editing, findBlock stays null
        // and is left out of the client section.
        if (cmd.creating)
        {
            // The finder's handlers run on the lookup panel, which keeps a reference back to this
            // sheet's cmd.
            var lookup = new ClientLookupPanel();
            lookup.owner = cmd;
            // The search box is prefilled only when the new job already names a client: the
            // trimmed "name", or else first and last joined by a space and trimmed (first "Ana",
            // last "" gives "Ana"). Without a client_id it starts empty.
            string prefill = "";
            if (cmd.clientId.Length > 0)
            {
                prefill = JsonFields.S(cmd.job, "name").Trim();
                if (prefill.Length == 0)
                    prefill = (JsonFields.S(cmd.job, "first") + " " + JsonFields.S(cmd.job, "last")).Trim();
            }
            // Its 0 generation and cleared fill flag are set before the text handler is attached.
            lookup.find = Field(prefill);
            // From here on customerBox points at the search box instead of the first-name box.
            cmd.customerBox = lookup.find;
            lookup.find.Watermark = "Search customer — name, phone, city or zip";
            lookup.hits = new StackPanel { Spacing = 0 };
            // Results scroll past 200 high with horizontal scrolling off, and stay hidden until
            // there are hits.
            lookup.hitScroll = new ScrollViewer { Content = lookup.hits, MaxHeight = 200,
                IsVisible = false, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = Brushes.White };
            // The new-client form starts hidden; the "Add new client" pill toggles it.
            lookup.addPanel = new StackPanel { Spacing = 4, IsVisible = false, Margin = new AvaloniaThickness(0, 4, 0, 0) };
            lookup.FirstNameBox = Field("");
            lookup.FirstNameBox.Watermark = "First name";
            lookup.LastNameBox = Field("");
            lookup.LastNameBox.Watermark = "Last name";
            lookup.PhoneBox = Field("");
            lookup.PhoneBox.Watermark = "Phone";
            lookup.EmailBox = Field("");
            lookup.EmailBox.Watermark = "Email";
            lookup.CityBox = Field("");
            lookup.CityBox.Watermark = "City";
            lookup.ZipBox = Field("");
            lookup.ZipBox.Watermark = "Zip";
            var saveNew = PillBtn("Save client", "#16A34A", "#166534");
            // Saving a new client goes through the lookup panel, not through cmd.
            saveNew.Click += lookup.OnSaveClientClicked;
            // City and zip share one row with an 8-unit gap column.
            var nzRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
            nzRow.Children.Add(lookup.CityBox);
            Grid.SetColumn(lookup.ZipBox, 2);
            nzRow.Children.Add(lookup.ZipBox);
            lookup.addPanel.Children.Add(lookup.FirstNameBox);
            lookup.addPanel.Children.Add(lookup.LastNameBox);
            lookup.addPanel.Children.Add(lookup.PhoneBox);
            lookup.addPanel.Children.Add(lookup.EmailBox);
            lookup.addPanel.Children.Add(nzRow);
            lookup.addPanel.Children.Add(saveNew);
            var useNew = PillBtn("Add new client", "#6D28D9", "#4C1D95");
            // Shows or hides addPanel.
            useNew.Click += lookup.ToggleAddPanel;
            // The counter and the flag are reset before TextChanged is attached, so prefilling the
            // box does not trigger a search.
            lookup.findGen = 0;
            lookup.fillingFind = false;
            // Every edit of the search box goes through OnFindTextChanged.
            lookup.find.TextChanged += lookup.OnFindTextChanged;

            // The row holds only the "Add new client" pill.
            var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            addRow.Children.Add(useNew);
            findBlock = new StackPanel { Spacing = 4,
                Margin = new AvaloniaThickness(0, 0, 0, 6), Children = { lookup.find, lookup.hitScroll, addRow, lookup.addPanel } };
        }

        // The right margin of 4, together with the scroll viewer's padding of 14, leaves room for
        // the scroll bar.
        var body = new StackPanel { Spacing = 8, Margin = new AvaloniaThickness(10, 8, 4, 12) };
        // Collects the client section's children in display order; the finder comes first only
        // when it exists.
        List<Control> demandKids = new();
        if (findBlock != null) demandKids.Add(findBlock);
        demandKids.Add(clientRow);
        demandKids.Add(addrRow);
        demandKids.Add(accessRow);
        demandKids.Add(cmd.addrText);
        // Street thumbnail in column 0 and map in column 2, with an 8-unit gap column between
        // them.
        Grid thumbRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            Margin = new AvaloniaThickness(0, 6, 0, 0) };
        thumbRow.Children.Add(cmd.street.Item1);
        thumbRow.Children.Add(cmd.map.Item1);
        demandKids.Add(thumbRow);
        demandKids.Add(cmd.thumbNote);
        // Section gets the collected controls as an array.
        body.Children.Add(Section("CLIENT & PROPERTY", demandKids.ToArray()));
        // Setting the column after the tile has been added still takes effect, since Grid reads
        // the attached property at layout time.
        Grid.SetColumn(cmd.map.Item1, 2);
        body.Children.Add(contact);
        body.Children.Add(Muted("PROPERTY DETAILS"));
        // The four-cell property grid follows its caption.
        body.Children.Add(propRow);
        // ACCESS block — one zone for codes; the box is always here to type into.
        body.Children.Add(new TextBlock { Text = "Access Codes / Lockbox  (you can enter multiple codes)", FontSize = 11,
            FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0F172A"),
            Margin = new AvaloniaThickness(0, 6, 0, 2) });
        // The access box is added outside any Section, directly under its caption.
        body.Children.Add(cmd.access);
        // SERVICE & DATE & STATUS row.
        var svcSection = Stack(Muted("SERVICE"), cmd.service, cmd.serviceHits);
        // Each column stacks a caption above its field; the service stack also holds the hidden
        // suggestion list.
        var dateSection = Stack(Muted("DATE"), cmd.date);
        var statusSection = Stack(Muted("STATUS"), cmd.statusBox);
        // Three equal columns with two 8-unit gaps: service, date, status.
        var serviceRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
        serviceRow.Children.Add(svcSection);
        Grid.SetColumn(dateSection, 2);
        Grid.SetColumn(statusSection, 4);
        serviceRow.Children.Add(dateSection);
        serviceRow.Children.Add(statusSection);
        // Service, date and status share the "SERVICE & SCHEDULE" section.
        body.Children.Add(Section("SERVICE & SCHEDULE", serviceRow));
        body.Children.Add(new TextBlock { Text = "Repeats", FontSize = 11,
            FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#334155") });
        // The cadence chips were built by BuildFrequencyChips before they are placed here.
        body.Children.Add(cmd.freqWrap);
        // Same three-column layout as the service row: start, duration, end.
        var timeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
        // Start and End use the rows returned by TimeSelect, not the boxes kept on cmd.
        var startSection = Stack(Muted("START"), startRow);
        // Duration stepper + adjust slider live under DURATION.
        var durSection = Stack(Muted("DURATION"), cmd.duration, cmd.durAdj);
        // The end row, like the start row, sits under its caption.
        var endSection = Stack(Muted("END"), endRow);
        timeRow.Children.Add(startSection);
        Grid.SetColumn(durSection, 2);
        Grid.SetColumn(endSection, 4);
        timeRow.Children.Add(durSection);
        timeRow.Children.Add(endSection);
        // Start, duration and end share one section.
        body.Children.Add(Section("TIME WINDOW", timeRow));
        // The team menu sits right under its button inside this section, so opening it pushes the
        // hint text down.
        body.Children.Add(Section("PRICING & PROVIDER",
            Muted("PRICE ($)"), priceRow, Muted("CLEANER"), teamBtn, cmd.teamMenu,
            new TextBlock { Text = "Check everyone on this job. Unassigned clears the team.",
                FontSize = 10, Foreground = BrushOf("#64748B") }));
        // Notes get their own section.
        body.Children.Add(Section("NOTES", cmd.notes));
        // For a new appointment the id handed over is below 1.
        body.Children.Add(ApptJobPanel(cmd.id, cmd.email, cmd.clientId));
        // Validation red — lives directly above the Cancel/Save row.
        body.Children.Add(cmd.error);

        // ============ FOOTER: Cancel ⟷ Save ============
        cmd.cancel = new Button
        {
            Content = new TextBlock { Text = "Cancel", Foreground = BrushOf("#0F172A"),
                FontWeight = FontWeight.Bold },
            Background = Brushes.White, BorderBrush = BrushOf("#334155"),
            BorderThickness = new AvaloniaThickness(2), CornerRadius = new AvaloniaCornerRadius(10),
            Padding = new AvaloniaThickness(8, 8), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StdCur.Hand),
        };
        // The "ink" class is added on top of the inline colours set above.
        cmd.cancel.Classes.Add("ink");
        // The Cancel button has its own pointer enter and leave handlers on cmd.
        cmd.cancel.PointerEntered += cmd.OnCancelPointerEnter;
        cmd.cancel.PointerExited += cmd.OnCancelPointerLeave;
        // Cancel's click runs CloseCancelPopup.
        cmd.cancel.Click += cmd.CloseCancelPopup;
        // The main Save stretches to fill its footer column and shares OnSaveClicked with the
        // header Save.
        var saveMain = Solid("Save", "#7C3AED");
        saveMain.HorizontalAlignment = HorizontalAlignment.Stretch;
        saveMain.Click += cmd.OnSaveClicked;
        // Cancel and Save get equal star columns with an 8-unit gap.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            Margin = new AvaloniaThickness(10, 0, 16, 10) };
        footer.Children.Add(cmd.cancel);
        Grid.SetColumn(saveMain, 2);
        footer.Children.Add(saveMain);

        // Body scrolls; head and footer stay put.
        var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new AvaloniaThickness(0, 0, 14, 0) };
        // With LastChildFill, the child added last takes the space left over, so top and footer
        // must be added before the scroll viewer, or the body would not fill the middle.
        var sheet = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        sheet.Children.Add(top);
        sheet.Children.Add(footer);
        sheet.Children.Add(scroll);
        // The sheet is shown before any metadata has loaded.
        ShowSheet(sheet, 980, false);

        // The task is discarded, so the sheet is already on screen while LoadMetaAsync runs.
        _ = cmd.LoadMetaAsync();
    }

    private sealed partial class AppointmentCommands
    {
        // Event handlers for the sheet's buttons and boxes; each runs the matching task.
        internal async void OnEditClientClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await OpenClientAsync();
        /// <summary>
        /// Fires on every selection change of the status box after it was wired.
        /// </summary>
        internal async void OnStatusChanged(object? sender, SelectionChangedEventArgs e) => await OnStatusPickedAsync();
        /// <summary>
        /// Wired to Item2 of the turnover toggle pair.
        /// </summary>
        internal async void OnTurnoverChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ToggleTurnoverAsync();
        /// <summary>
        /// Only Save is wrapped in Owner.Guard; the other handlers await their methods directly.
        /// </summary>
        internal async void OnSaveClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Guard(SaveAsync);
        /// <summary>
        /// Hooked to the "Edit W.O." pill.
        /// </summary>
        internal async void OnWorkOrderClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await OpenWorkOrderAsync();
        /// <summary>
        /// Same OpenBillingAsync as the billing entry in the Tasks menu.
        /// </summary>
        internal async void OnInvoiceClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await OpenBillingAsync();
    }
}
