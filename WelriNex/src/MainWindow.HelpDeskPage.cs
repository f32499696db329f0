/*
 * Supports the main window's help desk page and a few of its handlers. Small closure-style classes
 * capture the window and either one JSON snapshot or the page's controls, then serve as click, key
 * or async callbacks. Every help desk request goes through _api.Call("helpdesk", ...) with an "op"
 * key (search, article, chat, create_ticket, my_tickets or thread). Results are drawn into panels
 * or handed to window methods such as PaintHelp, ShowCard, OpenTickets and OpenTicketThread.
 * Article clicks, ticket clicks and Enter-key searches run their work through the window's Guard.
 * The appointments refresh is a hand-written async state machine that resets the list date to
 * today and awaits ShowScreen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class AppointmentsScope
        {
            // Starts the machine below: the list goes back to today and the screen is shown again.
            internal Task RefreshAsync()
            {
                // State -1 marks a machine that has not run yet. Start runs MoveNext on the
                // calling thread until the first await that does not finish at once. The returned
                // Task completes when MoveNext calls SetResult or SetException.
                var machine = new RefreshMachine { Owner = this, State = -1, Builder = AsyncTaskMethodBuilder.Create() };
                machine.Builder.Start(ref machine);
                return machine.Builder.Task;
            }

            internal partial struct RefreshMachine : IAsyncStateMachine
            {
                /// <summary>
                /// -1 means not started or resumed, 0 means suspended on Awaiter, and -2 means
                /// finished; MoveNext branches on this value.
                /// </summary>
                public int State;
                public AsyncTaskMethodBuilder Builder;
                public AppointmentsScope Owner;
                /// <summary>
                /// Keeps the pending awaiter across a suspension so the resumed run in state 0 can
                /// read it back.
                /// </summary>
                private TaskAwaiter Awaiter;

                /// <summary>
                /// The first run sets the date, starts ShowScreen and, if that task is still
                /// pending, stores the awaiter, switches to state 0 and returns. The resumed run
                /// reloads and clears the awaiter. Both paths then reach GetResult, which rethrows
                /// any ShowScreen failure into the catch.
                /// </summary>
                void IAsyncStateMachine.MoveNext()
                {
                    int num = State;
                    AppointmentsScope scope = Owner;
                    try
                    {
                        TaskAwaiter awaiter;
                        if (num != 0)
                        {
                            // Set before ShowScreen so the screen is drawn for today and not for
                            // whichever day was viewed last.
                            scope.Owner._listDate = scope.Owner._today;
                            awaiter = scope.Owner.ShowScreen(scope.name).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int next = 0;
                                num = next;
                                State = next;
                                Awaiter = awaiter;
                                // The state is set before registering the continuation; otherwise
                                // the callback would re-enter the first branch and set the date
                                // and show the screen a second time.
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            // Cleared so the machine does not keep the completed awaiter alive.
                            Awaiter = default(TaskAwaiter);
                            int next = -1;
                            num = next;
                            State = next;
                        }

                        awaiter.GetResult();
                    }
                    catch (Exception exception)
                    {
                        // Both exits set -2; the exception reaches whoever awaits the Task
                        // returned by RefreshAsync.
                        State = -2;
                        Builder.SetException(exception);
                        return;
                    }

                    State = -2;
                    Builder.SetResult();
                }

                /// <summary>
                /// Hands the boxed copy of the struct to the builder so resumptions run on that one
                /// heap instance.
                /// </summary>
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    Builder.SetStateMachine(stateMachine);
                }
            }
        }

        /// <summary>
        /// Captures the grid, the window and one JSON snapshot so a cell's add helper and click
        /// handler can reach them later without extra parameters.
        /// </summary>
        private sealed class GridCellClosure
        {
            public Grid grid;
            public MainWindow WindowOwner;
            public JsonElement snap;
            public GridCellClosure()
            {
            }

            internal void AddToGrid(Control c, int col)
            {
                // Only the column is attached here; the child's row is left unset.
                Grid.SetColumn(c, col);
                grid.Children.Add(c);
            }

            internal void OnCellClick(object sender, RoutedEventArgs e)
            {
                // Passes the whole snapshot plus its "date", "time" and "end" strings, read
                // through JsonFields.S, to OpenMovePhone.
                WindowOwner.OpenMovePhone(snap, JsonFields.S(snap, "date"), JsonFields.S(snap, "time"), JsonFields.S(snap, "end"));
            }
        }

        /// <summary>
        /// Loads the unfiltered article list for the help page; token holds the desk screen value
        /// captured when the load began.
        /// </summary>
        private sealed class HelpLoader
        {
            public MainWindow WindowOwner;
            public string token;
            internal async Task StartSearch()
            {
                JsonElement catalog = await WindowOwner._api.Call("helpdesk", new Dictionary<string, object> { ["op"] = "search" });
                // The call can finish after the user has left the screen or after the host is
                // gone. Comparing the captured token with the current _deskScreen drops such stale
                // results instead of painting them over another page.
                if (WindowOwner._deskScreen != token || WindowOwner._host == null)
                {
                    return;
                }

                WindowOwner.PaintHelp(catalog, "");
            }
        }

        /// <summary>
        /// Holds the controls of a built help page so the search, chat and ticket callbacks can
        /// read inputs and write results.
        /// </summary>
        private sealed class HelpPageState
        {
            public StackPanel articles;
            public MainWindow WindowOwner;
            public TextBox search;
            public TextBox chatBox;
            public TextBlock chatOut;
            public TextBox subject;
            public TextBox desc;
            public ComboBox priority;
            public TextBlock ticketNote;
            internal void RenderArticles(JsonElement pack)
            {
                // Clearing first makes each search replace the earlier results instead of
                // appending to them.
                articles.Children.Clear();
                List<JsonElement> list = JsonFields.List(pack, "articles");
                // An empty list shows one placeholder line and no category headers.
                if (list.Count == 0)
                {
                    articles.Children.Add(new TextBlock
                    {
                        Text = "No articles match.",
                        Foreground = BrushOf("#64748B"),
                        Margin = new Thickness(4, 8),
                    });
                    return;
                }

                // Articles with an empty category fall under "General", and groups are sorted by
                // name. For example, categories "Billing", "" and "Access" give the headers
                // ACCESS, BILLING and GENERAL in that order, each followed by its articles in
                // their original order.
                foreach (var group in list.GroupBy(a => { string category = JsonFields.S(a, "category"); return category.Length > 0 ? category : "General"; }).OrderBy(g => g.Key))
                {
                    articles.Children.Add(new TextBlock
                    {
                        Text = group.Key.ToUpperInvariant(),
                        FontSize = 11,
                        FontWeight = FontWeight.ExtraBold,
                        Foreground = BrushOf("#6D28D9"),
                        Margin = new Thickness(2, 10, 0, 2)
                    });
                    foreach (JsonElement article in group)
                    {
                        ArticleItemClosure item = new ArticleItemClosure();
                        item.PanelOwner = this;
                        // Clone gives the closure an element that stays valid after the response's
                        // document goes away, since the click may come long after rendering.
                        item.snap = article.Clone();
                        // Kept on the closure because OpenArticle falls back to this title when
                        // the full article has none.
                        item.title = JsonFields.S(item.snap, "title");
                        string summary = JsonFields.S(item.snap, "summary");
                        StackPanel body = new StackPanel { Spacing = 2 };
                        body.Children.Add(new TextBlock
                        {
                            Text = item.title.Length > 0 ? item.title : "Article",
                            FontWeight = FontWeight.Bold,
                            FontSize = 14,
                            Foreground = BrushOf("#0F172A"),
                            TextWrapping = TextWrapping.Wrap
                        });
                        if (summary.Length > 0)
                        {
                            body.Children.Add(new TextBlock
                            {
                                Text = summary,
                                FontSize = 12,
                                Foreground = BrushOf("#475569"),
                                TextWrapping = TextWrapping.Wrap
                            });
                        }

                        Button card = new Button
                        {
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                            Background = Brushes.White,
                            BorderBrush = BrushOf("#E2E8F0"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(10),
                            Padding = new Thickness(12, 8),
                            Cursor = new Cursor(StandardCursorType.Hand),
                            Content = body
                        };

                        // Each card gets its own closure, so a click opens the article captured
                        // for that card.
                        card.Click += item.OnArticleClick;

                        articles.Children.Add(card);
                    }
                }
            }

            internal async Task SearchArticles()
            {
                // A null search box becomes an empty query.
                JsonElement pack = await WindowOwner._api.Call("helpdesk", new Dictionary<string, object> { ["op"] = "search", ["q"] = search.Text ?? "" });
                RenderArticles(pack);
            }

            internal async void OnKeyDown(object sender, KeyEventArgs e)
            {
                // Only Enter starts a search; other keys return without a call.
                if (e.Key != Key.Enter)
                {
                    return;
                }

                await WindowOwner.Guard(SearchArticles);
            }

            internal async Task SendChat()
            {
                JsonElement r = await WindowOwner._api.Call("helpdesk", new Dictionary<string, object> { ["op"] = "chat", ["message"] = chatBox.Text ?? "" });
                // The reply replaces any earlier chat output.
                chatOut.Text = JsonFields.S(r, "reply");
                chatOut.Foreground = BrushOf("#1E293B");
            }

            internal async Task CreateTicket()
            {
                JsonElement r = await WindowOwner._api.Call("helpdesk", new Dictionary<string, object>
                {
                    ["op"] = "create_ticket",
                    ["subject"] = subject.Text ?? "",
                    ["description"] = desc.Text ?? "",
                    ["priority"] = priority.SelectedItem?.ToString() ?? "normal",
                    ["chat_context"] = chatOut.Text ?? ""
                });
                ticketNote.Text = "Ticket " + JsonFields.S(r, "ticket_number") + " is open.";
            }

            internal async Task LoadMyTickets()
            {
                JsonElement pack = await WindowOwner._api.Call("helpdesk", new Dictionary<string, object> { ["op"] = "my_tickets" });
                // The ticket list is handed to OpenTickets instead of being rendered here.
                WindowOwner.OpenTickets(pack);
            }
        }

        private sealed class ArticleItemClosure
        {
            public JsonElement snap;
            public string title;
            public HelpPageState PanelOwner; public Func<Task> OpenArticleHandler;
            internal async void OnArticleClick(object sender, RoutedEventArgs e)
            {
                // The delegate is cached in OpenArticleHandler on the first click and reused
                // afterwards.
                await PanelOwner.WindowOwner.Guard(OpenArticleHandler ?? (OpenArticleHandler = OpenArticle));
            }

            internal async Task OpenArticle()
            {
                // Only the id from the list snapshot, read with JsonFields.I, is sent; the body
                // comes back from the server.
                JsonElement page = await PanelOwner.WindowOwner._api.Call("helpdesk", new Dictionary<string, object> { ["op"] = "article", ["id"] = JsonFields.I(snap, "id") });
                // If the response has no "article" property, a default JsonElement is read
                // instead.
                JsonElement article = page.TryGetProperty("article", out JsonElement p) ? p : new JsonElement();
                string body = JsonFields.S(article, "body");
                // The server's title wins when it is non-empty; otherwise the title captured at
                // render time is shown.
                PanelOwner.WindowOwner.ShowCard(JsonFields.S(article, "title").Length > 0 ? JsonFields.S(article, "title") : title, new TextBlock
                {
                    Text = body,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14,
                    Foreground = BrushOf("#1E293B")
                }, 560, false);
            }
        }

        private sealed class ScrollClosure
        {
            /// <summary>
            /// A vertical offset to apply to the dashboard scroll viewer when ScrollToOffset runs.
            /// </summary>
            public double Offset;
            public MainWindow WindowOwner;
            internal void ScrollToOffset()
            {
                if (WindowOwner._dashScroll != null)
                {
                    // Keeps the current horizontal offset and replaces only the vertical one; when
                    // _dashScroll is null nothing happens.
                    WindowOwner._dashScroll.Offset = new Vector(WindowOwner._dashScroll.Offset.X, Offset);
                }
            }
        }

        /// <summary>
        /// Shares the window and the ticket list window among the per-ticket closures.
        /// </summary>
        private sealed class TicketListState
        {
            public MainWindow WindowOwner;
            public Window win;
        }

        private sealed partial class CardOpenClosure
        {
            public JsonElement snap;
            public TicketListState WindowClosure; public Func<Task> OpenCardHandler;

            internal async void OnOpenClick(object sender, RoutedEventArgs e)
            {
                // The delegate is created on the first click and reused for every later click.
                await WindowClosure.WindowOwner.Guard(OpenCardHandler ??= OpenCard);
            }

            internal async Task OpenCard()
            {
                // Only the ticket id from the snapshot is sent; the thread data and the list
                // window are passed to OpenTicketThread.
                JsonElement data = await WindowClosure.WindowOwner._api.Call("helpdesk", new Dictionary<string, object> { ["op"] = "thread", ["id"] = JsonFields.I(snap, "id") });
                WindowClosure.WindowOwner.OpenTicketThread(data, WindowClosure.win);
            }
        }
    }
}
