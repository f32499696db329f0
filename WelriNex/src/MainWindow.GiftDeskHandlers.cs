/*
 * Holds the small helper objects behind the main window's gift desk, contact search, collection
 * menu, update check and system info panels. Each one keeps the values and controls a handler
 * needs and forwards clicks to methods on the owning window. The gift desk objects share the
 * window's _giftQuery, _giftPick and _giftRows. Typing or picking sets the query or the picked row
 * index, and PaintGiftDesk then redraws from the saved data. Revoke and customer buttons run their
 * calls through the window's Guard, while the update and system info objects copy gathered values
 * onto the window or into their text blocks in one step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
private sealed partial class SearchClosure
{
  /// <summary>
  /// Sends the search box text (empty when null) to the "im_search" call and rebuilds the results
  /// list with one button per returned contact. Clicking a button stores that contact's id and
  /// phone and shows the choice in the chosen label.
  /// </summary>
  internal async Task Search()
  {
    var d=await Owner._api.Call("im_search",new Dictionary<string,object?>{["q"]=SearchBox.Text??""});
    results.Children.Clear();
    var contacts=JsonFields.List(d,"contacts");
    foreach(var c in contacts){
      string id=JsonFields.S(c,"id"),name=JsonFields.S(c,"name"),ph=JsonFields.S(c,"phone");
      var b=new Button{Classes={"menu"},Background=Brushes.White,BorderBrush=BrushOf("#E2E8F0"),
        BorderThickness=new Thickness(0,0,0,1),Cursor=Avalonia.Input.Cursor.Default,
        Content=new TextBlock{Text=name+"   "+ph,Foreground=BrushOf("#111827")}};
      b.Click+=(s,e)=>{contactId=id;phone=ph;chosen.Text=name+"  ·  "+ph;};
      results.Children.Add(b);
    }
    // When no contacts came back, only the digits of the typed text are kept, and ten or more of
    // them produce a hint naming the number as formatted by Phone. For example, "(555) 123-4567"
    // gives "5551234567", which is ten digits, so the hint shows; fewer digits leave the list
    // empty.
    if(results.Children.Count==0){
      var raw=new string((SearchBox.Text?.Trim()??"").Where(char.IsDigit).ToArray());
      if(raw.Length>=10)results.Children.Add(new TextBlock{Text="No saved customer. Send will use "+Phone(raw)+".",FontSize=11,
        Foreground=BrushOf("#475569"),Margin=new Thickness(4),TextWrapping=Avalonia.Media.TextWrapping.Wrap});
    }
  }
}
/// <summary>
/// Keeps the gift desk's search box, suggestion panel and KPI row together with the data the desk
/// was painted from, so each handler can repaint with PaintGiftDesk(data).
/// </summary>
private sealed class GiftDeskContext
{
  public StackPanel kpis;
  public StackPanel suggest;
  public TextBox box;
  public Border suggestBox;
  public MainWindow Owner;
  public JsonElement data;
  public string PublicUrl;
  /// <summary>
  /// Adds one card to the KPI row, with the value n shown above its smaller label.
  /// </summary>
  internal void AddKpi(string n, string label){
    var card=new Border{Background=Brushes.White,BorderBrush=BrushOf("#CBD5E1"),BorderThickness=new Thickness(1.5),
      CornerRadius=new CornerRadius(12),Padding=new Thickness(12,8),MinWidth=88};
    var sp=new StackPanel();
    sp.Children.Add(new TextBlock{Text=n,FontSize=16,FontWeight=FontWeight.Black,Foreground=BrushOf("#0F172A")});
    sp.Children.Add(new TextBlock{Text=label,FontSize=11,Foreground=BrushOf("#64748B")});
    card.Child=sp;kpis.Children.Add(card);
  }
  /// <summary>
  /// Rebuilds the drop-down under the search box from the trimmed query. An empty query or no
  /// matches hides it; otherwise it lists at most six rows from FilteredGifts.
  /// </summary>
  internal void RefreshSuggestions()
  {
    suggest.Children.Clear();
    var q=(box.Text??"").Trim();
    if(q.Length<1){suggestBox.IsVisible=false;return;}
    var pick=Owner.FilteredGifts(q).Take(6).ToList();
    if(pick.Count==0){suggestBox.IsVisible=false;return;}
    foreach(var row in pick){
      // The title falls back to the gift code when GiftWho returns empty, and the second line
      // joins only the non-empty email, address and code with " · ".
      string title=GiftWho(row);if(title.Length==0)title=JsonFields.S(row,"code");
      string sub=string.Join(" · ",new[]{JsonFields.S(row,"recipient_email"),JsonFields.S(row,"address"),JsonFields.S(row,"code")}.Where(s=>s.Length>0));
      var b=new Button{HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Left,
        Background=Brushes.White,BorderThickness=new Thickness(0,0,0,1),BorderBrush=BrushOf("#E2E8F0"),Padding=new Thickness(8,6)};
      var sp=new StackPanel();
      sp.Children.Add(new TextBlock{Text=title,FontWeight=FontWeight.Bold,FontSize=12,Foreground=BrushOf("#1E1B4B")});
      sp.Children.Add(new TextBlock{Text=sub,FontSize=11,Foreground=BrushOf("#64748B"),TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis});
      b.Content=sp;
      // Picking a suggestion makes its title the query and finds the same gift in _giftRows by id
      // to set _giftPick. FindIndex gives -1 when that id is no longer in the rows.
      b.Click+=(_,_)=>{Owner._giftQuery=title;box.Text=title;Owner._giftPick=Owner._giftRows.FindIndex(r=>JsonFields.I(r,"id")==JsonFields.I(row,"id"));
        suggestBox.IsVisible=false;Owner.PaintGiftDesk(data);};
      suggest.Children.Add(b);
    }
    suggestBox.IsVisible=true;
  }
  /// <summary>
  /// Each keystroke updates the query and the suggestions but does not repaint the desk; the
  /// repaint waits for OnSearchConfirm or a picked suggestion.
  /// </summary>
  internal void OnSearchTextChanged(object? sender,TextChangedEventArgs e)
  {
    Owner._giftQuery=box.Text??"";
    RefreshSuggestions();
  }
  internal void OnSearchConfirm(object? sender,RoutedEventArgs e)
  {
    Owner._giftQuery=box.Text??"";
    suggestBox.IsVisible=false;
    Owner.PaintGiftDesk(data);
  }
  /// <summary>
  /// Resets both the query and the picked row; -1 is the same value FindIndex gives when nothing
  /// matches.
  /// </summary>
  internal void ClearGiftFilter(object? sender,RoutedEventArgs e)
  {
    Owner._giftQuery="";
    Owner._giftPick=-1;
    Owner.PaintGiftDesk(data);
  }
  /// <summary>
  /// Hands PublicUrl to the shell so the system opens it with its default handler. A failure to
  /// start it is shown as a toast with the exception message instead of being thrown.
  /// </summary>
  internal void OpenPublicUrl(object? sender,RoutedEventArgs e)
  {
    try{
      var psi=new ProcessStartInfo(PublicUrl){UseShellExecute=true};
      Process.Start(psi);
    }catch(Exception ex){Owner.Toast(ex.Message);}
  }
}
private sealed class GiftFilterClosure
{
  public string Query;
  /// <summary>
  /// Case-insensitive substring test of Query against the text GiftHay builds from a row.
  /// </summary>
  internal bool Matches(JsonElement r)=>GiftHay(r).Contains(Query,StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// Holds the gift table's header grid and the next free column. Each AddHeader call takes the next
/// column, so headers appear in call order.
/// </summary>
private sealed class GiftTableContext
{
  public int col;
  public Grid head;
  public MainWindow Owner;
  public JsonElement data;
  internal void AddHeader(string t){var h=new TextBlock{Text=t,FontSize=10,FontWeight=FontWeight.Bold,Foreground=BrushOf("#6D28D9"),Margin=new Thickness(8,0)};
    Grid.SetColumn(h,col++);head.Children.Add(h);}
}
/// <summary>
/// Uses the same column counter for one row's cells; snap is the row the cells came from, and
/// Parent reaches the window and the data to repaint.
/// </summary>
private sealed class GiftRowContext
{
  public int ColumnIndex;
  public Grid Grid;
  public JsonElement snap;
  public GiftTableContext Parent;
  internal void AddCell(string text,bool bold=false){
    var t=new TextBlock{Text=text,FontSize=12,FontWeight=bold?FontWeight.Bold:FontWeight.SemiBold,
      Foreground=BrushOf("#0F172A"),Margin=new Thickness(8,0),TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis,
      VerticalAlignment=VerticalAlignment.Center};
    Grid.SetColumn(t,ColumnIndex++);Grid.Children.Add(t);
  }
  /// <summary>
  /// Selects this row by finding the gift with the snapshot's id in _giftRows, then repaints the
  /// desk.
  /// </summary>
  internal void OnPickClick(object? sender,RoutedEventArgs e)
  {
    Parent.Owner._giftPick=Parent.Owner._giftRows.FindIndex(MatchesSnapshot);
    Parent.Owner.PaintGiftDesk(Parent.data);
  }
  internal bool MatchesSnapshot(JsonElement r)=>JsonFields.I(r,"id")==JsonFields.I(snap,"id");
}
private sealed class GiftRowButtonContext
{
  public int GiftId;
  public string code;
  public GiftRowContext CellClosure;
  internal async void OnRevokeClick(object? sender,RoutedEventArgs e)
  {
    // Marks the click handled so handlers on parent controls do not also run, then revokes through
    // Guard.
    e.Handled=true;
    await CellClosure.Parent.Owner.Guard(RevokeAsync);
  }
  internal Task RevokeAsync()=>CellClosure.Parent.Owner.RevokeGift(GiftId,code);
}
private sealed class GiftDrawer
{
  public StackPanel Body;
  public MainWindow Owner;
  /// <summary>
  /// Adds a label/value line to the drawer, with the label in a 92-wide column and the value
  /// wrapping in the rest. An empty value shows as a dash.
  /// </summary>
  internal void AddRow(string k, string v)
  {
    if(v.Length==0)v="—";
    var g=new Grid{ColumnDefinitions=new ColumnDefinitions("92,*")};
    g.Children.Add(new TextBlock{Text=k,FontSize=12,Foreground=BrushOf("#64748B")});
    var t=new TextBlock{Text=v,FontSize=13,FontWeight=FontWeight.SemiBold,Foreground=BrushOf("#0F172A"),TextWrapping=Avalonia.Media.TextWrapping.Wrap};
    Grid.SetColumn(t,1);g.Children.Add(t);
    Body.Children.Add(g);
  }
}
private sealed class CustomerLink
{
  public int clientId;
  public GiftDrawer Parent;
  /// <summary>
  /// Opens the client editor for clientId with the "Pay/Cred/Gift" argument, run through Guard.
  /// </summary>
  internal async void OnEditClick(object? sender,RoutedEventArgs e)
  {
    await Parent.Owner.Guard(OpenCustomer);
  }
  internal Task OpenCustomer()=>Parent.Owner.OpenClientEditor(clientId,"Pay/Cred/Gift");
}
private sealed class GiftRevokeHandler
{
  public int id;
  public string code;
  public GiftDrawer Parent;
  internal async void OnRevokeClick(object? sender,RoutedEventArgs e)
  {
    await Parent.Owner.Guard(RevokeCode);
  }
  /// <summary>
  /// If no row in the reloaded _giftRows still has this id, the drawer is not redrawn.
  /// </summary>
  internal async Task RevokeCode()
  {
    await Parent.Owner.RevokeGift(id,code);
    // The drawer was drawn from the row as it was opened; it is drawn again from the reloaded
    // ledger, so its status shows the revoke.
    foreach(var row in Parent.Owner._giftRows) if(JsonFields.I(row,"id")==id) Parent.Owner.GiftOpenDrawer(row);
  }
}
private sealed class CollectionMenuClosure
{
  public MainWindow Owner;
  public int id;
  public Button burger;
  public JsonElement snap;
  /// <summary>
  /// A click opens the collection invoice for id with false, and a press opens the menu anchored on
  /// burger for snap. Both handlers mark the event handled.
  /// </summary>
  internal async void OnBurgerClick(object? sender,RoutedEventArgs ev)
  {
    ev.Handled=true;
    await Owner.OpenCollectionInvoice(id,false);
  }
  internal void OnBurgerPressed(object? sender,RoutedEventArgs ev)
  {
    ev.Handled=true;
    Owner.OpenCollectionMenu(burger,snap);
  }
}
/// <summary>
/// Collects the results of one update check so that ApplyUpdate can copy them to the window
/// together.
/// </summary>
private sealed class UpdateCheckContext
{
  public string channel;
  public string url;
  public long bytes;
  public string built;
  public string notes;
  public List<(string v,string when,string[] notes)> log;
  public bool newer;
  public MainWindow Owner;
  /// <summary>
  /// Copies every result onto the window and replaces the log rather than appending to it. It then
  /// marks the status known, stamps the check time in UTC and calls ApplyUpdateGlow so the glow
  /// reflects the new values.
  /// </summary>
  internal void ApplyUpdate()
  {
    Owner._updateChannel=channel;Owner._updateUrl=url;Owner._updateBytes=bytes;Owner._updateBuilt=built;Owner._updateNotes=notes;Owner._updateLog.Clear();Owner._updateLog.AddRange(log);
    Owner._updateKnown=true;Owner._updateNewer=newer;Owner._updateCheckedUtc=DateTime.UtcNow;Owner.ApplyUpdateGlow();
  }
}
private sealed class ChangelogContext
{
  public MainWindow Owner;
  public StackPanel body;
  internal void OpenSheet()
  {
    // Shows the prebuilt changelog body in a sheet 580 wide.
    Owner.ShowSheet(body,580,true);
  }
}
private sealed class SystemInfoClosure
{
  public TextBlock cpuName;
  public string name;
  public int cores;
  public TextBlock cpuLoad;
  public int load;
  public string machine;
  public string os;
  public (long,long) mem;
  public TextBlock ram;
  public StackPanel drives;
  public List<string> disks;
  internal void Refresh()
  {
    cpuName.Text=name+"  ·  "+cores+" processors";
    // A negative load means none was measured, and it replaces the whole line, machine and OS
    // names included, with a notice.
    cpuLoad.Text=load<0?"Not available on this computer":load+"%   ·   "+machine+"   ·   "+os;
    // Item1 is the total and Item2 the free amount. A total of zero or less shows the notice;
    // otherwise, for example, a total of 8 GiB with 2 GiB free reads as the free size "free of"
    // the total, both formatted by PrettyBytes.
    if(mem.Item1<=0)ram.Text="Not available on this computer";
    else ram.Text=PrettyBytes(mem.Item2)+" free of "+PrettyBytes(mem.Item1);
    // The drive list is rebuilt on each refresh, and an empty list shows a single notice line.
    drives.Children.Clear();
    if(disks.Count==0)drives.Children.Add(new TextBlock{Text="No drives reported.",FontSize=13,Foreground=BrushOf("#64748B")});
    foreach(var d in disks)
      drives.Children.Add(new TextBlock{Text=d,FontSize=13,FontWeight=FontWeight.SemiBold,Foreground=BrushOf("#111827"),TextWrapping=Avalonia.Media.TextWrapping.Wrap});
  }
}
}
