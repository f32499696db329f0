/*
 * Builds three views of the main window: a six-week calendar popup, a changelog sheet and the
 * dashboard screen. The calendar keeps its position in _calWeek as the Sunday of its top row. It
 * fetches job counts per month through the "calendar" API call and rebuilds itself on each chevron
 * click. The changelog reads _updateLog, filling it through UpdateCheck when empty. The dashboard
 * fetches through the "dashboard" API call, drops a reply that arrives after _navToken changed,
 * and rerenders only when DashSame reports different data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex {
public partial class MainWindow:Window{
    private async Task ShowCalendar(Control target){
        DateTime cur;
        // Falls back from _calWeek to _today and then to the system date, so an empty or
        // unparseable _calWeek still opens a calendar.
        if(!DateTime.TryParse(_calWeek,out cur)) cur=DateTime.TryParse(_today,out var td)?td:DateTime.Today;
        cur=cur.Date;
        // DayOfWeek counts Sunday as 0, so this steps back to the Sunday on or before cur; a
        // Wednesday (3) moves back three days.
        DateTime sunday=cur.AddDays(-(int)cur.DayOfWeek);
        var months=new List<string>();
        // The 42 cells can cross two month boundaries, so this lists up to three "yyyy-MM" keys,
        // each once and in order.
        for(int i=0;i<42;i++){string m=sunday.AddDays(i).ToString("yyyy-MM");if(!months.Contains(m))months.Add(m);}
        var days=new Dictionary<string,int>();
        foreach(var m in months){
            // One awaited API call per month. Only integer entries under "days" are kept; a
            // missing or non-object "days" adds nothing for that month.
            var c=await _api.Call("calendar",new Dictionary<string,object?>{["month"]=m});
            if(c.TryGetProperty("days",out var d)&&d.ValueKind==JsonValueKind.Object)
                foreach(var p in d.EnumerateObject()) if(p.Value.TryGetInt32(out int n)) days[p.Name]=n;
        }
        // Stores the computed Sunday rather than the raw input, so the chevrons always step from a
        // week start.
        _calWeek=sunday.ToString("yyyy-MM-dd");
        string range=sunday.ToString("MMM d")+"  –  "+sunday.AddDays(6).ToString("MMM d, yyyy");
        const double width=294;
        // Row 0 holds the weekday headers and rows 1 to 6 the six weeks.
        var g=new Grid{Width=width,ColumnDefinitions=new ColumnDefinitions("*,*,*,*,*,*,*"),RowDefinitions=new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto")};
        for(int i=0;i<7;i++){
            var head=new TextBlock{Text=new[]{"Su","Mo","Tu","We","Th","Fr","Sa"}[i],FontSize=10,FontWeight=FontWeight.Bold,Foreground=BrushOf("#6B7280"),HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,2,0,4)};
            Grid.SetColumn(head,i);g.Children.Add(head);
        }
        for(int i=0;i<42;i++){
            DateTime day=sunday.AddDays(i);string iso=day.ToString("yyyy-MM-dd");
            // Days absent from the map leave n at 0, which hides the count line and the job
            // tooltip.
            int n;days.TryGetValue(iso,out n);
            bool currentWeek=i<7,pickedToday=iso==_today;string holiday=Holiday(iso);
            // Colour precedence is today, then holiday, then the top week, then weekend, then
            // plain.
            string bg=pickedToday?"#DDD6FE":(holiday!=null?"#FDE68A":(currentWeek?"#EEF2FF":(day.DayOfWeek==DayOfWeek.Sunday||day.DayOfWeek==DayOfWeek.Saturday?"#FFF7ED":"#F8FAFC")));
            var stack=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center,Spacing=0};
            stack.Children.Add(new TextBlock{Text=day.Day.ToString(),HorizontalAlignment=HorizontalAlignment.Center,FontSize=12,FontWeight=FontWeight.SemiBold,Foreground=BrushOf(currentWeek?"#111827":"#64748B")});
            if(n>0)stack.Children.Add(new TextBlock{Text=n.ToString(),HorizontalAlignment=HorizontalAlignment.Center,FontSize=8,Foreground=BrushOf("#6D28D9")});
            var b=new Button{Classes={"flat"},Width=CalSlot,Height=CalSlot,Margin=new Thickness(2),Background=BrushOf(bg),CornerRadius=new CornerRadius(6),Padding=new Thickness(0),HorizontalAlignment=HorizontalAlignment.Center,Content=stack};
            // A holiday name wins over the job count; n of 1 gives "1 job", 3 gives "3 jobs".
            if(holiday!=null)ToolTip.SetTip(b,holiday);else if(n>0)ToolTip.SetTip(b,n+(n==1?" job":" jobs"));else ToolTip.SetTip(b,"Open this day");
            string picked=iso;
            // The view task is started and not awaited. The day's job count decides the list span.
            int count=n;
            b.Click+=(_,_)=>_=GoToCalDayFlash(picked,count);
            // Cell i goes to column i%7 and row 1+i/7; i=9 lands in column 2, row 2.
            Grid.SetColumn(b,i%7);Grid.SetRow(b,1+i/7);g.Children.Add(b);
        }
        // Each chevron moves _calWeek by seven days and rebuilds the whole popup, refetching the
        // month counts, around the same target.
        var prev=Chevron(false);prev.Click+=async(_,_)=>{_calWeek=sunday.AddDays(-7).ToString("yyyy-MM-dd");await ShowCalendar(target);};
        var next=Chevron(true);next.Click+=async(_,_)=>{_calWeek=sunday.AddDays(7).ToString("yyyy-MM-dd");await ShowCalendar(target);};
        var nav=new Grid{ColumnDefinitions=new ColumnDefinitions("Auto,*,Auto"),Width=290,Margin=new Thickness(4,2,4,6)};
        nav.Children.Add(prev);
        var title=new TextBlock{Text=range,FontWeight=FontWeight.Bold,FontSize=13,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
        Grid.SetColumn(title,1);Grid.SetColumn(next,2);nav.Children.Add(title);nav.Children.Add(next);
        var note=new TextBlock{Text="Top row is this week. Violet today. Amber holiday. Number is jobs.",FontSize=10,Foreground=BrushOf("#6B7280"),Margin=new Thickness(6,6,6,2),TextWrapping=TextWrapping.Wrap};
        var root=new StackPanel();root.Children.Add(nav);root.Children.Add(g);root.Children.Add(note);
        ShowMenuStay(target,root,PlacementMode.Bottom);
    }

    private async Task ShowChangelog(){
        // Loads the log only when empty; if it is still empty afterwards, the load-failure message
        // below is shown.
        if(_updateLog.Count==0){await UpdateCheck();}
        // Keeps entries whose version CompareVer ranks above the local channel; the banner names
        // newer[0], the first such entry in _updateLog order.
        string cur=LocalChannel();var newer=new List<(string,string,string[])>();foreach(var u in _updateLog)if(CompareVer(u.Item1,cur)>0)newer.Add(u);
        var history=_updateLog.ToList();
        var body=new StackPanel{Spacing=10,Width=520};
        body.Children.Add(new TextBlock{Text="Changelog",FontSize=22,FontWeight=FontWeight.Bold,Foreground=BrushOf("#111827")});
        // One of three messages: an update is waiting, already newest, or the log could not be
        // loaded.
        if(newer.Count>0)body.Children.Add(new Border{Background=BrushOf("#FFFBEB"),BorderBrush=BrushOf("#F59E0B"),BorderThickness=new Thickness(1.5),CornerRadius=new CornerRadius(10),Padding=new Thickness(12,8),Child=new TextBlock{Text="Waiting update "+newer[0].Item1+". Check for updates to install it.",TextWrapping=TextWrapping.Wrap,FontWeight=FontWeight.SemiBold,Foreground=BrushOf("#78350F")}});
        else if(history.Count>0)body.Children.Add(new TextBlock{Text="No update is waiting. This is the newest WelriNex.",FontSize=13,Foreground=BrushOf("#475569"),TextWrapping=TextWrapping.Wrap});
        else body.Children.Add(new TextBlock{Text="The update notes could not be loaded. Try again in a moment.",TextWrapping=TextWrapping.Wrap,Foreground=BrushOf("#B91C1C")});
        if(history.Count>0)body.Children.Add(new TextBlock{Text=history.Count+" versions",FontSize=12,FontWeight=FontWeight.SemiBold,Foreground=BrushOf("#6D28D9")});
        if(history.Count>0){
            var list=new StackPanel{Spacing=10};
            foreach(var u in history){
                var block=new StackPanel{Spacing=6};
                block.Children.Add(new TextBlock{Text=u.Item1,FontSize=16,FontWeight=FontWeight.Black,Foreground=BrushOf("#4C1D95")});
                if(u.Item2.Length>0)block.Children.Add(new TextBlock{Text="Built "+u.Item2,FontSize=12,Foreground=BrushOf("#64748B")});
                if(u.Item3.Length==0)block.Children.Add(new TextBlock{Text="No notes were published for this version.",TextWrapping=TextWrapping.Wrap,Foreground=BrushOf("#475569")});
                foreach(string line in u.Item3){Grid lg=new Grid{ColumnDefinitions=new ColumnDefinitions("16,*")};lg.Children.Add(new TextBlock{Text="•",FontWeight=FontWeight.Bold,Foreground=BrushOf("#6D28D9")});var t=new TextBlock{Text=line,TextWrapping=TextWrapping.Wrap,Foreground=BrushOf("#111827"),FontSize=13};Grid.SetColumn(t,1);lg.Children.Add(t);block.Children.Add(lg);}
                list.Children.Add(new Border{Background=BrushOf("#F8FAFC"),BorderBrush=BrushOf("#E2E8F0"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(12,10),Child=block});
            }
            // The list height follows the window height minus 210, floored at 220; a 600-high
            // window gives 390, a 400-high window gives 220.
            double h=Math.Max(220,Bounds.Height-210);
            body.Children.Add(new ScrollViewer{Content=list,Height=h,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        }
        // ShowMenuStay turns light-dismiss off, so the sheet needs its own way out.
        var close=new Button{Classes={"solid"},Content="Close",HorizontalAlignment=HorizontalAlignment.Right};close.Click+=(_,_)=>ClosePop();body.Children.Add(close);
        // Passes a null target, so the sheet is not anchored to any control.
        await Dispatcher.UIThread.InvokeAsync(()=>ShowMenuStay(null,body,PlacementMode.Bottom));
    }


    private async Task ShowDashboard(string? date){
        // The token is read before the await; if another navigation changes _navToken meanwhile,
        // the late reply is discarded.
        int nav=_navToken;
        if(_screen!="dashboard")Mark("dashboard");
        // Sends no date argument at all when the date is blank.
        var a=new Dictionary<string,object?>();if(!string.IsNullOrWhiteSpace(date))a["date"]=date;
        var r=await _api.Call("dashboard",a);
        if(nav!=_navToken)return;
        // Falls back to _today when the reply carries no date.
        _lastDash=r;_dashDate=JsonFields.S(r,"date");if(_dashDate.Length==0)_dashDate=_today;
        // When the dashboard scroll view is still hosted and DashSame reports the same data, only
        // the status text is refreshed and the existing controls stay.
        if(_dashScroll!=null&&_host!=null&&_host.Children.Contains(_dashScroll)&&DashSame(r)){
            if(_status!=null)_status.Text=WithStatus(JsonFields.S(r,"date_label"));
            return;
        }
        RenderDashboard(r);
        // Weather loads only when its host is missing or empty, so renders that keep the weather
        // panel do not fetch it again.
        if(_wxHost==null||_wxHost.Child==null)LoadWeather();
    }
}
}
