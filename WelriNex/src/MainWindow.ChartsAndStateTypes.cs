/*
 * Builds small reusable pieces of the main window, draws two custom charts, handles the review
 * picker's events, sets up the window at startup and declares holder classes for per-screen state.
 * The review handlers share the `_rev*` fields and return early while `_revQuiet` is set. The two
 * chart controls read their `Rows` or `Slices` lists on every `Render`. `BooksDonut` records each
 * slice's geometry during `Render`, so `HitCode` answers from the most recent render.
 * `InitializeComponent` calls `LoadComponent`, which uses `CompiledLoader` when one is set and
 * otherwise `PopulateComponent`; `Root` is then looked up by name in the window's name scope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a 1-unit-high line in the given grid column. Column 0 gets an 8-unit right
        /// margin, column 2 an 8-unit left margin and any other column none. That leaves space on
        /// both sides of a badge placed by `MakeBadge` in column 1.
        /// </summary>
        internal static Border MakeDivider(int col=0){var a=new Border{Height=1,Background=BrushOf("#DDD6FE"),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,col==0?8:0,0)};if(col==2)a.Margin=new Thickness(8,0,0,0);Grid.SetColumn(a,col);return a;}

        /// <summary>
        /// The text is upper-cased with the invariant culture, and the pill is always put in column
        /// 1, between the dividers from `MakeDivider` in columns 0 and 2.
        /// </summary>
        internal static Border MakeBadge(string name){var a=new Border{Background=Brushes.White,BorderBrush=BrushOf("#DDD6FE"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(20),Padding=new Thickness(12,6),BoxShadow=BoxShadows.Parse("0 1 2 0 #14000000"),Child=new TextBlock{Text=name.ToUpperInvariant(),FontSize=11,FontWeight=FontWeight.Bold,Foreground=BrushOf("#5B21B6"),LetterSpacing=0.6}};Grid.SetColumn(a,1);return a;}

        void OnOpenReviewsClick(object a,RoutedEventArgs b){OpenReviewUrls();}

        async void OnRunAsyncClick(object a,RoutedEventArgs b){await Guard(()=>OpenScreen("sales"));}

        /// <summary>
        /// Copies the select-all state to every pick's checkbox. Only `true` turns them on, so an
        /// indeterminate (null) state clears them all.
        /// </summary>
        void OnSelectAllChanged(object a,RoutedEventArgs b){if(_revQuiet) return;var v=_revAll.IsChecked==true;foreach(var p in _revPicks) p.Item2.IsChecked=v;}

        void OnSearchChanged(object a,TextChangedEventArgs b){
            if(_revQuiet) return;
            // A null search box text is stored as an empty query.
            _revQuery=_revSearch.Text??"";
            //Typing searches everyone, framed or not; a one-person opener is a different question.
            _revOnly="";
            _revName="";
            // Stopping and then starting the timer on each change restarts its wait, so the search
            // runs once after the typing pauses.
            _revSearchTimer?.Stop();
            _revSearchTimer?.Start();
        }

        /// <summary>
        /// The flag flips even when there is no `_revHidden` panel; only the visibility update is
        /// skipped.
        /// </summary>
        void OnToggleHiddenClick(object a,RoutedEventArgs b){_revHiddenOpen=!_revHiddenOpen;if(_revHidden!=null) _revHidden.IsVisible=_revHiddenOpen;}

        /// <summary>
        /// True when either the row's `id` or its `client_id` text equals `_revOnly`.
        /// </summary>
        bool MatchesRevisionKey(JsonElement r){return JsonFields.S(r,"id")==_revOnly || JsonFields.S(r,"client_id")==_revOnly;}

        /// <summary>
        /// Draws a pair of bars for each row: bookings in green and collected in red, one unit to
        /// the right. Heights are absolute values scaled against the largest magnitude, so negative
        /// amounts draw upward like positive ones.
        /// </summary>
        private sealed class BooksMioChart : Control
        {
            public List<(string Label,double Bookings,double Collected)> Rows { get; } = new();

            public override void Render(DrawingContext context)
            {
                var width=Bounds.Width;var height=Bounds.Height;
                // A control smaller than 8 units either way, or one with no rows, shows a
                // placeholder message instead of bars.
                if(width<8||height<8||Rows.Count==0){context.DrawText(new FormattedText("No posted money in this period yet.",CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),12,BrushOf("#64748B")),new Point(4,8));return;}
                // `max` starts at 1, so all-zero rows never divide by zero and values below 1 are
                // scaled against 1. For example, a row of (0.5, 0.2) fills half and a fifth of the
                // plot.
                var max=1.0;foreach(var row in Rows){max=Math.Max(max,Math.Abs(row.Bookings));max=Math.Max(max,Math.Abs(row.Collected));}
                // 18 units below the plot are kept for labels, and the plot height never drops
                // below 8.
                var left=4.0;var top=8.0;var bottom=height-top-18;var plotHeight=Math.Max(8,bottom);
                // Each row gets an equal slot; for example, a width of 404 with 20 rows gives
                // slots of 20.
                var slot=(width-left)/Rows.Count;
                var phone=BooksPhone();
                var labelStep=phone&&slot<15?2:1;
                var labelSize=phone?(slot<18?8:9):11;
                using(context.PushClip(new Rect(0,0,width,height)))
                {
                    for(var i=0;i<Rows.Count;i++)
                    {
                        var barWidth=Math.Max(2,slot-(phone?2:4));
                        // Desktop worked case, slot 20: `barWidth` is 16 and `bar` is max(4, 4) =
                        // 4, so `x` is offset by (16 - 9) / 2 = 3.5. Phone worked case, slot 20:
                        // `barWidth` is 18 and `bar` is min(7, 8.5) = 7, so the offset is (18 -
                        // 15) / 2 = 1.5.
                        var bar=phone?Math.Max(1.5,Math.Min(7,(barWidth-1)/2)):Math.Max(4,(slot-12)/2);
                        var x=left+i*slot+Math.Max(0,(barWidth-(bar*2+1))/2);
                        var bookingHeight=Math.Abs(Rows[i].Bookings)/max*plotHeight;
                        var collectedHeight=Math.Abs(Rows[i].Collected)/max*plotHeight;
                        // Bars shorter than half a unit are not drawn.
                        if(bookingHeight>.5)context.FillRectangle(BrushOf("#10B981"),new Rect(x,top+plotHeight-bookingHeight,bar,bookingHeight));
                        if(collectedHeight>.5)context.FillRectangle(BrushOf("#E11D48"),new Rect(x+bar+1,top+plotHeight-collectedHeight,bar,collectedHeight));
                        if(i%labelStep==0||i==Rows.Count-1)
                        {
                            // Labels of 7 or more characters drop their first five, so a
                            // 10-character label shows its last five. The x position is capped at
                            // `width - 16` so the last label stays inside the clip.
                            var the=Rows[i].Label;var short_=the.Length>=7?the.Substring(5):the;
                            context.DrawText(new FormattedText(short_,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),labelSize,BrushOf("#334155")),new Point(Math.Min(x,width-16),height-14));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws slices in proportion to `Amount`, starting at the top and going clockwise. A white
        /// centre disc of 0.56 × the radius turns the pie into a ring.
        /// </summary>
        private sealed class BooksDonut : Control
        {
            public List<(string Label,string Code,double Amount,string Color)> Slices{get;}
            public BooksDonut(){Slices=new List<(string,string,double,string)>();_hits=new List<(double,double,double,double,double,string)>();}
            public override void Render(DrawingContext context)
            {
                // Hits are rebuilt on each render. When nothing is drawn they stay empty, so
                // `HitCode` then returns "".
                _hits.Clear();
                var width=Bounds.Width;var height=Bounds.Height;var total=Slices.Sum(s=>s.Amount);
                if(width<20||height<20||total<=0)return;
                // On a phone the radius takes a larger share of the control's size.
                var cx=width/2;var cy=height/2;var outer=BooksPhone()?Math.Min(width*.34,height*.42):Math.Min(width*.28,height*.38);var angle=-Math.PI/2;
                foreach(var slice in Slices)
                {
                    // Amounts of 30 and 10 give sweeps of 1.5π and 0.5π. A slice under 0.001
                    // radians is neither drawn nor made hittable.
                    var sweep=slice.Amount/total*Math.PI*2;if(sweep<=.001)continue;
                    var path=new StreamGeometry();
                    using(var g=path.Open())
                    {
                        var start=new Point(cx+Math.Cos(angle)*outer,cy+Math.Sin(angle)*outer);
                        var end=new Point(cx+Math.Cos(angle+sweep)*outer,cy+Math.Sin(angle+sweep)*outer);
                        var mid=new Point(cx+Math.Cos(angle+sweep/2)*outer,cy+Math.Sin(angle+sweep/2)*outer);
                        g.BeginFigure(new Point(cx,cy),true);g.LineTo(start);
                        // A single arc cannot draw a full circle because its start and end points
                        // coincide. A lone slice is therefore drawn as two arcs through the
                        // midpoint. Otherwise the large-arc flag is set when the sweep exceeds π.
                        if(sweep>=Math.PI*2-.001){g.ArcTo(mid,new Size(outer,outer),0,false,SweepDirection.Clockwise);g.ArcTo(end,new Size(outer,outer),0,false,SweepDirection.Clockwise);}
                        else g.ArcTo(end,new Size(outer,outer),0,sweep>Math.PI,SweepDirection.Clockwise);
                        g.EndFigure(true);
                    }
                    context.DrawGeometry(BrushOf(slice.Color),null,path);
                    _hits.Add((angle,sweep,cx,cy,outer,slice.Code));
                    angle+=sweep;
                }
                // The 0.56 ratio matches the inner bound `HitCode` uses, so the hole never reports
                // a slice.
                context.DrawEllipse(Brushes.White,null,new Point(cx,cy),outer*.56,outer*.56);
            }
            List<(double Angle,double Sweep,double Cx,double Cy,double Outer,string Code)> _hits;

            /// <summary>
            /// Only points within the ring count. The pointer's angle from `Atan2`, in the range −π
            /// to π, is raised by 2π until it reaches the slice's start, then compared with the end
            /// plus 0.02 radians of slack. With slices of 1.5π and 0.5π, a point left of centre has
            /// θ = π, which falls within the first slice's range of −π/2 to π. Returns the first
            /// matching slice's code, or "" when none matches.
            /// </summary>
            public string HitCode(Point p)
            {
                foreach(var hit in _hits)
                {
                    var dx=p.X-hit.Cx;var dy=p.Y-hit.Cy;
                    var dist=Math.Sqrt(dx*dx+dy*dy);
                    if(dist>hit.Outer||dist<hit.Outer*.56)continue;
                    var theta=Math.Atan2(dy,dx);
                    while(theta<hit.Angle)theta+=Math.PI*2;
                    if(theta<=hit.Angle+hit.Sweep+.02)return hit.Code;
                }
                return"";
            }
        }

        private sealed class CollLine { public JsonElement Row; public int Index; public int Id; public double Due; public int Days; public bool NoInvoice; public string Name=""; public string First=""; public string Last=""; public string PhoneDigits=""; public string Hay=""; public string Date=""; public string Bucket=""; }

        /// <summary>
        /// Turns each row of four text boxes into a dictionary. The values stay unparsed strings. A
        /// null text becomes "0", except `max_sqft`, which becomes "".
        /// </summary>
        internal static List<Dictionary<string,object>> CollectPriceRows(List<(TextBox A,TextBox B,TextBox C,TextBox D)> rows)
        {
            var list=new List<Dictionary<string,object>>();
            foreach(var row in rows)list.Add(new Dictionary<string,object>{["min_sqft"]=row.A.Text??"0",["max_sqft"]=row.B.Text??"",["rate"]=row.C.Text??"0",["min_job"]=row.D.Text??"0"});
            return list;
        }

        /// <summary>
        /// Sets the mask to the unfilled share of the track. For example, a 200-wide track at 30%
        /// gets a mask of 140. The percentage is clamped to 0–100, and nothing changes until the
        /// track has a laid-out width of at least 2.
        /// </summary>
        internal static void SetBarFill(Control track,Border mask,double pct)
        {
            var w=track.Bounds.Width;
            if(double.IsNaN(w)||w<2)return;
            mask.Width=w*(100-Math.Clamp(pct,0,100))/100;
        }

        /// <summary>
        /// Puts the title and `extra` side by side in a header over a fixed-height, bordered scroll
        /// area holding `rows`. Horizontal scrolling is disabled, so rows are sized to the width.
        /// `extra` and `rows` become children here, so each can be passed only while it has no
        /// other parent.
        /// </summary>
        internal static Control MakeSection(string title,Control extra,StackPanel rows,double height)
        {
            var head=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto"),Margin=new Thickness(0,0,0,4)};
            head.Children.Add(new TextBlock{Text=title,FontSize=12,FontWeight=FontWeight.Black,Foreground=BrushOf("#34d399"),VerticalAlignment=VerticalAlignment.Center});
            Grid.SetColumn(extra,1);head.Children.Add(extra);
            var body=new StackPanel();body.Children.Add(head);
            var ring=new Border{Height=height,Background=BrushOf("#050505"),BorderBrush=BrushOf("#222222"),BorderThickness=new Thickness(2),CornerRadius=new CornerRadius(10),Child=new ScrollViewer{Content=rows,HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled}};
            body.Children.Add(ring);
            return new Border{Background=Brushes.Black,BorderBrush=BrushOf("#334155"),BorderThickness=new Thickness(2),CornerRadius=new CornerRadius(16),Padding=new Thickness(10),Margin=new Thickness(0,0,0,12),Child=body};
        }

        void OnStickyEditClick(object a,RoutedEventArgs b){OpenStickyEditor(null);}

        /// <summary>
        /// Returns a plain 32 × 30 glyph button; no click handler is attached here.
        /// </summary>
        internal static Button MakeIconButton(string glyph,int delta){
            var choose=new Button{Width=32,Height=30,Background=Brushes.White,BorderBrush=BrushOf("#111827"),BorderThickness=new Thickness(2),CornerRadius=new CornerRadius(6),Padding=new Thickness(0),Content=new TextBlock{Text=glyph,FontWeight=FontWeight.Black,FontSize=16,Foreground=BrushOf("#111827"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};
            return choose;
        }

        /// <summary>
        /// `Paint` reads `on()` and colours the button green when it returns true, white otherwise.
        /// A click calls `toggle` before repainting, so the colours follow the new state. A state
        /// change made elsewhere shows only at the next click.
        /// </summary>
        internal static Button MakeToggleButton(string glyph,Func<bool> on,Action toggle){
            var lab=new TextBlock{Text=glyph,FontWeight=FontWeight.Bold,FontSize=13,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
            // `b` is declared first so `Paint` can capture it; it is assigned before `Paint` is
            // first called.
            Button b=null;
            void Paint(){bool v=on();b.Background=v?BrushOf("#059669"):Brushes.White;b.BorderBrush=v?BrushOf("#047857"):BrushOf("#111827");lab.Foreground=v?Brushes.White:BrushOf("#111827");}
            b=new Button{Width=32,Height=28,Margin=new Thickness(1,0),Background=Brushes.White,BorderBrush=BrushOf("#111827"),BorderThickness=new Thickness(2),CornerRadius=new CornerRadius(6),Padding=new Thickness(0),Content=lab};
            b.Click+=(s,e)=>{toggle();Paint();};
            Paint();
            return b;
        }

        /// <summary>
        /// Sets the window's size limits, centring, background, font fallback list and icon from
        /// the app's resources. It adds one empty grid and registers it as "Root" in a new name
        /// scope on the window, which is where `InitializeComponent` finds it.
        /// </summary>
        static void PopulateComponent(MainWindow window)
        {
            window.Title = "WelriNex";
            window.Width = 1460;
            window.Height = 920;
            window.MinWidth = 1180;
            window.MinHeight = 720;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Background = new ImmutableSolidColorBrush(Color.Parse("#F3F4F6"));
            window.FontFamily = new FontFamily("Inter, Segoe UI, sans-serif");
            window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://WelriNex/Assets/welrinex.png")));
            var root = new Grid { Name = "Root" };
            window.Content = root;
            var names = new NameScope();
            names.Register("Root", root);
            NameScope.SetNameScope(window, names);
        }

        void InitializeComponent()
        {
            LoadComponent(this);
            // As a generated InitializeComponent does: the named parts are looked up once the
            // frame is loaded, whichever loader built it.
            Root = this.FindNameScope()?.Find<Grid>("Root");
        }

        // A loader that builds the window itself (a designer or previewer sets it); null in the app.
        internal static Action<MainWindow>? CompiledLoader;

        /// <summary>
        /// A set `CompiledLoader` replaces `PopulateComponent` entirely. Registering "Root" is then
        /// up to that loader, otherwise `Root` ends up null.
        /// </summary>
        static void LoadComponent(MainWindow rootObject)
        {
            if (CompiledLoader != null) {
                CompiledLoader(rootObject);
                return;
            }
            PopulateComponent(rootObject);
        }

        /// <summary>
        /// Holds one day's weather cell; `Day` stays a default `JsonElement` until assigned.
        /// </summary>
        private sealed class CalWxSlot
        {
            public Border Host; public WxGlyph Glyph; public TextBlock Hi,Lo,Rain; public Viewbox HiFit,LoFit,RainFit; public bool Ready, ClickOpen;
            public Control Fit;
            public string Ymd=""; public JsonElement Day;
        }

        private sealed class ClLine { public int Id; public string Text=""; }
        /// <summary>
        /// A group made without a title is named "General".
        /// </summary>
        private sealed class ClGroup { public string Title="General"; public List<ClLine> Items=new(); }

        /// <summary>
        /// `HitTest` reports no hit at any point, so the layer's own area never counts as under the
        /// pointer.
        /// </summary>
        private sealed class FloatLayer : Canvas, Avalonia.Rendering.ICustomHitTest
        {
            public bool HitTest(Point point) => false;
        }

        /// <summary>
        /// Holds a floating panel's parts and its minimised and maximised flags, plus the size and
        /// position to restore and its home position.
        /// </summary>
        private sealed class FloatWin
        {
            public Border Chrome, BodyHost;
            // Hides the window, as CloseRefund does for the refund window.
            public void Exit() => Chrome.IsVisible = false;
            public bool Min, Max;
            public double Width, Height;
            public double RestoreW, RestoreH, RestoreLeft, RestoreTop;
            public double HomeLeft, HomeTop;
            public string FullTitle="", Pill="";
            public TextBlock TitleText;
            public TextBlock TitleGlyph;
            public TextBlock MinGlyph;
            public Button MinBtn;
            public Button CloseBtn;
            public TextBlock CloseGlyph;
            public Border Head;
            public Button MaxBtn;
            public TextBlock MaxGlyph;
        }

        private sealed class RecurLine { public bool Current; public string Id="", Service="", ProvName="", ProvId="", Client="", Body=""; public Border Row; public TextBox Date; public TextBlock When,Visit; public ComboBox StartH,StartM,StartAp,EndH,EndM,EndAp,Prov; public TextBlock DateFace; public int StartMin, EndMin; }

        /// <summary>
        /// `Live` is true only for the statuses "open" and "called"; the empty default status is
        /// not live.
        /// </summary>
        private sealed class CcOpen
        {
            public int Id;
            public Window Win;
            public bool Released;
            public bool Arm;
            public bool Live => Status is "open" or "called";
            public string Status="";
            public TextBlock Title,Meta;
            public StackPanel Warn, CallWrap,Info;
            public WrapPanel Results;
            public TextBlock AfterHint;
            public TextBox Note;
            public StackPanel Notes;
            public ComboBox Scripts;
            public StackPanel Tips,ScriptBody;
            public List<JsonElement> ScriptDocs=new();
            public List<string> ScriptSlugs=new();
            public Button Mark,Move,Delete,Restore;
            public string Best="";
            public List<(string Status,string Hits)> ResultMap = new();
            public int ScriptIndex;
            public bool SuppressScriptChange;
            public string Tel="";
            // The list-page view: the prospects on the shown page and the row picked in it.
            public ListBox Queue;
            public List<JsonElement> Page = new();
            public Button Undo;
            /// <summary>
            /// Returns a default `JsonElement` (`ValueKind` `Undefined`) when there is no queue, no
            /// selection or an index past `Page`.
            /// </summary>
            public JsonElement Selected() => Queue != null && Queue.SelectedIndex >= 0 && Queue.SelectedIndex < Page.Count ? Page[Queue.SelectedIndex] : default;
        }

        /// <summary>
        /// A new queue starts at index 0 with none sent, using the "review-20-off" template.
        /// </summary>
        private sealed class RevQueue
        {
            public List<string> Ids { get; set; } = new();
            public List<int> Sites { get; set; } = new();
            public string Tpl { get; set; } = "review-20-off";
            public int I { get; set; }
            public int Sent { get; set; }
            public bool Single { get; set; }
        }
    }
}
