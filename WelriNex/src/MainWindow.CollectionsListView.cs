/*
 * Nested helper classes of MainWindow that keep UI state and handle events for several views.
 * Controls are built elsewhere and then wired to these handlers. CollectionsView carries most of
 * the logic. ApplyFilter narrows the full list `all` into `view` by bucket and search text, sorts
 * it and renumbers it. RealizeRows then builds controls only for the rows near the viewport and
 * pads above and below them with spacer borders. Scroll, wheel and size events call back into
 * RealizeRows. DragState moves, resizes and minimises a floating window. The other classes hold
 * the home search tiles, row selection, the close signal of a preview window and printing of a
 * rendered sheet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class HomeTilesBuilder
    {
        /// <summary>
        /// Clears `hits`, puts the "Add new lead" button first, then adds at most six people as
        /// client hits and six leads as lead hits. `Handler ?? (Handler = ...)` creates the
        /// delegate once and stores it, so later rebuilds attach the same instance.
        /// </summary>
        internal void BuildTiles()
        {
            Owner.hits.Children.Clear();
            Button obj = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = BrushOf("#ECFDF5"),
                BorderThickness = new Thickness(0.0),
                Padding = new Thickness(8.0, 6.0),
                Content = new TextBlock
                {
                    Text = "Add new lead",
                    FontWeight = FontWeight.Bold,
                    FontSize = 12.0,
                    Foreground = BrushOf("#047857")
                }
            };
            Button button = obj;
            button.Click += Handler ?? (Handler = OnAddLeadClicked);
            Owner.hits.Children.Add(button);
            // Clone gives each element its own copy of the JSON, so a hit does not depend on the
            // lifetime of the document that `data` was read from.
            foreach (JsonElement item in JsonFields.List(data, "people").Take(6))
            {
                Owner.AddSearchHit(item.Clone(), "client");
            }
            foreach (JsonElement lead in JsonFields.List(data, "leads").Take(6))
            {
                Owner.AddSearchHit(lead.Clone(), "lead");
            }
        }

        /// <summary>
        /// Opens the new-customer form and passes it the current Query text.
        /// </summary>
        internal void OnAddLeadClicked(object a, RoutedEventArgs b)
        {
            Owner.OpenNewCustomerForm(Query);
        }
    }

    /// <summary>
    /// Captures one row snapshot and its kind, so a click can hand the snapshot to the estimate
    /// editor.
    /// </summary>
    private sealed class RowOpenHandler
    {
        public string kind;

        public JsonElement snap;

        public EstimateEditorState editor;

        public RowOpenHandler()
        {
        }

        /// <summary>
        /// Only the exact kind "lead" goes to SelectLead. Any other value, null included, is
        /// treated as a customer.
        /// </summary>
        internal void OnRowClicked(object a, RoutedEventArgs b)
        {
            if (kind == "lead")
            {
                editor.SelectLead(snap);
            }
            else
            {
                editor.SelectCustomer(snap);
            }
        }
    }

    private sealed partial class CloseWaiter
    {
        public Window win;
        /// <summary>
        /// Completes when the window goes away, whether through the close button or any other close
        /// path.
        /// </summary>
        public TaskCompletionSource<bool> done = new();

        public CloseWaiter()
        {
        }

        /// <summary>
        /// The result is set before Close. Close then raises Closing, and the second TrySetResult
        /// there does nothing because the task is already complete.
        /// </summary>
        internal void OnCloseClicked(object a, RoutedEventArgs b)
        {
            done.TrySetResult(result: true);
            win.Close();
        }

        internal void OnWindowClosing(object a, WindowClosingEventArgs b)
        {
            done.TrySetResult(result: true);
        }
    }

    private sealed class PrintSheetContext
    {
        public Border sheet;

        public string title;

        public Window preview;

        public MainWindow owner;

        public PrintSheetContext()
        {
        }

        /// <summary>
        /// Lays the sheet out at a fixed width of 816 and renders it to a bitmap at 96 DPI. The
        /// bitmap is at least 1056 pixels tall. A desired height of 900 gives a page of 1056, and a
        /// desired height of 1500 gives 1500.
        /// </summary>
        internal void OnPrintClicked(object a, RoutedEventArgs b)
        {
            try
            {
                sheet.Measure(new Size(816.0, 1400.0));
                int num = 1056;
                int pageHeight = Math.Max(num, (int)Math.Ceiling(sheet.DesiredSize.Height));
                sheet.Arrange(new Rect(0.0, 0.0, 816.0, pageHeight));
                RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(new PixelSize(816, pageHeight), new Vector(96.0, 96.0));
                renderTargetBitmap.Render(sheet);
                // The file goes in the temp folder, with spaces in the title turned into hyphens:
                // a title of "Aging Report" gives "WelriNex-Aging-Report.png".
                string text = Path.Combine(Path.GetTempPath(), "WelriNex-" + title.Replace(' ', '-') + ".png");
                renderTargetBitmap.Save(text);
                // The preview is hidden and the pop closed before the shell print request starts.
                // If anything in the try block throws, for example the shell has no print handler
                // for PNG, the message is shown as a toast.
                preview.Hide();
                owner.ClosePop();
                Process.Start(new ProcessStartInfo(text)
                {
                    UseShellExecute = true,
                    Verb = "print"
                });
            }
            catch (Exception ex)
            {
                owner.Toast(ex.Message);
            }
        }
    }

    /// <summary>
    /// `all` holds every collection line, and `view` holds the filtered, sorted subset that is on
    /// display. `winFirst` and `winLast` mark the half-open index range of rows that currently have
    /// controls.
    /// </summary>
    private sealed class CollectionsView
    {
        public TextBox search;

        public MainWindow owner;

        /// <summary>
        /// While this is false, sort selection changes are ignored, including the ones
        /// AddSortOption causes by setting SelectedIndex.
        /// </summary>
        public bool armSort;

        public ComboBox sort;

        public List<string> sortKeys;

        public List<CollLine> view;

        /// <summary>
        /// A value of -1 means no window has been built. RealizeRows can never compute -1, so this
        /// forces a rebuild on its next call.
        /// </summary>
        public int winFirst;

        public WrapPanel kpis;

        public Border sheet;

        public ScrollViewer scroller;

        public JsonElement Kpi;

        public List<Button> tileBtns;

        /// <summary>
        /// Guards against re-entry, because clearing children and restoring the scroll offset
        /// inside RealizeRows can raise scroll events that call it again.
        /// </summary>
        public bool realizing;

        public StackPanel stack;

        public int winLast;

        public List<CollLine> all;

        public TextBlock showing;

        public TextBlock emptyMsg;

        public CollectionsView()
        {
        }

        /// <summary>
        /// The text is trimmed before it is compared with `_query`, so adding or removing only
        /// outer spaces does not refilter.
        /// </summary>
        internal void OnSearchChanged(object a, TextChangedEventArgs b)
        {
            string text = search.Text?.Trim() ?? "";
            if (!(text == owner._query))
            {
                owner._query = text;
                ApplyFilter(resetScroll: true);
            }
        }

        internal void OnSortChanged(object a, SelectionChangedEventArgs b)
        {
            // Returns early before the sort is armed and for indexes that fall outside `sortKeys`,
            // such as -1 when nothing is selected.
            if (!armSort || sort.SelectedIndex < 0 || sort.SelectedIndex >= sortKeys.Count)
            {
                return;
            }
            string text = sortKeys[sort.SelectedIndex];
            if (!(text == owner._collSort))
            {
                owner._collSort = text;
                ApplyFilter(resetScroll: true);
            }
        }

        /// <summary>
        /// Prints the rows in their current filtered and sorted order. The method runs
        /// synchronously, and the await only satisfies the async signature.
        /// </summary>
        internal async Task PrintCollectionsAsync()
        {
            owner.PrintCollections(view.Select((CollLine x) => x.Row).ToList());
            await Task.CompletedTask;
        }

        internal void OnScrollChanged(object a, ScrollChangedEventArgs b)
        {
            RealizeRows();
        }

        /// <summary>
        /// Resetting `winFirst` makes the next RealizeRows rebuild every row at the new width, even
        /// when the visible index range has not changed.
        /// </summary>
        internal void OnViewportWidthChanged(object a, SizeChangedEventArgs b)
        {
            winFirst = -1;
            RealizeRows();
        }

        internal void OnSheetSizeChanged(object a, SizeChangedEventArgs b)
        {
            FitScrollerHeight();
        }

        internal void OnScrollerSizeChanged(object a, SizeChangedEventArgs b)
        {
            FitScrollerHeight();
        }

        internal void RefreshLayout()
        {
            FitScrollerHeight();
            RealizeRows();
        }

        internal void AddKpiTile(Button tile)
        {
            kpis.Children.Add(tile);
        }

        /// <summary>
        /// Labels and keys are kept at matching indexes, and OnSortChanged relies on that. The
        /// option whose key equals the current sort becomes selected.
        /// </summary>
        internal void AddSortOption(string text, string label)
        {
            sort.Items.Add(label);
            sortKeys.Add(text);
            if (text == owner._collSort)
            {
                sort.SelectedIndex = sortKeys.Count - 1;
            }
        }

        /// <summary>
        /// Makes the scroller 8 pixels shorter than the sheet. Heights under 120 are skipped, and
        /// so are changes of 2 pixels or less. For example, a sheet of 600 gives 592, but nothing
        /// happens if the scroller is already 591.
        /// </summary>
        internal void FitScrollerHeight()
        {
            double num = sheet.Bounds.Height - 8.0;
            if (!(num < 120.0) && (double.IsNaN(scroller.Height) || Math.Abs(scroller.Height - num) > 2.0))
            {
                scroller.Height = num;
                winFirst = -1;
                RealizeRows();
            }
        }

        /// <summary>
        /// Returns 0 when `Kpi` is not a JSON object, which includes a default, undefined element.
        /// </summary>
        internal double ReadKpi(string name)
        {
            if (Kpi.ValueKind != JsonValueKind.Object)
            {
                return 0.0;
            }
            return JsonFields.D(Kpi, name);
        }

        /// <summary>
        /// `text` is the bucket key, and the tile shows as selected when the key equals
        /// `_collBucket`. The key is stored in Tag so RefreshBucketBorders can read it back. The
        /// amount uses size 16 on the "all" tile and 14 on the others.
        /// </summary>
        internal Button BuildKpiTile(string text, string title, string money, string note, string bg, string ink, string borderInk)
        {
            bool flag = ((text == "all") ? (owner._collBucket == "all") : (owner._collBucket == text));
            StackPanel stackPanel = new StackPanel
            {
                Spacing = 0.0
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = title.ToUpperInvariant(),
                FontSize = 8.0,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf(ink)
            });
            TextBlock textBlock = new TextBlock
            {
                Text = money,
                FontSize = 13.0,
                FontWeight = FontWeight.Black,
                Foreground = BrushOf(ink)
            };
            textBlock.FontSize = ((text == "all") ? 16 : 14);
            stackPanel.Children.Add(textBlock);
            if (note.Length > 0)
            {
                stackPanel.Children.Add(new TextBlock
                {
                    Text = note,
                    FontSize = 10.0,
                    Foreground = BrushOf(ink),
                    Opacity = 0.8
                });
            }
            Button button = new Button
            {
                Width = 156.0,
                MinHeight = 48.0,
                Margin = new Thickness(0.0, 0.0, 6.0, 6.0),
                Padding = new Thickness(8.0, 4.0),
                Background = BrushOf(bg),
                BorderBrush = BrushOf(flag ? "#6D28D9" : borderInk),
                BorderThickness = new Thickness(flag ? 2.0 : 1.5),
                CornerRadius = new CornerRadius(8.0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = text,
                Content = stackPanel
            };
            tileBtns.Add(button);
            return button;
        }

        /// <summary>
        /// Sums RowHeight over every filtered row. This total is the full scroll extent that the
        /// spacers in RealizeRows reproduce.
        /// </summary>
        internal double TotalRowHeight()
        {
            double num = 0.0;
            foreach (CollLine item in view)
            {
                num += MainWindow.RowHeight(item);
            }
            return num;
        }

        /// <summary>
        /// Scrolls by hand and clamps the offset to the range from 0 to total height minus
        /// viewport. When the content fits or the delta is negligible, the event is left unhandled.
        /// Deltas under 8 count as notches and are multiplied by 56, so one notch moves 56 pixels.
        /// Larger deltas are used as pixels. A positive delta scrolls up.
        /// </summary>
        internal void OnWheel(object a, PointerWheelEventArgs ev)
        {
            double num = ViewportHeight();
            double maxOffset = Math.Max(0.0, TotalRowHeight() - num);
            if (!(maxOffset < 1.0))
            {
                double delta = ev.Delta.Y;
                if (!(Math.Abs(delta) < 0.01))
                {
                    if (Math.Abs(delta) < 8.0)
                    {
                        delta *= 56.0;
                    }
                    double target = Math.Clamp(scroller.Offset.Y - delta, 0.0, maxOffset);
                    ev.Handled = true;
                    double stuck = target;
                    scroller.Offset = new Vector(0.0, stuck);
                    // After rendering, puts the offset back if layout moved it by more than one
                    // pixel, then realizes rows for the new position.
                    Dispatcher.UIThread.Post(delegate
                    {
                        if (Math.Abs(scroller.Offset.Y - stuck) > 1.0)
                        {
                            scroller.Offset = new Vector(0.0, stuck);
                        }
                        RealizeRows();
                    }, DispatcherPriority.Render);
                }
            }
        }

        /// <summary>
        /// Re-marks every tile after the bucket changes: a thick purple border for the selected key
        /// and a dark border for the rest. A tile whose Tag is not a string counts as the key "".
        /// </summary>
        internal void RefreshBucketBorders()
        {
            foreach (Button tileBtn in tileBtns)
            {
                string text = tileBtn.Tag as string ?? "";
                bool flag = ((text == "all") ? (owner._collBucket == "all") : (owner._collBucket == text));
                tileBtn.BorderBrush = BrushOf(flag ? "#6D28D9" : "#020617");
                tileBtn.BorderThickness = new Thickness(flag ? 3.0 : 2.5);
            }
        }

        /// <summary>
        /// Gives controls only to rows near the viewport and replaces the rest with fixed-height
        /// spacers. With 40-pixel rows, an offset of 100 and a viewport of 200, the first row found
        /// is 2 at top 80. It backs up to row 1 at 40. The second loop stops at index 8, and one
        /// extra row makes 9. Rows 1 to 8 are built, with a 40-pixel top spacer.
        /// </summary>
        internal void RealizeRows()
        {
            if (realizing)
            {
                return;
            }
            realizing = true;
            try
            {
                if (view.Count == 0)
                {
                    if (stack.Children.Count > 0)
                    {
                        stack.Children.Clear();
                    }
                    winFirst = 0;
                    winLast = 0;
                    return;
                }
                double num = Math.Max(0.0, scroller.Offset.Y);
                double viewport = ViewportHeight();
                int i = 0;
                double topSpace = 0.0;
                // Skips every row whose bottom edge is at or above the offset. Afterwards topSpace is
                // the top of the first row that is at least partly visible.
                for (; i < view.Count && topSpace + MainWindow.RowHeight(view[i]) <= num; topSpace += MainWindow.RowHeight(view[i]), i++)
                {
                }
                // Backs up one row so there is a row of buffer above the visible area.
                if (i > 0)
                {
                    i--;
                    topSpace -= MainWindow.RowHeight(view[i]);
                }
                int j = i;
                double bottomEdge = topSpace;
                for (; j < view.Count && bottomEdge < num + viewport; bottomEdge += MainWindow.RowHeight(view[j]), j++)
                {
                }
                // Adds one more row below the viewport as a buffer. `bottomEdge` is not read after
                // this point.
                if (j < view.Count)
                {
                    bottomEdge += MainWindow.RowHeight(view[j]);
                    j++;
                }
                // Rebuilds only when the index range changed or the stack is empty, so small
                // scrolls within the same range leave the existing controls alone.
                if (i != winFirst || j != winLast || stack.Children.Count <= 0)
                {
                    // The owner's pop is closed only when the first row moves and a window already
                    // existed. The first build after a reset (`winFirst` of -1) leaves it open.
                    bool flag = winFirst >= 0 && i != winFirst;
                    winFirst = i;
                    winLast = j;
                    if (flag)
                    {
                        owner.ClosePop();
                    }
                    // Clearing the children briefly shrinks the content and can move the offset,
                    // so the old offset is saved and put back afterwards if it drifted.
                    Vector vector = scroller.Offset;
                    stack.Children.Clear();
                    // The spacers keep the total stack height equal to TotalRowHeight, so the
                    // scrollbar reflects the whole list and not just the built rows.
                    if (topSpace > 0.0)
                    {
                        stack.Children.Add(new Border
                        {
                            Height = topSpace,
                            Background = Brushes.White,
                            IsHitTestVisible = false
                        });
                    }
                    for (int k = i; k < j; k++)
                    {
                        Control control = owner.CollectionRow(view[k]);
                        double rowHeight = MainWindow.RowHeight(view[k]);
                        // Pins each row to exactly its RowHeight and clips anything beyond it,
                        // because the spacer arithmetic assumes every row has that exact height.
                        control.Height = rowHeight;
                        control.MinHeight = rowHeight;
                        control.MaxHeight = rowHeight;
                        control.HorizontalAlignment = HorizontalAlignment.Stretch;
                        control.ClipToBounds = true;
                        stack.Children.Add(control);
                    }
                    double bottomSpace = 0.0;
                    for (int l = j; l < view.Count; l++)
                    {
                        bottomSpace += MainWindow.RowHeight(view[l]);
                    }
                    if (bottomSpace > 0.0)
                    {
                        stack.Children.Add(new Border
                        {
                            Height = bottomSpace,
                            Background = Brushes.White,
                            IsHitTestVisible = false
                        });
                    }
                    if (Math.Abs(vector.Y - scroller.Offset.Y) > 1.0)
                    {
                        scroller.Offset = vector;
                    }
                }
            }
            finally
            {
                realizing = false;
            }
        }

        /// <summary>
        /// Keeps the lines that are in the selected bucket (or in any bucket for "all") and that
        /// match the query through CollMatch. An empty or whitespace-only query matches everything.
        /// The digits are pulled from the query separately, so "(555) 12" gives "55512".
        /// </summary>
        internal void ApplyFilter(bool resetScroll)
        {
            view.Clear();
            string text = owner._query.Trim();
            string queryLow = text.ToLowerInvariant();
            string queryDigits = new string((from c in text
                where char.IsDigit(c)
                select c).ToArray());
            foreach (CollLine item in all)
            {
                if ((owner._collBucket == "all" || item.Bucket == owner._collBucket) && (queryLow.Length <= 0 || MainWindow.CollMatch(item, queryLow, queryDigits)))
                {
                    view.Add(item);
                }
            }
            // After sorting, Index is renumbered to follow the displayed order.
            view.Sort((CollLine a, CollLine b) => MainWindow.CompareColl(a, b, owner._collSort));
            for (int i = 0; i < view.Count; i++)
            {
                view[i].Index = i;
            }
            // The status reads, for example, "Showing 12 of 40  ·  " followed by the bucket label.
            // " of" is added only when filtering removed rows, and the label only when a single
            // bucket is selected.
            string showingText = "Showing " + view.Count;
            if (all.Count != view.Count)
            {
                showingText = showingText + " of " + all.Count;
            }
            if (owner._collBucket != "all")
            {
                showingText = showingText + "  ·  " + MainWindow.AgingBucketLabel(owner._collBucket);
            }
            showing.Text = showingText;
            emptyMsg.IsVisible = view.Count == 0;
            emptyMsg.Text = "No outstanding balances" + ((text.Length > 0) ? " match your search." : ".");
            // Invalidates the window so the next RealizeRows rebuilds from the new view, even at
            // the same scroll position.
            winFirst = -1;
            winLast = -1;
            if (resetScroll)
            {
                scroller.Offset = new Vector(0.0, 0.0);
            }
            RealizeRows();
        }

        /// <summary>
        /// Uses the first height above 40 from the actual bounds, the set Height and the viewport,
        /// in that order. It falls back to 480 before layout has given the scroller any usable
        /// size.
        /// </summary>
        internal double ViewportHeight()
        {
            if (scroller.Bounds.Height > 40.0)
            {
                return scroller.Bounds.Height;
            }
            if (!double.IsNaN(scroller.Height) && scroller.Height > 40.0)
            {
                return scroller.Height;
            }
            if (scroller.Viewport.Height > 40.0)
            {
                return scroller.Viewport.Height;
            }
            return 480.0;
        }
    }

    /// <summary>
    /// Binds one bucket tile to its key. A click selects the bucket, updates the borders and
    /// refilters from the top.
    /// </summary>
    private sealed class BucketTile
    {
        public string key;

        public CollectionsView owner;

        public BucketTile()
        {
        }

        internal void OnBucketClicked(object a, RoutedEventArgs b)
        {
            owner.owner._collBucket = key;
            owner.RefreshBucketBorders();
            owner.ApplyFilter(resetScroll: true);
        }
    }

    private sealed partial class DragState
    {
        /// <summary>
        /// State for one floating window. It holds the chrome parts that minimising restyles and
        /// the pointer data for dragging and resizing.
        /// </summary>
        public MainWindow Owner;

        public FloatWin win;

        public TextBlock minGlyph;

        public Border body;

        public ResizeGrip grip;

        public StackPanel actions;

        public Button minus;

        public Button close;

        public TextBlock titleGlyph;

        public TextBlock titleText;

        public Border chrome;

        public Border head;

        public Border fill;

        public Border ring;

        public string Id;

        public bool resizing;

        public Point resizeStart;

        public double resizeWidth;

        public double resizeHeight;

        public bool drag;

        public Point start;

        public DragState()
        {
        }

        internal void OnMaxClicked(object a, RoutedEventArgs b)
        {
            Owner.ToggleMax(win);
        }

        /// <summary>
        /// Toggles Min and restyles the chrome between a small pill and the full window. Before
        /// minimising, it saves the current on-canvas position, including any drag offset, as home.
        /// Restoring goes back to that spot. ParkMinis runs in both cases to re-lay the minimised
        /// windows.
        /// </summary>
        internal void OnMinClicked(object a, RoutedEventArgs b)
        {
            win.Min = !win.Min;
            minGlyph.Text = (win.Min ? MainWindow.Ico(59683) : MainWindow.Ico(59681));
            body.IsVisible = !win.Min;
            grip.IsVisible = !win.Min;
            foreach (Control child in actions.Children)
            {
                if (child is Button button && button != minus && button != close)
                {
                    button.IsVisible = !win.Min;
                }
            }
            if (titleGlyph != null)
            {
                titleGlyph.IsVisible = !win.Min;
            }
            titleText.Text = (win.Min ? win.Pill : win.FullTitle);
            if (win.Min)
            {
                TranslateTransform translateTransform = chrome.RenderTransform as TranslateTransform;
                // The home position is the Canvas position plus the unsaved drag translation. A
                // left of 100 with a translate X of 30 stores 130, and then the translation is
                // zeroed.
                win.HomeLeft = Canvas.GetLeft(chrome) + (translateTransform?.X ?? 0.0);
                win.HomeTop = Canvas.GetTop(chrome) + (translateTransform?.Y ?? 0.0);
                if (translateTransform != null)
                {
                    translateTransform.X = 0.0;
                    translateTransform.Y = 0.0;
                }
                chrome.Width = MiniW;
                chrome.Height = PillH;
                chrome.MinHeight = PillH;
                chrome.MaxHeight = PillH;
                chrome.ClipToBounds = true;
                chrome.CornerRadius = new CornerRadius(8.0);
                head.Padding = new Thickness(8.0, 0.0, 4.0, 0.0);
                head.CornerRadius = new CornerRadius(8.0);
                fill.Background = Brushes.Transparent;
                fill.CornerRadius = new CornerRadius(8.0);
                ring.CornerRadius = new CornerRadius(8.0);
                MainWindow.StyleMiniButtons(win, true);
            }
            else
            {
                chrome.Width = win.Width;
                chrome.Height = win.Height;
                chrome.MinHeight = 0.0;
                chrome.MaxHeight = double.PositiveInfinity;
                chrome.MaxWidth = double.PositiveInfinity;
                chrome.ClipToBounds = false;
                chrome.CornerRadius = new CornerRadius(12.0);
                head.Height = double.NaN;
                head.Padding = new Thickness(10.0, 6.0);
                head.CornerRadius = new CornerRadius(12.0, 12.0, 0.0, 0.0);
                fill.Background = Brushes.White;
                fill.CornerRadius = new CornerRadius(12.0);
                ring.CornerRadius = new CornerRadius(12.0);
                MainWindow.StyleMiniButtons(win, false);
                Canvas.SetLeft(chrome, win.HomeLeft);
                Canvas.SetTop(chrome, win.HomeTop);
            }
            Owner.ParkMinis();
        }

        /// <summary>
        /// The "radar" window stops the radar before it hides. The chrome is only hidden, not
        /// removed.
        /// </summary>
        internal void OnCloseFloatClicked(object a, RoutedEventArgs b)
        {
            if (Id == "radar")
            {
                Owner.StopRadar();
            }
            chrome.IsVisible = false;
            Owner.SyncFloatLayer();
            Owner.ParkMinis();
        }

        internal void EndResize(PointerEventArgs e)
        {
            resizing = false;
            e.Pointer.Capture(null);
        }

        /// <summary>
        /// Records the press point in `_floats` coordinates and the starting size. Capturing the
        /// grip keeps move events coming when the pointer leaves it.
        /// </summary>
        internal void BeginResize(object a, PointerPressedEventArgs e)
        {
            resizing = true;
            resizeStart = e.GetPosition(Owner._floats);
            resizeWidth = chrome.Bounds.Width;
            resizeHeight = chrome.Bounds.Height;
            e.Pointer.Capture(grip);
            e.Handled = true;
        }

        internal void OnResizeMoved(object a, PointerEventArgs e)
        {
            if (!resizing || Owner._floats == null)
            {
                return;
            }
            Point point = e.GetPosition(Owner._floats);
            // The new size is the starting size plus the pointer travel, with a width of at least
            // 300 and a height of at least MiniW. A start width of 400 moved left by 150 gives
            // 250, which becomes 300.
            double num = Math.Max(300.0, resizeWidth + point.X - resizeStart.X);
            double height = Math.Max(MiniW, resizeHeight + point.Y - resizeStart.Y);
            chrome.Width = num;
            chrome.Height = height;
            win.Width = num;
            win.Height = height;
            // A manual resize takes the window out of the maximised state and resets the glyph of
            // its maximise button.
            if (win.Max)
            {
                win.Max = false;
                if (win.MaxGlyph != null)
                {
                    win.MaxGlyph.Text = MainWindow.Ico(59682);
                }
            }
        }

        internal void OnResizeReleased(object a, PointerReleasedEventArgs e)
        {
            EndResize(e);
        }

        /// <summary>
        /// When capture is lost to something else, only the flag is cleared and there is no capture
        /// left to release.
        /// </summary>
        internal void OnResizeCaptureLost(object a, PointerCaptureLostEventArgs b)
        {
            resizing = false;
        }

        internal void EndDrag(PointerEventArgs e)
        {
            drag = false;
            e.Pointer.Capture(null);
        }

        /// <summary>
        /// Walks up from the pressed element to the header. If a Button lies in between, it returns
        /// without handling the press, so header buttons still get their clicks and no drag starts.
        /// </summary>
        internal void BeginDrag(object a, PointerPressedEventArgs e)
        {
            for (Control control = e.Source as Control; control != null && control != head; control = control.Parent as Control)
            {
                if (control is Button)
                {
                    return;
                }
            }
            drag = true;
            start = e.GetPosition(Owner._floats);
            e.Pointer.Capture(head);
            e.Handled = true;
        }

        /// <summary>
        /// Moves the chrome by the pointer travel since the press, through the transform from
        /// DragShift, while the Canvas position stays unchanged until release.
        /// </summary>
        internal void OnDragMoved(object a, PointerEventArgs e)
        {
            if (!drag || Owner._floats == null)
            {
                return;
            }
            Point point = e.GetPosition(Owner._floats);
            TranslateTransform translateTransform = MainWindow.DragShift(chrome);
            translateTransform.X = point.X - start.X;
            translateTransform.Y = point.Y - start.Y;
        }

        /// <summary>
        /// CommitDrag runs before capture is released. A minimised window is then re-parked so it
        /// stays in the minimised row.
        /// </summary>
        internal void OnDragReleased(object a, PointerReleasedEventArgs e)
        {
            MainWindow.CommitDrag(chrome);
            EndDrag(e);
            if (win.Min)
            {
                Owner.ParkMinis();
            }
        }
    }
}
