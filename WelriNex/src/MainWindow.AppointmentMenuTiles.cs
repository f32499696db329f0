/*
 * Builds an appointment's action menu, a panel of client buttons, and an editor for one packet
 * slot, all for the main window. OpenApptMenu fills an AppointmentMenu with a cloned appointment
 * snapshot, then calls AddActionTile for each tile, which places the tiles in a two-column grid. A
 * click on a tile goes through MenuItemClickHandler, which closes the menu and then posts the
 * tile's action to the UI thread. The tile actions read the snapshot fields stored on the menu
 * (id, name, phone, address, date) and pass the work to methods on the owner window, several of
 * them through Owner.Guard. ClientActionPanel stacks full-width buttons that use the same
 * close-then-post pattern, and PacketSlotEditor sends "packet" operations to the API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        sealed partial class AppointmentMenu
        {
            /// <summary>
            /// Places each tile by the running Slot counter: a normal tile goes to column Slot % 2
            /// of row Slot / 2, and a wide tile goes to column 0 of that row and spans both
            /// columns. With the order used in OpenApptMenu, ten normal tiles fill rows 0–4 and the
            /// wide tile lands at Slot 10, in row 5. Cancel and Archive then take Slots 12 and 13,
            /// in row 6.
            /// </summary>
            internal void AddActionTile(string label, int icon, string bg, Action go, bool wide = false)
            {
                var a = new MenuItemClickHandler { Menu = this, Callback = go };
                // Inner layout of the tile: a 22-pixel column for the icon badge, an 8-pixel gap,
                // then the label, which takes the remaining width and wraps.
                var h = new Grid { ColumnDefinitions = new ColumnDefinitions("22,8,*") };
                h.HorizontalAlignment = HorizontalAlignment.Stretch;
                var b = h;
                b.Children.Add(new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(56, 255, 255, 255), 1), Child = new TextBlock { Text = Ico(icon), FontFamily = IconFont, FontSize = 13, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
                var m = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                var c = m;
                Grid.SetColumn(c, 2);
                b.Children.Add(c);
                // MinWidth 0 and a stretched alignment let the button shrink and grow with its
                // grid cell rather than with its label, so the two columns stay even.
                var p = new Button { Classes = { "quiet" }, Content = b, Background = BrushOf(bg), Foreground = Brushes.White, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), MinHeight = 44, MinWidth = 0, Margin = new Thickness(3), Padding = new Thickness(8, 7), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
                p.Click += a.OnClicked;
                // Read the column and row before Slot advances, so these values describe the cell
                // this tile occupies.
                int e = wide ? 0 : Slot % 2;
                int f = Slot / 2;
                // A wide tile uses two slots, so the next tile starts at the following row's first
                // column.
                if (wide)
                    Slot += 2;
                else
                    Slot++;
                // Rows are added only when needed and sized Auto, so the grid always has a row for
                // index f, and each row is as tall as its tallest tile.
                while (stack.RowDefinitions.Count <= f)
                    stack.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                Grid.SetColumn(p, e);
                Grid.SetRow(p, f);
                if (wide)
                    Grid.SetColumnSpan(p, 2);
                stack.Children.Add(p);
            }

            internal void AssignStaff()
            {
                // An id below 1, or one missing from the snapshot, means the appointment has no
                // server record yet, so there is nothing to assign staff to.
                int id = JsonFields.I(snap, "id");
                if (id < 1)
                {
                    Owner.Toast("Save the appointment first.");
                    return;
                }
                Owner.Guard(() => Owner.ShowStaffPicker(id, name));
            }
            internal void OpenMedia() => Owner.OpenApptMedia(snap, DateKey);

            internal void StartPayment() => Owner.Guard(OpenPayment);

            internal Task OpenPayment() => Owner.OpenBillingInvoice(snap, paid);

            internal void OpenMove() => Owner.OpenMovePhone(snap, DateKey, JsonFields.S(snap, "time"), JsonFields.S(snap, "end"));

            internal void ScheduleRecurring()
            {
                int id = JsonFields.I(snap, "id");
                if (id < 1)
                {
                    Owner.Toast("Save the appointment first.");
                    return;
                }
                // The callback given to the recurring-visits dialog does nothing, so this menu
                // takes no further step after that dialog finishes.
                Owner.Guard(() => Owner.OpenRecurringVisits(id, _ => { }));
            }
            internal void CallClient()
            {
                // phone comes from JsonFields.S in OpenApptMenu. An empty value stops here, before
                // the dialer is tried.
                if (phone.Length == 0)
                {
                    Owner.Toast("No phone number on file.");
                    return;
                }
                // Any error from the dialer is shown as a toast, so it does not escape from the
                // posted tile action.
                try
                {
                    Dial(phone);
                }
                catch (Exception e)
                {
                    Owner.Toast(e.Message);
                }
            }

            internal void OpenDirections()
            {
                if (addr.Length == 0)
                {
                    Owner.Toast("No address on file.");
                    return;
                }
                try
                {
                    // EscapeDataString percent-encodes the whole address, so spaces, commas and
                    // "&" remain inside the destination parameter and do not break the query
                    // string.
                    OpenBrowser("https://www.google.com/maps/dir/?api=1&destination=" + Uri.EscapeDataString(addr));
                }
                catch (Exception e)
                {
                    Owner.Toast(e.Message);
                }
            }

            internal void EstimateAppointment() => Owner.Guard(OpenEstimate);

            internal Task OpenEstimate() => Owner.OpenEstimateForJob(snap);

            internal void StartDayWorkOrders() => Owner.Guard(DayWorkOrdersTask);

            internal Task DayWorkOrdersTask() => Owner.OpenDayWorkOrders(DateKey);

            internal void OpenWorkOrder() => Owner.OpenWorkOrder(snap);

            /// <summary>
            /// The action runs only if the user confirms. It then applies to every appointment on
            /// DateKey, not only the one in the snapshot.
            /// </summary>
            internal void MarkDayDone() => Owner.ConfirmApptMenu(
                "Mark every job done",
                "Mark every appointment on " + Pretty(DateKey) + " completed, and close their work orders?",
                "Mark done",
                CompleteDay);

            internal Task CompleteDay() => Owner.ApptGenMaps("complete", DateKey);

            internal void ConfirmCancel() => Owner.ConfirmApptMenu(
                "Cancel this appointment",
                "Cancel this appointment for " + name + "?",
                "Cancel it",
                CancelAction ?? (CancelAction = CancelAppointmentAsync));

            /// <summary>
            /// The status is set to "Cancelled" first, and the open appointments are refreshed only
            /// after that call returns, so the refresh shows the new status. If the call throws, no
            /// refresh happens.
            /// </summary>
            internal async Task CancelAppointmentAsync()
            {
                await Owner._api.Call("appt_status", new Dictionary<string, object> { ["id"] = JsonFields.I(snap, "id"), ["status"] = "Cancelled" });
                await Owner.RefreshOpenAppts();
            }

            internal void ConfirmArchive() => Owner.ConfirmApptMenu(
                "Archive this appointment",
                "Archive this appointment for " + name + "? It will be hidden from the calendar. Invoices, work orders and photos stay on the customer record.",
                "Archive",
                ArchiveAction ?? (ArchiveAction = ArchiveAppointmentAsync));

            /// <summary>
            /// Uses "appt_delete" on the id. The confirmation text in ConfirmArchive describes the
            /// result as hiding the appointment from the calendar.
            /// </summary>
            internal async Task ArchiveAppointmentAsync()
            {
                await Owner._api.Call("appt_delete", new Dictionary<string, object> { ["id"] = JsonFields.I(snap, "id") });
                await Owner.RefreshOpenAppts();
            }
        }

        // The appointment's action menu: the customer and time on top, then a two-column grid of
        // action tiles. Each tile closes the menu before its action runs.
        private void OpenApptMenu(JsonElement snap, string date)
        {
            // snap is cloned because a JsonElement is tied to its JsonDocument. The clone stays
            // valid after that document is disposed, and the tile actions run later.
            var menu = new AppointmentMenu
            {
                Owner = this, snap = snap.Clone(), DateKey = date,
                name = JsonFields.S(snap, "name"), phone = JsonFields.S(snap, "phone"),
                addr = JsonFields.S(snap, "address"), paid = JsonFields.B(snap, "paid"),
                stack = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") },
            };
            menu.AddActionTile("Assign staff", 0xE716, "#6D28D9", menu.AssignStaff);
            menu.AddActionTile("Photos and videos", 0xE722, "#0F766E", menu.OpenMedia);
            // The label depends on the paid flag, but both labels open the same billing action,
            // which receives paid as an argument.
            menu.AddActionTile(menu.paid ? "View invoice" : "Take payment", 0xE8C7, "#047857", menu.StartPayment);
            menu.AddActionTile("Move", 0xE8AB, "#2563EB", menu.OpenMove);
            menu.AddActionTile("Repeat visits", 0xE8EE, "#7C3AED", menu.ScheduleRecurring);
            menu.AddActionTile("Call", 0xE717, "#0369A1", menu.CallClient);
            menu.AddActionTile("Directions", 0xE707, "#0E7490", menu.OpenDirections);
            menu.AddActionTile("Estimate", 0xE8EF, "#B45309", menu.EstimateAppointment);
            menu.AddActionTile("Work order", 0xE8A5, "#334155", menu.OpenWorkOrder);
            menu.AddActionTile("Day's work orders", 0xE8A5, "#475569", menu.StartDayWorkOrders);
            menu.AddActionTile("Mark the day done", 0xE73E, "#15803D", menu.MarkDayDone, true);
            menu.AddActionTile("Cancel", 0xE711, "#BE123C", menu.ConfirmCancel);
            menu.AddActionTile("Archive", 0xE7B8, "#64748B", menu.ConfirmArchive);
            string service = JsonFields.S(snap, "service");
            var head = new StackPanel { Spacing = 2, Margin = new Thickness(3, 0, 3, 8) };
            // An empty name falls back to the title "Appointment".
            head.Children.Add(new TextBlock { Text = menu.name.Length > 0 ? menu.name : "Appointment", FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
            // The service, with its separator, is added only when it is non-empty. Otherwise the
            // line shows just the date and time.
            head.Children.Add(new TextBlock { Text = Pretty(date) + "  " + JsonFields.S(snap, "time") + (service.Length > 0 ? "  ·  " + service : ""), FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            ShowApptMenu(new StackPanel { Children = { head, menu.stack } });
        }

        /// <summary>
        /// Ties one tile to its callback and its menu so that the click can close the owning menu.
        /// </summary>
        sealed class MenuItemClickHandler
        {
            public Action Callback;
            public AppointmentMenu Menu;
            /// <summary>
            /// Marks the event handled, closes the menu, and posts the action at Background
            /// priority. The action therefore runs after this click handler returns and the close
            /// is processed, rather than inside the click.
            /// </summary>
            internal void OnClicked(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                // The callback is copied to a local before the menu closes, so the posted delegate
                // is the one read at click time.
                Action b = Callback;
                Menu.Owner.CloseApptMenu();
                Avalonia.Threading.Dispatcher.UIThread.Post(b, Avalonia.Threading.DispatcherPriority.Background);
            }
        }

        sealed class ClientActionPanel
        {
            public MainWindow Owner;
            public StackPanel stack;
            public int apptId;
            public JsonElement snap;
            public string Day;
            public Func<Task> PrimaryTask;
            public Func<Task> SecondaryTask;
            /// <summary>
            /// Adds a full-width, left-aligned button below the ones already in the stack. Buttons
            /// appear in the order of the calls.
            /// </summary>
            internal void AddButton(string label, string bg, Action go)
            {
                var a = new ButtonClickHandler { Panel = this, Callback = go };
                var b = new Button
                {
                    Classes = { "quiet" },
                    Content = new TextBlock { Text = label, FontSize = 15, FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
                    Background = BrushOf(bg),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(10),
                    MinHeight = 48,
                    Padding = new Thickness(14, 10),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                b.Click += a.OnClicked;
                stack.Children.Add(b);
            }

            internal void UploadMedia() => Owner.Guard(UploadApptMediaTask);

            internal Task UploadApptMediaTask() => Owner.UploadApptMedia(apptId);

            internal void OpenGallery() => Owner.Guard(OpenGalleryTask);

            internal Task OpenGalleryTask() => Owner.GalleryOpenAsync(apptId, JsonFields.S(snap, "client_id"), null, true, 0);

            internal void OpenEmail() => Owner.OpenApptEmail(snap);

            internal void ShowCustomerMedia() => Owner.OpenCustomerMedia(snap);
            internal void OpenMenu() => Owner.OpenApptMenu(snap, Day);
        }

        sealed class ButtonClickHandler
        {
            public Action Callback;
            public ClientActionPanel Panel;
            /// <summary>
            /// Works like MenuItemClickHandler.OnClicked, except that Callback is read when Post is
            /// called, after the menu has closed.
            /// </summary>
            internal void OnClicked(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                Panel.Owner.CloseApptMenu();
                Avalonia.Threading.Dispatcher.UIThread.Post(Callback, Avalonia.Threading.DispatcherPriority.Background);
            }
        }
        sealed partial class PacketSlotEditor
        {
            public MainWindow Owner;
            public string key;
            public TextBlock file;
            public TextBlock note;
            public TextBox title;
            public TextBox blurb;
            public CheckBox welcome;
            public Window win;
            /// <summary>
            /// With no file picked, the method returns without calling the API. Otherwise the whole
            /// file is read into memory and sent in one request as base64 text, about four
            /// characters for every three bytes.
            /// </summary>
            internal async Task PickPacketFileAsync()
            {
                var picked = await Owner.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Packet file",
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("PDF or image") { Patterns = new[] { "*.pdf", "*.png", "*.jpg", "*.jpeg", "*.webp", "*.gif" } } }
                });
                if (picked.Count == 0)
                    return;
                await using (var src = await picked[0].OpenReadAsync())
                using (var ms = new MemoryStream())
                {
                    // The file is copied to a MemoryStream first because ToArray needs the
                    // complete contents before encoding.
                    await src.CopyToAsync(ms);
                    await Owner._api.CallSlow("packet", new Dictionary<string, object>
                    {
                        ["op"] = "upload",
                        ["slot"] = key,
                        ["filename"] = picked[0].Name,
                        ["data_base64"] = Convert.ToBase64String(ms.ToArray())
                    });
                    // The labels are updated only after the upload call returns. If that call
                    // throws, they keep their previous text.
                    file.Text = picked[0].Name;
                    note.Text = "File stored.";
                    note.Foreground = BrushOf("#047857");
                }
            }

            /// <summary>
            /// The window closes inside the guarded lambda, after the save call returns, so a
            /// failed save leaves it open. This method does not wait for the lambda to finish.
            /// </summary>
            internal async Task SaveSettings()
            {
                Owner.Guard(async () =>
                {
                    await Owner._api.Call("packet", new Dictionary<string, object>
                    {
                        ["op"] = "save",
                        ["welcome"] = welcome.IsChecked == true,
                        ["intake_title"] = title.Text ?? "",
                        ["intake_blurb"] = blurb.Text ?? ""
                    });
                    win.Close();
                });
            }
            internal async Task RemoveSlot()
            {
                Owner.Guard(async () =>
                {
                    await Owner._api.Call("packet", new Dictionary<string, object> { ["op"] = "remove", ["slot"] = key });
                    win.Close();
                });
            }
            internal async Task ClearHistory()
            {
                Owner.Guard(async () =>
                {
                    await Owner._api.Call("packet", new Dictionary<string, object> { ["op"] = "clear_history" });
                    win.Close();
                });
            }
            internal async Task SaveAllPdfs()
            {
                // If the user cancels the folder picker, the method returns before any API call.
                var picked = await Owner.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = "Folder for PDFs" });
                if (picked.Count == 0)
                    return;
                Owner.Guard(async () =>
                {
                    // The folder's local file-system path is sent as "dir", and "n" in the result
                    // is the number of PDFs saved.
                    var r = JsonFields.D(await Owner._api.CallSlow("packet", new Dictionary<string, object> { ["op"] = "save_pdfs", ["dir"] = picked[0].Path.LocalPath }));
                    // The word is pluralized by count: n = 1 gives "1 PDF saved.", while 0 or 3
                    // give "0 PDFs saved." and "3 PDFs saved."
                    Owner.Toast(JsonFields.I(r, "n") + " PDF" + (JsonFields.I(r, "n") == 1 ? "" : "s") + " saved.");
                });
            }
        }
    }
}
