/*
 * Handles MainWindow's lead form, note editor, calendar week toolbar and bouncing-ball animation,
 * each through a small context object that keeps a reference to the owning window. Saving a lead
 * sends the trimmed form fields through the "lead_save" API call, then closes the popup, clears
 * _salesArchived and awaits ShowScreen("sales"). Calendar handlers store a date, query, mode or
 * hide flag on the window and then await RenderWeek through Owner.Guard. Search uses a shared
 * token and a 160 ms delay so that only the newest edit goes on to search.
 */
#pragma warning disable IDE0005, VSTHRD110, RCS1163, CA1416, CA1416, CS8618
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Runtime = System.Runtime.CompilerServices.RuntimeFeature;
using TextRegularExpressions = System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TextClipboard = Avalonia.Controls.TopLevel;

namespace WelriNex;

public partial class MainWindow : Window {
  private sealed partial class LeadFormContext {
    /// <summary>
    /// Hand-written async state for SaveLeadAsync: State -1 means running, 0 waiting on lead_save,
    /// 1 waiting on ShowScreen, and -2 finished.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    internal struct LeadSaveStateMachine: IAsyncStateMachine {
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public MainWindow.LeadFormContext Owner;
      private TaskAwaiter<JsonElement> Awaiter;
      private TaskAwaiter NextAwaiter;
      /// <summary>
      /// Each call resumes from State, so the awaiter saved before suspending is read back and
      /// cleared before GetResult.
      /// </summary>
      void IAsyncStateMachine.MoveNext() {
        int step = State;
        MainWindow.LeadFormContext form = Owner;
        try {
          TaskAwaiter showAwaiter;
          if (step != 1) {
            TaskAwaiter<JsonElement> saveAwaiter;
            if (step != 0) {
              // Null text boxes are sent as "", and every value is trimmed.
              saveAwaiter = form.Window._api.Call("lead_save", new Dictionary<string, object?>{
                ["first_name"]=form.first.Text?.Trim()??"", ["last_name"]=form.last.Text?.Trim()??"",
                ["phone"]=form.phone.Text?.Trim()??"", ["email"]=form.email.Text?.Trim()??"",
                ["lead_source"]=form.source.Text?.Trim()??"", ["sales_notes"]=form.notes.Text?.Trim()??"",
              }).GetAwaiter();
              // If the call is still pending, the builder stores this struct and later calls
              // MoveNext again with State 0, which picks up the saved awaiter.
              if (!saveAwaiter.IsCompleted) {
                State = 0;
                Awaiter = saveAwaiter;
                Builder.AwaitUnsafeOnCompleted(ref saveAwaiter, ref this);
                return;
              }
            } else {
              saveAwaiter = Awaiter;
              Awaiter = default(TaskAwaiter<JsonElement>);
              State = -1;
            }
            // GetResult rethrows an API failure, which skips the close and the screen switch and
            // reaches the catch, so the returned task faults.
            saveAwaiter.GetResult();
            form.Window.ClosePop(); form.Window._salesArchived=false;
            showAwaiter = form.Window.ShowScreen("sales").GetAwaiter();
            if (!showAwaiter.IsCompleted) {
              State = 1;
              NextAwaiter = showAwaiter;
              Builder.AwaitUnsafeOnCompleted(ref showAwaiter, ref this);
              return;
            }
          } else {
            showAwaiter = NextAwaiter;
            NextAwaiter = default(TaskAwaiter);
            State = -1;
          }
          showAwaiter.GetResult();
        } catch (Exception exception) {
          // The machine is marked finished before the fault is handed to the builder, so it is
          // never resumed.
          State = -2;
          Builder.SetException(exception);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
        Builder.SetStateMachine(stateMachine);
      }
    }

    // Starts the save machine above: lead_save, then the sales screen.
    internal Task SaveLeadAsync() {
      // Starting at State -1 makes the first MoveNext send the request; Start runs synchronously
      // up to the first await that is still pending.
      var machine = new LeadSaveStateMachine { Owner = this, State = -1, Builder = AsyncTaskMethodBuilder.Create() };
      machine.Builder.Start(ref machine);
      return machine.Builder.Task;
    }
  }
  sealed class NoteEditContext {
    public MainWindow Owner;

    public JsonElement row;

    public TextBox box;

    internal async Task SaveNoteAsync() {
      // A null note is sent as an empty string. The popup is closed and collections are queued
      // only after the call succeeds.
      await Owner._api.Call("collections", new Dictionary<string, object?>(){["op"]="note", ["invoice_id"]=JsonFields.I(row,"id"), ["note"]=box.Text??""});
      Owner.ClosePop(); Owner.QueueCollections();
    }
  }
  sealed class ApiRequestState {
    public JsonElement data;

    public string anchor;

    public TextBox search;

    public Button clearFind;

    public Border hitWrap;

    public StackPanel hits;

    public CheckBox hide;

    public List<JsonElement> days;

    public MainWindow Owner;

    public Func<Task> CachedStepBack;

    public Func<Task> CachedStepForward;

    public Func<Task> CachedHideCancel;

    internal async void OnPrevWeekClicked(object? _, Avalonia.Interactivity.RoutedEventArgs __) {
      // The delegate is created once and cached, so every click passes Guard the same instance.
      await Owner.Guard(CachedStepBack ?? (CachedStepBack = StepBackWeekAsync));
    }

    internal async Task StepBackWeekAsync() {
      // The range's "start" value is stepped by -1 via StepCal and stored in _listDate before the
      // rerender.
      Owner._listDate = Owner.StepCal(JsonFields.S(data,"start"), -1);
      await Owner.RenderWeek(1);
    }

    internal async void OnNextWeekClicked(object? _, Avalonia.Interactivity.RoutedEventArgs __) {
      await Owner.Guard(CachedStepForward ?? (CachedStepForward = StepForwardWeekAsync));
    }

    internal async Task StepForwardWeekAsync() {
      Owner._listDate = Owner.StepCal(JsonFields.S(data,"end"), 1);
      await Owner.RenderWeek(1);
    }

    internal void OnAskApptFirstClick(object? _, Avalonia.Interactivity.RoutedEventArgs __) => Owner.AskAppt(anchor, "9:00 AM", "11:00 AM");

    internal void OnAskApptSecondClick(object? _, Avalonia.Interactivity.RoutedEventArgs __) => Owner.AskAppt(anchor, "9:00 AM", "11:00 AM");

    internal async void OnSearchTextChanged(object? _, TextChangedEventArgs __) {
      // Every edit bumps the shared token. If "ab" gets token 5 and "abc" follows within 160 ms
      // with token 6, the first handler sees 5 != 6 after its delay and returns.
      int token = ++Owner._searchToken;
      string previousQuery = Owner._calQuery;
      string query = search.Text?.Trim() ?? "";
      Owner._calQuery = query;
      // The button follows the untrimmed text, so "  " shows it even though the query is empty.
      clearFind.IsVisible = (search.Text ?? "").Length > 0;
      // Queries under two characters hide and clear the hits. The week is rerendered only when a
      // nonempty query becomes empty ("a" to ""), not from "" to "a".
      if (query.Length < 2) {
        hitWrap.IsVisible = false;
        hits.Children.Clear();
        if (previousQuery.Length > 0 && query.Length == 0) {
          await Owner.Guard(() => Owner.RenderWeek(2));
        }
        return;
      }
      await Task.Delay(160);
      if (token != Owner._searchToken) {
        return;
      }
      await Owner.SearchAsync(hitWrap, hits, query, token);
    }

    internal void OnClearSearchClick(object? _, Avalonia.Interactivity.RoutedEventArgs ev) {
      // Marking the event handled stops the click from bubbling. Setting Text to "" raises
      // TextChanged, and the search handler then does the clearing.
      ev.Handled = true;
      if ((search.Text ?? "").Length == 0) return;
      search.Text = "";
    }

    internal async void OnHideCancelledClick(object? _, Avalonia.Interactivity.RoutedEventArgs __) {
      await Owner.Guard(CachedHideCancel ?? (CachedHideCancel = RefreshHideCancelledAsync));
    }

    internal async Task RefreshHideCancelledAsync() {
      // IsChecked is a nullable bool, so an indeterminate state counts as not hidden.
      Owner._hideCalCxl = hide.IsChecked == true;
      await Owner.RenderWeek(2);
    }

    internal void OnPrintApptClick(object? _, Avalonia.Interactivity.RoutedEventArgs __) => Owner.OpenApptPrint(days);

    internal void OnAskApptThirdClick(object? _, Avalonia.Interactivity.RoutedEventArgs __) => Owner.AskAppt(anchor, "9:00 AM", "11:00 AM");
  }
  sealed class ModeViewState {
    public MainWindow Owner;

    public string mode;

    public Func<Task> CachedRefresh;

    internal async void OnRefreshClick(object? _, Avalonia.Interactivity.RoutedEventArgs __) => await Owner.Guard(CachedRefresh ?? (CachedRefresh = RefreshCalendarAsync));

    internal async Task RefreshCalendarAsync() {
      // The mode is stored before rendering so that RenderWeek sees it.
      Owner._calMode=mode;
      await Owner.RenderWeek(1);
    }
  }
  private sealed partial class BallBounceScope {
    public MainWindow HostWindow;

    public int viewStart;

    public double[] slotNow;

    public double[] firstPaint;

    public int frame;

    public BallLayer balls;

    public DispatcherTimer bounce;

    public ScrollViewer scroller;

    public bool scrolledDown;

    public double home;

    public bool homeSet;

    public List<DayTrack> tracks;

    public int headPx;

    public double appliedW;

    public double appliedH;

    public int viewEnd;

    public Grid board;

    public List<Border> hourRows;

    public List<Action<double>> fits;

    public bool seeded;

    internal void OnAnimationFrame(object? _, EventArgs __) {
      frame++;
      // Sine offset with amplitude 5 px. For example, frame 10 gives sin(1.6) ≈ 0.9996, about 5
      // px; a full cycle takes about 39 ticks.
      double offset = Math.Sin(frame * 0.16) * 5.0;
      foreach (Control child in balls.Children) {
        if (child is Border border && border.RenderTransform is TranslateTransform translateTransform) {
          // Taking the absolute value keeps each ball on one side of its rest point: "up" balls
          // move to Y ≤ 0, all others to Y ≥ 0.
          translateTransform.Y = (border.Tag as string == "up") ? -Math.Abs(offset) : Math.Abs(offset);
        }
      }
    }

    /// <summary>
    /// The timer runs only while the control is in the visual tree, and detaching stops it.
    /// </summary>
    internal void OnBounceAttached(object? _, VisualTreeAttachmentEventArgs __) => bounce.Start();

    internal void OnBounceDetached(object? _, VisualTreeAttachmentEventArgs __) => bounce.Stop();
  }
}
