/*
 * Builds the competitor table on the market research tab and drives its progress bar, column
 * sorting, result limit and PDF export. CompetitionContext holds the tab's widgets and works on
 * state kept in the owning MainWindow: the fetched rows, sort key and direction, row limit and
 * company names. RenderResults and ExportPdfAsync both take rows from CrSorted cut to _crLimit, so
 * the screen and the export list the same competitors in the same order. Header buttons carry a
 * SortClickHandler, and a limit change redraws from rows already held without fetching again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    // ---------------- Market Research tab ----------------

    private struct HeaderState { public Grid head; }

    private sealed partial class CompetitionContext
    {
        /// <summary>
        /// The methods below use these widgets without null checks, so they must all be assigned
        /// before any method is called.
        /// </summary>
        public StackPanel progWrap;
        public TextBlock progLabel;
        public TextBlock progPct;
        public Border progFill;
        public TextBlock title;
        public StackPanel body;
        public MainWindow Owner;
        public TextBlock sub;
        public TextBlock own;
        public TextBox zip;
        public TextBox q;
        public ComboBox rad;
        public ComboBox limit;
        public Button go;
        public WrapPanel tools;
        public int token;
        public TextBlock hint;

        internal void ShowProgress(string name, double pct)
        {
            progWrap.IsVisible = true;
            progLabel.Text = name;
            progPct.Text = Math.Round(pct) + "%";
            // The bar width clamps pct to 0–100 and scales it by 4.2, so a full bar is 420 wide
            // and 50% gives 210. The percent label is not clamped, so 120 shows "120%" with a full
            // bar.
            progFill.Width = Math.Max(0, Math.Min(100, pct)) * 4.2;
        }

        internal void ShowMessage(string msg)
        {
            // Hides the progress bar and resets the title, then makes the message the only child
            // of the body.
            progWrap.IsVisible = false;
            title.Text = "Local housecleaning field";
            body.Children.Clear();
            body.Children.Add(new TextBlock { Text = msg, Foreground = BrushOf("#BE123C"), FontSize = 16, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 28), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        }

        internal void RenderResults()
        {
            HeaderState header;
            // The title compares shown rows with all fetched rows. With 35 fetched and a limit of
            // 20 it reads "20 of 35 competitors".
            var rows = Owner.CrSorted().Take(Owner._crLimit).ToList();
            title.Text = rows.Count + " of " + Owner._crRows.Count + " competitors · " + Owner.radiusMiles + " mile service area";
            sub.Text = Owner._crArea;
            // Falls back from ownCompanyName to _companyName, then to a fixed label when both are
            // empty.
            own.Text = Owner.ownCompanyName.Length > 0 ? Owner.ownCompanyName : Owner._companyName.Length > 0 ? Owner._companyName : "Your company";
            body.Children.Clear();
            // When there are no rows the body gets only a notice and no header is built.
            if (rows.Count == 0)
            {
                body.Children.Add(new TextBlock { Text = "No cleaning companies found in that radius.", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 28), Foreground = BrushOf("#64748B") });
                return;
            }

            header.head = new Grid { ColumnDefinitions = new ColumnDefinitions("36,2.2*,1.6*,70,70,70,60,70") };
            AddHeaderCell("#", "", 0, ref header);
            AddHeaderCell("Company", "name", 1, ref header);
            AddHeaderCell("Area", "address", 2, ref header);
            AddHeaderCell("Overall", "overall", 3, ref header);
            AddHeaderCell("Maps", "rating", 4, ref header);
            AddHeaderCell("Reviews", "reviews", 5, ref header);
            AddHeaderCell("Site", "site_score", 6, ref header);
            AddHeaderCell("Web", "", 7, ref header);
            body.Children.Add(new Border { Background = BrushOf("#4C1D95"), Child = header.head });

            // Rank counts from 1 in the sorted order and sets both the "#" cell and the row's
            // shading.
            int rank = 0;
            foreach (var h in rows)
            {
                rank++;
                LineContext row;
                string name = JsonFields.S(h, "name");
                string site = JsonFields.S(h, "website");
                bool ours = Owner.IsOwnCompany(name);
                row.line = new Grid { ColumnDefinitions = new ColumnDefinitions("36,2.2*,1.6*,70,70,70,60,70") };
                AddLineCell(new TextBlock { Text = rank.ToString(CultureInfo.InvariantCulture), FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }, 0, ref row);

                var nameCell = new StackPanel();
                if (site.Length > 0)
                {
                    // When the row has a website, the company name becomes a flat underlined
                    // button that passes this row's address to CrOpen. Without one it is plain
                    // text.
                    var link = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand), Content = new TextBlock { Text = name, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#5B21B6"), TextDecorations = TextDecorations.Underline, TextWrapping = TextWrapping.Wrap } };
                    string href = site;
                    link.Click += (_, _) => Owner.CrOpen(href);
                    nameCell.Children.Add(link);
                }
                else
                {
                    nameCell.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.ExtraBold, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#1E1B4B") });
                }
                // The phone line is added under the name only when the phone field is non-empty.
                if (JsonFields.S(h, "phone").Length > 0)
                    nameCell.Children.Add(new TextBlock { Text = JsonFields.S(h, "phone"), FontSize = 11, Foreground = BrushOf("#64748B") });
                AddLineCell(nameCell, 1, ref row);

                AddLineCell(new TextBlock { Text = JsonFields.S(h, "address"), TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#1E1B4B"), FontSize = 12 }, 2, ref row);
                // Scores use the invariant culture with one decimal, so the separator is a period
                // in every locale.
                AddLineCell(new TextBlock { Text = JsonFields.D(h, "overall").ToString("0.0", CultureInfo.InvariantCulture), FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6"), HorizontalAlignment = HorizontalAlignment.Center }, 3, ref row);
                double rating = JsonFields.D(h, "rating");
                // A rating of zero or less shows a dash instead of "0.0★".
                AddLineCell(new TextBlock { Text = rating > 0 ? rating.ToString("0.0", CultureInfo.InvariantCulture) + "★" : "—", HorizontalAlignment = HorizontalAlignment.Center }, 4, ref row);
                AddLineCell(new TextBlock { Text = JsonFields.I(h, "reviews").ToString(CultureInfo.InvariantCulture), HorizontalAlignment = HorizontalAlignment.Center }, 5, ref row);
                AddLineCell(new TextBlock { Text = JsonFields.D(h, "site_score").ToString("0.0", CultureInfo.InvariantCulture), HorizontalAlignment = HorizontalAlignment.Center }, 6, ref row);

                if (site.Length > 0)
                {
                    var siteLink = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand), Content = new TextBlock { Text = "Site", FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#5B21B6"), TextDecorations = TextDecorations.Underline } };
                    string href = site;
                    siteLink.Click += (_, _) => Owner.CrOpen(href);
                    AddLineCell(siteLink, 7, ref row);
                }
                else
                {
                    AddLineCell(new TextBlock { Text = "no site", Foreground = BrushOf("#94A3B8") }, 7, ref row);
                }

                // The own company's row is gold whatever its rank. Other rows alternate, with odd
                // ranks lavender and even ranks white.
                string shade = ours ? "#F3E6B0" : rank % 2 == 1 ? "#FAF5FF" : "#FFFFFF";
                body.Children.Add(new Border { Background = BrushOf(shade), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(0, 0, 0, 1), Child = row.line });
            }
        }

        // Columns: click to sort
        internal void AddHeaderCell(string text, string key, int col, ref HeaderState header)
        {
            // The handler keeps this context and the column key. Its click handler is attached
            // only when the key is non-empty.
            var sort = new SortClickHandler();
            sort.Owner = this;
            sort.key = key;
            // Only the column whose key equals _crSort shows an arrow. The arrow is ▲ when _crDir
            // is "asc" and ▼ for any other value.
            string arrow = sort.key.Length > 0 && sort.key == Owner._crSort ? Owner._crDir == "asc" ? " ▲" : " ▼" : "";
            var cell = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = sort.key.Length > 0 ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow),
                Content = new TextBlock { Text = text + arrow, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brushes.White }
            };
            // Columns with an empty key, "#" and "Web", keep an arrow cursor and never react to
            // clicks.
            if (sort.key.Length > 0) cell.Click += sort.OnSortClicked;
            Grid.SetColumn(cell, col);
            header.head.Children.Add(cell);
        }

        internal async Task RefreshCompetitorsAsync()
        {
            // Sets _crFresh before the fetch starts, so FetchRowsAsync sees it set.
            Owner._crFresh = true;
            await FetchRowsAsync();
        }

        internal async Task ExportPdfAsync()
        {
            // Title and subtitle are copied from whatever RenderResults last displayed. The
            // company line has no "Your company" fallback, so it can be an empty string.
            var rows = Owner.CrSorted().Take(Owner._crLimit).ToList();
            var lines = new List<string>
            {
                "Competition research",
                Owner.ownCompanyName.Length > 0 ? Owner.ownCompanyName : Owner._companyName,
                title.Text ?? "",
                sub.Text ?? "",
                ""
            };
            int rank = 0;
            // Each competitor adds three lines, or four with a website: a rank and name line, then
            // indented address, scores and website lines.
            foreach (var r in rows)
            {
                rank++;
                string phone = JsonFields.S(r, "phone");
                lines.Add(rank + ". " + JsonFields.S(r, "name") + (phone.Length > 0 ? "  " + phone : ""));
                lines.Add("   " + JsonFields.S(r, "address"));
                double rating = JsonFields.D(r, "rating");
                lines.Add("   Overall " + JsonFields.D(r, "overall").ToString("0.0", CultureInfo.InvariantCulture)
                    + "   Maps " + (rating > 0 ? rating.ToString("0.0", CultureInfo.InvariantCulture) : "-")
                    + "   Reviews " + JsonFields.I(r, "reviews")
                    + "   Site " + JsonFields.D(r, "site_score").ToString("0.0", CultureInfo.InvariantCulture));
                if (JsonFields.S(r, "website").Length > 0)
                    lines.Add("   " + JsonFields.S(r, "website"));
            }
            // An empty result still produces a document, with the same notice the screen shows.
            if (rows.Count == 0) lines.Add("No cleaning companies found in that radius.");

            try
            {
                // Sends the text lines with op "pdf" and reads the document back from the base64
                // field pdf_base64.
                var res = await Owner._api.Call("competition_research", new Dictionary<string, object> { ["op"] = "pdf", ["lines"] = lines });
                string b64 = JsonFields.S(res, "pdf_base64");
                // The file name in the temp folder is fixed, so each export overwrites the one
                // before.
                string path = Path.Combine(Path.GetTempPath(), "competition-research.pdf");
                await File.WriteAllBytesAsync(path, Convert.FromBase64String(b64));
                try
                {
                    // Asks the shell to print the file. If that throws, the catch opens the file
                    // with its default handler instead.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
                }
                catch
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                // Failures in the call, the base64 decode or the file write end up here as a
                // toast. So does a failure of the fallback open, since it is thrown from inside
                // the inner catch.
                Owner.Toast(ex.Message);
            }
        }

        internal void OnLimitChanged(object sender, SelectionChangedEventArgs e)
        {
            // CrVal reads the combo box and defaults to 20. The table is redrawn only when rows
            // are already loaded, since the limit only trims the local list.
            Owner._crLimit = CrVal(limit, 20);
            if (Owner._crRows.Count > 0) RenderResults();
        }

        /// <summary>
        /// Stacks a caption, the given control and an optional grey note into one field, then
        /// appends it to the tools panel. An empty extra adds no note.
        /// </summary>
        internal void AddToolField(string caption, Control box, string extra = "")
        {
            var field = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            field.Children.Add(new TextBlock { Text = caption, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#475569") });
            field.Children.Add(box);
            if (extra.Length > 0)
                field.Children.Add(new TextBlock { Text = extra, FontSize = 10, Foreground = BrushOf("#94A3B8") });
            tools.Children.Add(field);
        }
    }
}
