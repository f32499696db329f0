using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.Win32;
using SkiaSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class ConfirmAdjustState
        {
            /// <summary>
            /// Saves the new date, time and cleaner, refreshes the screen behind the
            /// popup and then offers to notify the customer and the cleaner.
            /// </summary>
            internal async Task Reschedule()
            {
                // Any failure in the save or the redraw lands in the catch, which resets the
                // saving flag and re-enables the confirm button so the user can retry.
                try
                {
                    // An empty provider is sent as "Unassigned" rather than as an empty string.
                    await Owner._api.Call("appt_reschedule", new Dictionary<string, object>
                    {
                        ["id"] = AppointmentId,
                        ["date"] = date,
                        ["start"] = start,
                        ["end"] = end,
                        ["provider_id"] = providerId,
                        ["provider"] = provider.Length == 0 ? "Unassigned" : provider,
                        ["status"] = status,
                    });
                    // The popup is closed before the redraw and before OfferNotify, which opens
                    // the next dialog.
                    Owner.ClosePop();
                    if (Owner._screen == "dashboard")
                    {
                        await Owner.ShowDashboard(Owner._dashDate);
                    }
                    else
                    {
                        // _listDate is set before RenderWeek so the list redraw starts from the
                        // appointment's new date, not the old one.
                        Owner._listDate = date;
                        await Owner.RenderWeek(0);
                    }
                    // The notice offer only comes after the save and the redraw have both
                    // succeeded. If either throws, no notice is offered.
                    await Owner.AskNotifyForChange(AppointmentId, providerId, name, oldWhen,
                        Pretty(date) + " " + start, job);
                }
                catch (Exception ex)
                {
                    err.Text = ex.Message;
                    err.IsVisible = true;
                    saving = false;
                    yes.IsEnabled = true;
                }
            }
        }

        private sealed class NotifyDialog
        {
            public JsonElement opts;
            public MainWindow Owner;
            public bool sending;
            public Button SubmitButton;
            public int Id;
            public string providerId;
            public string name;
            public string oldWhen;
            public string newWhen;
            public CheckBox custEmail;
            public CheckBox custSms;
            public CheckBox provEmail;
            public CheckBox provSms;
            public TextBlock note;
            public Button skip;

            /// <summary>
            /// One channel toggle. A locked channel is shown unticked and disabled,
            /// with the server's reason underneath.
            /// </summary>
            internal CheckBox CreateToggle(string key, string label, out TextBlock why)
            {
                // A key missing from opts leaves rule as a default element whose ValueKind is
                // Undefined. That toggle then comes out unticked and enabled.
                JsonElement rule = opts.ValueKind == JsonValueKind.Object && opts.TryGetProperty(key, out var found)
                    ? found : default(JsonElement);
                // The server may send "on" either as 1 or as true, so both are accepted. The same
                // holds for "lock".
                bool on = rule.ValueKind == JsonValueKind.Object
                    && (JsonFields.I(rule, "on") == 1 || JsonFields.B(rule, "on"));
                bool locked = rule.ValueKind == JsonValueKind.Object
                    && (JsonFields.I(rule, "lock") == 1 || JsonFields.B(rule, "lock"));
                // A locked channel is forced unticked even when "on" is set, so SendAsync never
                // reports it as chosen.
                var box = new CheckBox
                {
                    Content = label,
                    IsChecked = on && !locked,
                    IsEnabled = !locked,
                    FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#111827"),
                };
                why = new TextBlock
                {
                    Text = JsonFields.S(rule, "why"),
                    FontSize = 10,
                    Foreground = BrushOf("#9F1239"),
                    IsVisible = JsonFields.S(rule, "why").Length > 0,
                };
                return box;
            }

            internal void CloseDialog()
            {
                Owner.ClosePop();
            }

            internal void Send()
            {
                // The sending flag blocks a second send while one is in flight. It is cleared only
                // on failure, since success hides the submit button.
                if (sending) return;
                sending = true;
                SubmitButton.IsEnabled = false;
                // This is fire-and-forget on purpose. SendAsync catches its own exceptions and
                // shows them in the note.
                _ = SendAsync();
            }

            internal async Task SendAsync()
            {
                try
                {
                    // IsChecked is nullable, so only an explicit true counts as 1. Null and false
                    // both send 0.
                    JsonElement result = await Owner._api.Call("appt_notify_send", new Dictionary<string, object>
                    {
                        ["id"] = Id,
                        ["provider_id"] = providerId,
                        ["customer"] = name,
                        ["old_when"] = oldWhen,
                        ["new_when"] = newWhen,
                        ["cust_email"] = custEmail.IsChecked == true ? 1 : 0,
                        ["cust_sms"] = custSms.IsChecked == true ? 1 : 0,
                        ["prov_email"] = provEmail.IsChecked == true ? 1 : 0,
                        ["prov_sms"] = provSms.IsChecked == true ? 1 : 0,
                    });
                    var lines = new List<string>();
                    // Result lines are shown in this fixed order. Keys that are missing or empty
                    // are skipped.
                    foreach (string key in new[] { "cust_email", "cust_sms", "prov_email", "prov_sms" })
                    {
                        string line = JsonFields.S(result, key);
                        if (line.Length > 0) lines.Add(line);
                    }
                    note.Foreground = BrushOf("#166534");
                    // The reschedule is already saved by this point, so an empty result still
                    // reads as saved.
                    note.Text = lines.Count == 0 ? "Saved. Nothing was sent." : string.Join("\n", lines);
                    note.IsVisible = true;
                    SubmitButton.IsVisible = false;
                    skip.Content = "Close";
                }
                catch (Exception ex)
                {
                    note.Foreground = BrushOf("#9F1239");
                    note.Text = ex.Message;
                    note.IsVisible = true;
                    sending = false;
                    SubmitButton.IsEnabled = true;
                }
            }
        }

        private sealed class ChecklistPanel
        {
            public MainWindow Owner;
            public List<JsonElement> templates;
            public StackPanel list;
            public TextBox search;

            // Under Guard, so a refused name shows the server's text.
            internal async void OnNewChecklistClick(object sender, RoutedEventArgs e) => await Owner.Guard(async () =>
            {
                string name = await Owner.ClAskText("New checklist", "Checklist name", "Custom checklist");
                // A cancelled or empty name returns before any server call, so nothing is created.
                if (string.IsNullOrEmpty(name)) return;
                JsonElement created = await Owner._api.Call("checklist", new Dictionary<string, object>
                {
                    ["op"] = "create",
                    ["name"] = name,
                });
                // The new checklist is opened first, then the board is redrawn so it shows up in
                // the library.
                await Owner.OpenChecklist(JsonFields.I(created, "id"));
                await Owner.RenderChecklistBoard();
            });

            internal async void OnOpenFirstClick(object sender, RoutedEventArgs e)
            {
                if (templates.Count == 0)
                {
                    Owner.Toast("Create a checklist first. The library sits beside the editor.");
                    return;
                }
                // This opens the first template of the full list, not the first one that matches
                // the search. Under Guard, as the New button is, so a failed load shows its message.
                await Owner.Guard(() => Owner.OpenChecklist(JsonFields.I(templates[0], "id")));
            }

            internal void Render()
            {
                // A new filter is built on every render, so it always holds the current search
                // text. A null search box counts as an empty search.
                var filter = new SearchFilter();
                filter.Owner = this;
                list.Children.Clear();
                filter.SearchText = search.Text?.Trim() ?? "";
                List<JsonElement> shown = templates.Where(filter.MatchesSearch).ToList();
                // The same empty message appears when templates exist but none match the search.
                if (shown.Count == 0)
                {
                    list.Children.Add(new TextBlock
                    {
                        Text = "No lists yet.",
                        FontSize = 13,
                        Foreground = BrushOf("#64748B"),
                    });
                    return;
                }
                foreach (JsonElement item in shown)
                {
                    var commands = new ChecklistCommands();
                    commands.Filter = filter;
                    // The clone stays valid on its own, without depending on the document the list
                    // was parsed from.
                    JsonElement t = item.Clone();
                    commands.Id = JsonFields.I(t, "id");
                    commands.name = JsonFields.S(t, "name");
                    // Anything not marked "system", including a missing kind, is treated as custom
                    // and gets the Archive link.
                    bool custom = JsonFields.S(t, "kind") != "system";
                    Border card = ClCard();
                    card.Padding = new Thickness(12);
                    var info = new StackPanel { Spacing = 2 };
                    info.Children.Add(new TextBlock
                    {
                        Text = commands.name + (custom ? "   Custom" : "   Starter"),
                        FontWeight = FontWeight.Black,
                        Foreground = BrushOf("#0F172A"),
                        TextWrapping = TextWrapping.Wrap,
                    });
                    info.Children.Add(new TextBlock
                    {
                        Text = JsonFields.I(t, "item_count").ToString() + " items  ·  attached to "
                            + JsonFields.I(t, "assign_count").ToString() + " appointments",
                        FontSize = 11,
                        Foreground = BrushOf("#64748B"),
                    });
                    commands.links = new WrapPanel { Orientation = Orientation.Horizontal };
                    commands.AddLink("Edit", "#6D28D9", commands.Edit);
                    commands.AddLink("Print", "#334155", commands.Print);
                    commands.AddLink("PDF", "#B91C1C", commands.ExportPdf);
                    commands.AddLink("Duplicate", "#075985", commands.DuplicateChecklist);
                    if (custom)
                    {
                        // A custom list is renamed in its name card (checklist_save rename, MainWindow.CompetitionDeskTools.cs).
                        commands.AddLink("Rename", "#6D28D9", commands.Rename);
                        commands.AddLink("Archive", "#BE123C", commands.ArchiveChecklist);
                    }
                    // The info column takes the remaining width and the links column sizes to its
                    // buttons.
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                    row.Children.Add(info);
                    Grid.SetColumn(commands.links, 1);
                    commands.links.VerticalAlignment = VerticalAlignment.Center;
                    row.Children.Add(commands.links);
                    card.Child = row;
                    list.Children.Add(card);
                }
            }

            internal void OnSearchChanged(object sender, TextChangedEventArgs e)
            {
                Render();
            }
        }

        private sealed class ChecklistCardHandler
        {
            public Border card;
            public JsonElement snap;
            public ChecklistPanel Owner;
            public Func<Task> OpenAction;

            internal void OnCardEnter(object sender, PointerEventArgs e)
            {
                card.BorderBrush = BrushOf("#7C3AED");
            }

            internal void OnCardLeave(object sender, PointerEventArgs e)
            {
                card.BorderBrush = BrushOf("#DDD6FE");
            }

            internal async void OnCardPressed(object sender, PointerPressedEventArgs e)
            {
                // Only a left-button press opens the card. Marking the event handled keeps it from
                // bubbling further.
                if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                // OpenAction defaults to opening this card's own snapshot id the first time the
                // card is pressed.
                if (OpenAction == null) OpenAction = OpenSnapshot;
                await Owner.Owner.Guard(OpenAction);
            }

            internal Task OpenSnapshot()
            {
                return Owner.Owner.OpenChecklist(JsonFields.I(snap, "id"));
            }
        }

        private sealed class SearchFilter
        {
            public string SearchText;
            public ChecklistPanel Owner;

            internal bool MatchesSearch(JsonElement t)
            {
                // An empty search matches every template. Otherwise the match is a
                // case-insensitive substring test on the name.
                return SearchText.Length == 0
                    || JsonFields.S(t, "name").Contains(SearchText, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed partial class ChecklistCommands
        {
            public WrapPanel links;
            public int Id;
            public string name;
            public SearchFilter Filter;

            internal void AddLink(string text, string color, Func<Task> go)
            {
                // Each link gets its own handler, so every button keeps its own action.
                var handler = new GuardedActionHandler();
                handler.owner = this;
                handler.action = go;
                var button = new Button
                {
                    Content = text,
                    Background = Brushes.Transparent,
                    Foreground = BrushOf(color),
                    BorderThickness = new Thickness(0),
                    FontWeight = FontWeight.Bold,
                    FontSize = 12,
                    Padding = new Thickness(8, 2),
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                button.Click += handler.OnGuardedClick;
                links.Children.Add(button);
            }

            internal Task Edit()
            {
                return Filter.Owner.Owner.OpenChecklist(Id);
            }

            internal Task Print()
            {
                // The last argument picks the output: false prints, true produces the PDF.
                return Filter.Owner.Owner.PrintChecklist(Id, false);
            }

            internal Task ExportPdf()
            {
                return Filter.Owner.Owner.PrintChecklist(Id, true);
            }

            internal Task Rename()
            {
                Filter.Owner.Owner.OpenChecklistEdit(Id, name);
                return Task.CompletedTask;
            }
        }
    }
}
