/*
 * Runs the competitor-research panel: it loads defaults and searches through the
 * "competition_research" service, stores the returned rows on the window, and re-renders them when
 * a sort header is clicked. Each search increments a token shared on the window. A response or
 * cleanup step whose captured token no longer matches is dropped, so an older request cannot
 * overwrite a newer one. Sort key and direction are also kept on the window, set by the sort
 * handler and read by the row comparer. A separate small context holds a URL and a popup window
 * for its copy and close actions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class CompetitionContext
        {
            /// <summary>
            /// Fills the ZIP and own-company name from the service defaults. If no rows are loaded
            /// and a ZIP is known, it searches once with fresh off. If that still leaves no rows,
            /// including after a failed search, it searches again with fresh on, and fresh stays
            /// true afterwards.
            /// </summary>
            internal async Task LoadDefaultsAsync()
            {
                var d = await Owner._api.Call("competition_research", new Dictionary<string, object?> { ["op"] = "defaults" });
                // A newer search has started since this context's token was taken, so these
                // defaults are discarded.
                if (token != Owner._crToken) return;
                string zipText = JsonFields.S(d, "zip");
                if (zipText.Length > 0) { Owner._crZip = zipText; zip.Text = zipText; hint.Text = "From company settings"; }
                if (JsonFields.S(d, "name").Length > 0) { Owner.ownCompanyName = JsonFields.S(d, "name"); own.Text = Owner.ownCompanyName; }
                if (Owner._crRows.Count == 0 && Owner._crZip.Length > 0) { Owner._crFresh = false; await FetchRowsAsync(); }
                if (Owner._crRows.Count == 0 && Owner._crZip.Length > 0) { Owner._crFresh = true; await FetchRowsAsync(); }
            }

            internal async Task FetchRowsAsync()
            {
                Owner._crZip = (zip.Text ?? "").Trim();
                Owner.researchQuery = (q.Text ?? "").Trim();
                // An empty query falls back to "house cleaning" so the search always has a term.
                if (Owner.researchQuery.Length == 0) Owner.researchQuery = "house cleaning";
                Owner.radiusMiles = CrVal(rad, 20);
                Owner._crLimit = CrVal(limit, 20);
                // This check runs before the token is bumped, so an empty ZIP does not cancel a
                // search already in flight.
                if (Owner._crZip.Length == 0) { ShowMessage("Enter a ZIP or city."); return; }
                // Taking a new token makes every earlier pending response discard itself at its
                // token checks.
                int my = ++Owner._crToken;
                go.IsEnabled = false;
                ShowProgress("Finding that area…", 4);
                body.Children.Clear();
                body.Children.Add(new TextBlock { Text = "Searching Google Places…", Foreground = BrushOf("#6D28D9"), FontWeight = FontWeight.Black, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 28), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
                try
                {
                    var d = await Owner._api.CallSlow("competition_research", new Dictionary<string, object?>
                    {
                        ["op"] = "search", ["zip"] = Owner._crZip, ["radius"] = Owner.radiusMiles, ["q"] = Owner.researchQuery, ["fresh"] = Owner._crFresh
                    });
                    if (my != Owner._crToken) return;
                    Owner._crRows.Clear();
                    // Clone keeps each row valid after the response's JSON document is gone.
                    foreach (var x in JsonFields.List(d, "rows")) Owner._crRows.Add(x.Clone());
                    Owner._crArea = JsonFields.S(d, "area");
                    if (JsonFields.S(d, "company_name").Length > 0) Owner.ownCompanyName = JsonFields.S(d, "company_name");
                    ShowProgress("Scorecard updated", 100);
                    RenderResults();
                    // The "Scorecard updated" bar stays up for 1.2 seconds and is then hidden,
                    // unless a newer search has taken over the bar.
                    await Task.Delay(1200);
                    if (my == Owner._crToken) progWrap.IsVisible = false;
                }
                catch (Exception e)
                {
                    if (my != Owner._crToken) return;
                    string m = e.Message.Length > 0 ? e.Message : "Could not reach the research service. Try again in a moment.";
                    // Empty messages, timeouts and cancellations all show the same generic retry
                    // text.
                    if (m.Contains("timed out", StringComparison.OrdinalIgnoreCase) || e is TaskCanceledException)
                        m = "Could not reach the research service. Try again in a moment.";
                    ShowMessage(m);
                }
                finally { if (my == Owner._crToken) go.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Clicking the active column flips its direction. A new column starts ascending for name
        /// or address and descending for any other key. For example, clicking "reviews" twice gives
        /// desc, then asc.
        /// </summary>
        private sealed class SortClickHandler
        {
            public string key;
            public CompetitionContext Owner;

            internal void OnSortClicked(object sender, RoutedEventArgs e)
            {
                if (Owner.Owner._crSort == key)
                {
                    Owner.Owner._crDir = Owner.Owner._crDir == "desc" ? "asc" : "desc";
                }
                else
                {
                    Owner.Owner._crSort = key;
                    Owner.Owner._crDir = (key == "name" || key == "address") ? "asc" : "desc";
                }
                Owner.RenderResults();
            }
        }

        /// <summary>
        /// Opens the result's link through the window's CrOpen.
        /// </summary>
        private sealed class ResultLinkHandler
        {
            public string href;
            public CompetitionContext Owner;

            internal void OnLinkClicked(object sender, RoutedEventArgs e)
            {
                Owner.Owner.CrOpen(href);
            }
        }

        /// <summary>
        /// Opens the profile link through the window's CrOpen.
        /// </summary>
        private sealed class ProfileLinkHandler
        {
            public string href;
            public CompetitionContext Owner;

            internal void OnLinkClicked(object sender, RoutedEventArgs e)
            {
                Owner.Owner.CrOpen(href);
            }
        }

        /// <summary>
        /// Compares two result rows by the window's current sort key. dir multiplies the outcome,
        /// so a negative dir reverses the order.
        /// </summary>
        private sealed class RowComparer
        {
            public MainWindow Owner;
            public int dir;

            internal int Compare(JsonElement a, JsonElement b)
            {
                string sort = Owner._crSort;
                // Text columns compare case-insensitively.
                if (sort == "name" || sort == "address")
                    return string.Compare(JsonFields.S(a, Owner._crSort), JsonFields.S(b, Owner._crSort), StringComparison.OrdinalIgnoreCase) * dir;
                double x = JsonFields.D(a, Owner._crSort);
                double y = JsonFields.D(b, Owner._crSort);
                // Numbers within 0.0001 count as equal. The tie goes to the row with more reviews
                // first, whatever dir is.
                if (Math.Abs(x - y) < 0.0001)
                    return JsonFields.I(b, "reviews").CompareTo(JsonFields.I(a, "reviews"));
                // Example: x=4.5, y=4.8 and dir=-1 give 1, so the higher value sorts first.
                return x < y ? -dir : dir;
            }
        }

        private sealed class IncognitoContext
        {
            public MainWindow Owner;
            public Window win;
            public string url;

            internal async Task CopyUrlAsync()
            {
                // Uses the main window's clipboard, falling back to the popup's. If neither has
                // one, nothing is copied.
                var clip = TopLevel.GetTopLevel(Owner)?.Clipboard ?? TopLevel.GetTopLevel(win)?.Clipboard;
                if (clip != null) await clip.SetTextAsync(url);
            }

            internal async Task CloseWindowAsync()
            {
                // The awaited completed task lets this close action be used wherever an async
                // action is expected.
                win.Close();
                await Task.CompletedTask;
            }
        }
    }
}
