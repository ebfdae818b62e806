/*
 * Shows a collapsible side drawer of lesson messages and files. The same control runs in two
 * modes. In teacher mode it picks a recipient, sends messages and uploads files through a picker
 * or drag-and-drop. In student mode it is read-only: it can copy messages and save files, and it
 * opens by itself when the first material arrives. A 250 ms dispatcher timer drives RefreshAsync,
 * which throttles list fetches by push revision or a jittered interval and then replaces the
 * lists. ViewGeneration and session/token rechecks after every await discard stale results. The
 * Busy and Polling flags keep operations from overlapping, and a per-operation token linked to
 * Lifetime lets Cancel and Shutdown abort transfers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PomocZdalna.Nauczyciel;

/// <summary>
/// The visual tree is built entirely in the constructor. Awaits here use no ConfigureAwait, so
/// continuations return to the dispatcher and all fields are touched on the UI thread.
/// </summary>
sealed class LessonPanel : UserControl {
    private readonly bool Teacher;
    private readonly Func<LessonTarget[]> GetTargets;
    private readonly Window DialogOwner;
    /// <summary>
    /// The host callback receives (HasLessonContent, Expanded, Unread), in the order NotifyState
    /// passes them.
    /// </summary>
    private readonly Action<bool, bool, int> StateChanged;
    private readonly Grid Shell = new();
    private readonly Border ExpandedBody = new();
    private readonly Button Rail = new();
    private readonly TextBlock RailBadge = new();
    /// <summary>
    /// Used only in student mode. It becomes true when the first message or file is listed, gates
    /// SetExpanded, and is cleared by ResetView so the drawer hides again for a new session.
    /// </summary>
    private bool HasMaterials;
    private bool Expanded;
    private readonly TextBlock MessageEmpty = EmptyLabel("Brak wiadomości. Wysłane materiały pojawią się tutaj.");
    private readonly TextBlock FileEmpty = EmptyLabel("Brak udostępnionych plików.");
    private readonly Button ChatTab = MakeButton("Wiadomości");
    private readonly Button FileTab = MakeButton("Pliki");
    private readonly Grid ChatPage = new();
    private readonly Grid FilePage = new();
    private readonly DispatcherTimer Timer;
    /// <summary>
    /// Cancelled once, by Shutdown. Every per-operation token is linked to it, so shutting down
    /// also aborts running transfers and list fetches.
    /// </summary>
    private readonly CancellationTokenSource Lifetime = new();
    /// <summary>
    /// Linked source for the running send, upload or download; null when idle, so the Cancel button
    /// does nothing between operations.
    /// </summary>
    private CancellationTokenSource? Operation;
    private bool Stopping;
    /// <summary>
    /// Set while a list fetch is awaited, so the 250 ms timer ticks cannot start overlapping
    /// fetches.
    /// </summary>
    private bool Polling;
    /// <summary>
    /// Set during send, upload and download. RefreshAsync does not start while it is set and drops
    /// any list that finishes while it is set.
    /// </summary>
    private bool Busy;
    /// <summary>
    /// Suppresses the Target selection handler while SyncTargets swaps the item source, so
    /// rebuilding the list does not reset the view.
    /// </summary>
    private bool UpdatingTargets;
    /// <summary>
    /// Distinguishes file transfers, which show progress and Cancel, from message sends, which show
    /// neither.
    /// </summary>
    private bool FileTransfer;
    private string? LastListSession;
    /// <summary>
    /// Environment.TickCount64 value at which the last list request began. It enforces the 1200 ms
    /// per-session spacing and the legacy interval.
    /// </summary>
    private long LastListStarted;
    /// <summary>
    /// Token used by the last successful list. A different token on the same session makes the view
    /// count as stale and forces a fetch.
    /// </summary>
    private string? LastSyncedToken;
    /// <summary>
    /// After a failed fetch, refreshes are skipped until this tick count, which is 3000 ms after
    /// the failure.
    /// </summary>
    private long RetryNotBefore;
    /// <summary>
    /// Makes the next refresh fetch even when revision and interval say nothing changed; set after
    /// failures and after every operation.
    /// </summary>
    private bool ForceRefresh;
    /// <summary>
    /// Remembers whether access existed on the previous refresh, so the status text and control
    /// states update only on transitions.
    /// </summary>
    private bool PreviouslyAvailable;
    /// <summary>
    /// Next tick count at which the teacher's target list may be re-read; this limits SyncTargets
    /// to about once per second.
    /// </summary>
    private long NextTargetSync;
    /// <summary>
    /// Random.Next excludes its upper bound, so this is 5000–6500 ms, which gives separate panels
    /// differing poll moments when push state is inactive.
    /// </summary>
    private readonly int LegacyInterval = 5000 + Random.Shared.Next(0, 1501);
    /// <summary>
    /// Session id whose lists are currently shown; null after ResetView.
    /// </summary>
    private string? DisplaySession;
    /// <summary>
    /// Highest sequence the student has seen with the drawer open. Unread counts items above it.
    /// </summary>
    private long SeenSequence;
    private long CurrentSequence;
    /// <summary>
    /// Revision of the shown lists, passed to ListAsync. -1 means nothing has been loaded yet.
    /// </summary>
    private long Revision = -1;
    /// <summary>
    /// Incremented by ResetView. Async work captures it before awaiting and drops its result if it
    /// changed meanwhile.
    /// </summary>
    private long ViewGeneration;
    private int Unread;
    private readonly ComboBox Target = new() { DisplayMemberPath = "Name", MinHeight = 34, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CheckBox Everyone = new() { Content = "Wyślij wszystkim połączonym", VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White };
    private readonly ListBox Messages = new();
    private readonly ListBox Files = new();
    /// <summary>
    /// The 1000-character limit also bounds the Ctrl+Enter newline insertion below.
    /// </summary>
    private readonly TextBox Draft = new() {
        MaxLength = 1000, MinHeight = 34, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 96, Padding = new Thickness(10, 8, 10, 8)
    };
    private readonly Button Send = MakeButton("Wyślij");
    private readonly Button Upload = MakeButton("Dodaj plik…");
    private readonly Button Cancel = MakeButton("Anuluj transfer");
    private readonly ProgressBar Progress = new() { Minimum = 0, Maximum = 100, Height = 8, Margin = new Thickness(0, 7, 0, 0) };
    private readonly TextBlock Status = new() {
        TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(180, 200, 224)), Margin = new Thickness(0, 8, 0, 0)
    };
    private readonly TextBlock ConnectionStatus = new() {
        Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8)
    };
    /// <summary>
    /// Parses a "#RRGGBB" string into a new brush on each call.
    /// </summary>
    private static SolidColorBrush ColorBrush(string value) => (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;

    private static Button MakeButton(string label) =>
        new() { Content = label, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 3, 5, 3), MinHeight = 34, Cursor = System.Windows.Input.Cursors.Hand };
    private static TextBlock Label(string label) =>
        new() { Text = label, Foreground = ColorBrush("#C9D8EA"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 5), TextWrapping = TextWrapping.Wrap, FontSize = 12 };

    private static TextBlock EmptyLabel(string label) => new() {
        Text = label, Foreground = ColorBrush("#91A4BC"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(16), IsHitTestVisible = false
    };

    private static void Dock(DockPanel parent, UIElement child, Dock side) { DockPanel.SetDock(child, side); parent.Children.Add(child); }
    /// <summary>
    /// The new row's index is the row count before adding, so successive calls stack children from
    /// top to bottom.
    /// </summary>
    private static void AddRow(Grid grid, UIElement child, GridLength size) {
        Grid.SetRow(child, grid.RowDefinitions.Count);
        grid.RowDefinitions.Add(new RowDefinition { Height = size });
        grid.Children.Add(child);
    }
    /// <summary>
    /// The empty-state label sits in the same cell above the list. Because it is not hit-testable,
    /// clicks still reach the list underneath.
    /// </summary>
    private static Grid ListArea(ListBox list, TextBlock empty) {
        var grid = new Grid();
        grid.Children.Add(list);
        grid.Children.Add(empty);
        return grid;
    }

    /// <summary>
    /// Only one page is visible at a time, and the active tab gets the highlight colour.
    /// </summary>
    private void SelectTab(bool files) {
        ChatPage.Visibility = files ? Visibility.Collapsed : Visibility.Visible;
        FilePage.Visibility = files ? Visibility.Visible : Visibility.Collapsed;
        ChatTab.Background = ColorBrush(files ? "#25374C" : "#1F61C7");
        FileTab.Background = ColorBrush(files ? "#1F61C7" : "#25374C");
    }
    /// <summary>
    /// Teacher mode adds the recipient picker, the composer, the upload button and drop targets.
    /// Student mode adds copy and save handlers instead.
    /// </summary>
    internal LessonPanel(Window owner, bool teacher, Func<LessonTarget[]> targets,
                         Action<bool, bool, int> changed) {
        Teacher = teacher; DialogOwner = owner; GetTargets = targets; StateChanged = changed;
        // The message and file item templates looked up further down come from this theme
        // dictionary in the assembly's resources.
        Resources.MergedDictionaries.Add(new ResourceDictionary {
            Source = new Uri($"/{typeof(LessonPanel).Assembly.GetName().Name};component/LessonTheme.xaml", UriKind.Relative)
        });
        Background = ColorBrush("#142032"); Foreground = ColorBrush("#EDF4FF");
        FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
        // The narrow rail is the collapsed form of the drawer; clicking it expands the drawer.
        Rail.Width = 46; Rail.Margin = new Thickness(0); Rail.Padding = new Thickness(4);
        Rail.MinHeight = 110; Rail.ToolTip = "Rozwiń materiały lekcji";
        var railBody = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        railBody.Children.Add(new TextBlock { Text = "‹", FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center });
        railBody.Children.Add(new TextBlock { Text = "Materiały lekcji", FontWeight = FontWeights.SemiBold,
                                            Margin = new Thickness(0, 7, 0, 7),
                                            LayoutTransform = new RotateTransform(90) });
        RailBadge.Background = ColorBrush("#1F61C7"); RailBadge.Foreground = Brushes.White;
        RailBadge.FontWeight = FontWeights.SemiBold; RailBadge.Padding = new Thickness(4, 2, 4, 2);
        RailBadge.HorizontalAlignment = HorizontalAlignment.Center; RailBadge.Visibility = Visibility.Collapsed;
        railBody.Children.Add(RailBadge);
        Rail.Content = railBody;
        Rail.Click += (_, _) => SetExpanded(true);
        ExpandedBody.Width = 352;
        ExpandedBody.Padding = new Thickness(13);
        ExpandedBody.Background = ColorBrush("#142032");
        ExpandedBody.BorderBrush = ColorBrush("#34475F"); ExpandedBody.BorderThickness = new Thickness(1, 0, 0, 0);
        ExpandedBody.Visibility = Visibility.Collapsed;
        // Teacher mode needs more fixed height for the picker and composer.
        var body = new DockPanel { LastChildFill = true, MinHeight = teacher ? 500 : 380 };
        var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
        var collapse = MakeButton("›");
        collapse.Width = 34; collapse.Margin = new Thickness(6, 0, 0, 0); collapse.ToolTip = "Zwiń materiały lekcji";
        collapse.Click += (_, _) => SetExpanded(false);
        Dock(header, collapse, System.Windows.Controls.Dock.Right);
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = "ASYSTA ZDALNA", FontSize = 10, FontWeight = FontWeights.Bold,
                                            Foreground = ColorBrush("#78B8FF") });
        titles.Children.Add(new TextBlock { Text = "Materiały lekcji", FontSize = 20,
                                            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        header.Children.Add(titles);
        Dock(body, header, System.Windows.Controls.Dock.Top);
        var top = new StackPanel();
        if (teacher) {
            top.Children.Add(Label("Odbiorca / podgląd"));
            top.Children.Add(Target);
            Everyone.Margin = new Thickness(0, 7, 0, 0);
            top.Children.Add(Everyone);
        }
        top.Children.Add(ConnectionStatus);
        Dock(body, top, System.Windows.Controls.Dock.Top);

        var tabs = new Grid { Margin = new Thickness(0, 2, 0, 10) };
        tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tabs.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(FileTab, 1);
        tabs.Children.Add(ChatTab);
        tabs.Children.Add(FileTab);
        ChatTab.Click += (_, _) => SelectTab(false);
        FileTab.Click += (_, _) => SelectTab(true);
        Dock(body, tabs, System.Windows.Controls.Dock.Top);

        var footer = new StackPanel();
        footer.Children.Add(Progress);
        footer.Children.Add(Cancel);
        footer.Children.Add(Status);
        Cancel.HorizontalAlignment = HorizontalAlignment.Right;
        Cancel.Margin = new Thickness(0, 5, 0, 0);
        Status.MaxHeight = 64;
        // The tooltip mirrors the status text, because the visible text is clipped at 64 px.
        Status.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(Status.Text)) { Source = Status });
        // Visibility is derived from the status text by the converter, so setting Status.Text to
        // "" is how callers clear it.
        Status.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Status.Text)) {
            Source = Status, Converter = new LessonStatusVisibilityConverter()
        });
        Dock(body, footer, System.Windows.Controls.Dock.Bottom);

        Messages.ItemTemplate = (DataTemplate)Resources["LessonMessageTemplate"];
        Files.ItemTemplate = (DataTemplate)Resources["LessonFileTemplate"];
        // Row 0 of the chat page is the stretching list. The teacher composer is added as an
        // auto-height row beneath it.
        AddRow(ChatPage, ListArea(Messages, MessageEmpty), new GridLength(1, GridUnitType.Star));

        if (teacher) {
            var composer = new StackPanel();
            composer.Children.Add(Label("Wiadomość, link lub kod"));
            composer.Children.Add(Draft);
            Send.Background = ColorBrush("#1F61C7"); Send.HorizontalAlignment = HorizontalAlignment.Stretch;
            Send.Margin = new Thickness(0, 6, 0, 0); composer.Children.Add(Send);
            AddRow(ChatPage, composer, GridLength.Auto);
        }

        AddRow(FilePage, Label("Pliki lekcji · maks. 10 MB na plik"), GridLength.Auto);
        AddRow(FilePage, ListArea(Files, FileEmpty), new GridLength(1, GridUnitType.Star));
        if (teacher) {
            var drop = new Border {
                Background = ColorBrush("#19283B"), BorderBrush = ColorBrush("#46617F"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(10),
                Margin = new Thickness(0, 6, 0, 0), Child = new TextBlock {
                    Text = "Przeciągnij plik tutaj lub na zakładkę Pliki",
                    Foreground = ColorBrush("#B4C8E0"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
                }
            };
            AddRow(FilePage, drop, GridLength.Auto);
            Upload.Background = ColorBrush("#1F61C7"); Upload.Margin = new Thickness(0, 6, 0, 0);
            AddRow(FilePage, Upload, GridLength.Auto);
            // A null background is not hit-testable in WPF. A transparent one makes the whole page
            // receive drag events, including empty areas.
            FilePage.Background = Brushes.Transparent;
            EnableFileDrop(FilePage);
            EnableFileDrop(FileTab);
        } else {
            AddRow(FilePage, Label("Pliki nie otwierają się automatycznie."), GridLength.Auto);
        }

        var contentArea = new Grid();
        contentArea.Children.Add(ChatPage);
        contentArea.Children.Add(FilePage);
        body.Children.Add(contentArea);
        // Keep the expanded drawer usable on short displays: fixed controls remain
        // visible while the message/file region scrolls internally.
        var bodyScroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Binding the body's height to the viewport makes the DockPanel's last child, the content
        // area, take exactly the remaining space, so the lists scroll internally. The outer viewer
        // scrolls only when MinHeight exceeds the viewport.
        body.SetBinding(FrameworkElement.HeightProperty, new System.Windows.Data.Binding {
            Path = new PropertyPath(nameof(ScrollViewer.ViewportHeight)), Source = bodyScroll,
            Mode = System.Windows.Data.BindingMode.OneWay
        });
        ExpandedBody.Child = bodyScroll;
        Shell.Children.Add(Rail);
        Shell.Children.Add(ExpandedBody);
        Content = Shell;
        SelectTab(false);
        // A manual recipient change clears the status, drops the old lists and fetches right away.
        // It is ignored while SyncTargets is rebuilding the items.
        Target.SelectionChanged += (_, _) => {
            if (!UpdatingTargets) { Status.Text = ""; ResetView(); _ = RefreshAsync(); }
        };
        Messages.SelectionChanged += (_, _) => Controls();
        Files.SelectionChanged += (_, _) => Controls();
        Draft.TextChanged += (_, _) => Controls();
        if (teacher) {
            Send.Click += async (_, _) => await SendMessage();
            Upload.Click += async (_, _) => await SendFile();
            // Enter alone sends and Ctrl+Enter inserts a newline; any other modifier combination
            // is left to the TextBox.
            Draft.PreviewKeyDown += (sender, e) => {
                if (e.Key != Key.Enter) return;
                var modifiers = Keyboard.Modifiers;
                if (modifiers == ModifierKeys.Control) {
                    e.Handled = true;
                    // The newline replaces the selection, so the length is checked as it would be
                    // after replacing. With 995 characters, no selection and a 2-character
                    // newline, the result is 997 ≤ 1000 and the newline is inserted; with 999
                    // characters it would be 1001, so the key is swallowed.
                    if (Draft.Text.Length - Draft.SelectionLength + Environment.NewLine.Length <= Draft.MaxLength) {
                        int start = Draft.SelectionStart;
                        Draft.SelectedText = Environment.NewLine;
                        Draft.Select(start + Environment.NewLine.Length, 0);
                    }
                } else if (modifiers == ModifierKeys.None) {
                    e.Handled = true;
                    // IsRepeat prevents a held Enter key from sending the same draft repeatedly.
                    if (!e.IsRepeat && Send.IsEnabled) _ = SendMessage();
                }
            };
            Send.ToolTip = "Enter — wyślij; Ctrl+Enter — nowa linia";
            Draft.ToolTip = "Enter — wyślij; Ctrl+Enter — nowa linia";
        } else {
            // Students copy the selected message with Ctrl+C. A clipboard failure is reported in
            // the status line instead of throwing.
            Messages.PreviewKeyDown += (_, e) => {
                if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control &&
                    Messages.SelectedItem is LessonMessage selected) {
                    e.Handled = true;
                    try { Clipboard.SetText(selected.Text); }
                    catch { Status.Text = "Nie udało się skopiować."; }
                }
            };
            // Buttons inside the file template bubble Click up to the list. The LessonFile travels
            // in the button's Tag.
            Files.AddHandler(Button.ClickEvent, new RoutedEventHandler(async (_, e) => {
                var button = e.OriginalSource as Button ?? e.Source as Button;
                if (button?.Tag is not LessonFile file) return;
                e.Handled = true;
                await SaveFile(file);
            }));
        }
        // Cancels only the running operation. The Finally blocks of the operation methods clear
        // Operation afterwards.
        Cancel.Click += (_, _) => Operation?.Cancel();
        // Every tick calls RefreshAsync, and RefreshAsync decides for itself whether a fetch is
        // due, so the short interval only sets how quickly changes are noticed.
        Timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        Timer.Tick += async (_, _) => await RefreshAsync();
        Timer.Start();
        Controls();
    }

    internal void TogglePanel() => SetExpanded(!Expanded);

    /// <summary>
    /// Students cannot open the drawer before any material exists. Expanding marks everything
    /// current as seen and triggers a refresh.
    /// </summary>
    internal void SetExpanded(bool expanded) {
        if (Stopping || (!Teacher && !HasMaterials)) return;
        Expanded = expanded;
        Rail.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        ExpandedBody.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (expanded) { SeenSequence = CurrentSequence; Unread = 0; }
        NotifyState();
        if (expanded) _ = RefreshAsync();
    }

    private void NotifyState() {
        // The badge text is capped, so 150 unread items show as "99+".
        RailBadge.Text = Unread > 99 ? "99+" : Unread.ToString();
        RailBadge.Visibility = Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        StateChanged(HasLessonContent, Expanded, Unread);
    }

    /// <summary>
    /// Idempotent. After Stopping is set, most entry points return immediately, and awaited work
    /// that completes later discards its result.
    /// </summary>
    internal void Shutdown() {
        if (Stopping) return;
        Stopping = true;
        Timer.Stop();
        Lifetime.Cancel();
        Operation?.Cancel();
    }
    internal bool IsExpanded => Expanded;
    /// <summary>
    /// True while the mouse is over the panel or the recipient dropdown is open.
    /// </summary>
    internal bool BlocksRemoteWheel => IsMouseOver || Target.IsDropDownOpen;
    internal bool HasLessonContent => Teacher || HasMaterials;

    /// <summary>
    /// Only in student mode: it aborts a running transfer and clears the shown lesson.
    /// </summary>
    internal void EndStudentSession() {
        if (Teacher || Stopping) return;
        Operation?.Cancel();
        ResetView();
    }

    /// <summary>
    /// Bumping the generation invalidates results still in flight. In student mode it also
    /// collapses the drawer and clears HasMaterials, so the drawer reappears only when the new
    /// session has materials.
    /// </summary>
    private void ResetView() {
        ViewGeneration++;
        DisplaySession = null; Revision = -1; LastSyncedToken = null; RetryNotBefore = 0; ForceRefresh = false;
        SeenSequence = CurrentSequence = 0; Unread = 0;
        Messages.ItemsSource = null; Files.ItemsSource = null;
        if (!Teacher) {
            Status.Text = ""; Progress.Value = 0; HasMaterials = false; Expanded = false;
            Rail.Visibility = Visibility.Visible; ExpandedBody.Visibility = Visibility.Collapsed;
            SelectTab(false);
        }
        NotifyState(); Controls();
    }
    /// <summary>
    /// In student mode there is no picker; the first target supplied by the host is used.
    /// </summary>
    private LessonTarget? CurrentTarget() => Teacher ? Target.SelectedItem as LessonTarget
        : GetTargets().FirstOrDefault();
    /// <summary>
    /// The item source is replaced only when count, client references or names differ. The previous
    /// selection is kept by client reference, otherwise the first target is selected.
    /// </summary>
    private void SyncTargets() {
        if (!Teacher) return;
        var current = Target.SelectedItem as LessonTarget;
        var targets = GetTargets();
        if (Target.ItemsSource is LessonTarget[] previous && previous.Length == targets.Length &&
            previous.Zip(targets, (a, b) => ReferenceEquals(a.Client, b.Client) && a.Name == b.Name).All(x => x)) return;
        UpdatingTargets = true;
        try {
            Target.ItemsSource = targets;
            Target.SelectedItem = targets.FirstOrDefault(x => ReferenceEquals(x.Client, current?.Client)) ?? targets.FirstOrDefault();
        } finally { UpdatingTargets = false; }
    }

    /// <summary>
    /// Returns early through a chain of checks before any network call: stopping, busy, collapsed
    /// teacher drawer, missing access, backoff and throttling.
    /// </summary>
    private async Task RefreshAsync() {
        if (Stopping) return;
        // In student mode, a session id that no longer matches the shown one means the lesson
        // ended, so the view is cleared before anything else.
        if (!Teacher && DisplaySession is not null &&
            CurrentTarget()?.Client.SessionId != DisplaySession) EndStudentSession();
        // A teacher with the drawer collapsed never polls; a student polls even while collapsed,
        // so the drawer can open when materials arrive.
        if (Busy || Polling || (Teacher && !Expanded)) return;
        var now = Environment.TickCount64;
        if (Teacher && now >= NextTargetSync) { NextTargetSync = now + 1000; SyncTargets(); }
        var target = CurrentTarget();
        var access = target?.Client.GetLessonAccess();
        // Without access, only the availability text changes, and only on a transition or when its
        // wording differs.
        if (access is null) {
            // Losing the link must invalidate the old lesson immediately.
            if (DisplaySession is not null && target?.Client.SessionId != DisplaySession) ResetView();
            string availability = Teacher
                ? "Materiały wymagają połączonego ucznia i zweryfikowanego konta."
                : "Oczekiwanie na połączenie z nauczycielem.";
            if (PreviouslyAvailable || ConnectionStatus.Text != availability) {
                PreviouslyAvailable = false;
                ConnectionStatus.Text = availability;
                Controls();
            }
            return;
        }
        if (!PreviouslyAvailable) {
            PreviouslyAvailable = true;
            Controls();
        }

        // Push state tells whether a newer revision exists without a fetch.
        var push = target!.Client.GetLessonPushState();
        bool sameView = DisplaySession == access.SessionId && LastSyncedToken == access.Token;
        if (now < RetryNotBefore) return;
        // With push active, a fetch happens only for a newer revision: shown revision 7 and push
        // revision 7 skips, 8 fetches. Without push, the fetch happens once the last one is at
        // least LegacyInterval old.
        if (sameView && !ForceRefresh &&
            (push.Active ? push.Revision <= Revision : now - LastListStarted < LegacyInterval)) return;
        // Regardless of the reason, requests for the same session are spaced at least 1200 ms
        // apart.
        if (LastListSession == access.SessionId && now - LastListStarted < 1200) return;

        Polling = true; ForceRefresh = false;
        try {
            // A different session starts from an empty view, with Revision back at -1.
            if (DisplaySession != access.SessionId) {
                ResetView();
                DisplaySession = access.SessionId;
            }
            // Captured before the await. A ResetView during the fetch changes it and the result is
            // dropped.
            long generation = ViewGeneration;
            LastListSession = access.SessionId; LastListStarted = Environment.TickCount64;
            var data = await LessonClient.ListAsync(access, Revision, Lifetime.Token);
            // Access is re-read after the await, because the session or token may have changed
            // while the request was pending.
            var current = CurrentTarget()?.Client.GetLessonAccess();
            if (Stopping || generation != ViewGeneration || current is null ||
                current.SessionId != access.SessionId || current.Token != access.Token) return;
            // A fetch that began before sending must not replace the refreshed list.
            if (Busy) return;
            LastSyncedToken = access.Token; RetryNotBefore = 0;
            // A null result is treated as no change: only the status text is refreshed and the
            // lists stay as they are.
            if (data is null) { ConnectionStatus.Text = "Połączenie aktywne"; return; }

            Revision = data.Revision;
            long oldSequence = CurrentSequence;
            var messageId = (Messages.SelectedItem as LessonMessage)?.Id;
            var fileId = (Files.SelectedItem as LessonFile)?.Id;
            // The item sources are replaced only when the sequence moved or the file list differs
            // element by element. Otherwise the current selection and scroll position are left
            // untouched.
            if (CurrentSequence != data.Sequence || Messages.ItemsSource == null ||
                Files.ItemsSource is not LessonFile[] previousFiles ||
                !previousFiles.SequenceEqual(data.Files)) {
                // Keep the selected message and file across list replacement.
                Messages.ItemsSource = data.Messages;
                Files.ItemsSource = data.Files;
                // Selection is restored by Id. An item that has disappeared leaves no selection.
                Messages.SelectedItem = data.Messages.FirstOrDefault(x => x.Id == messageId);
                Files.SelectedItem = data.Files.FirstOrDefault(x => x.Id == fileId);
            }
            CurrentSequence = data.Sequence;
            // The student drawer opens only once the first lesson artifact exists;
            // later artifacts are counted as unread.
            if (!Teacher && !HasMaterials && (data.Messages.Length != 0 || data.Files.Length != 0)) {
                // If the first materials are only files, the file tab is selected before the
                // drawer opens.
                HasMaterials = true; SelectTab(data.Messages.Length == 0 && data.Files.Length != 0); SetExpanded(true);
            } else if (!Teacher) {
                if (Expanded) SeenSequence = CurrentSequence;
                // Messages are compared by Id and files by Sequence. Example: SeenSequence 10,
                // message ids 9, 11 and 12, and one file with sequence 13 give 3 unread.
                Unread = data.Messages.Count(x => x.Id > SeenSequence) + data.Files.Count(x => x.Sequence > SeenSequence);
                NotifyState();
            }
            // The newest message is scrolled into view only when the sequence advanced and the
            // user has nothing selected.
            if (oldSequence != CurrentSequence && Messages.Items.Count > 0 && Messages.SelectedItem is null)
                Messages.ScrollIntoView(Messages.Items[^1]);
            ConnectionStatus.Text = "Połączenie aktywne";
        } catch (OperationCanceledException) {
            ForceRefresh = true; RetryNotBefore = Environment.TickCount64 + 3000;
            if (!Stopping) ConnectionStatus.Text = "Przekroczono czas odświeżania. Kolejna próba automatyczna.";
        } catch (Exception e) {
            // Failed polling keeps the previous complete list visible and retries
            // even when the transport-owned revision does not change.
            ForceRefresh = true; RetryNotBefore = Environment.TickCount64 + 3000;
            if (!Stopping) ConnectionStatus.Text = "Materiały: " + Error(e);
        } finally { Polling = false; Controls(); }
    }
    /// <summary>
    /// Run after every send, upload and download, so the lists reflect the result even if the
    /// revision appears unchanged.
    /// </summary>
    private async Task RefreshAfterOperationAsync() {
        if (Stopping) return;
        ForceRefresh = true;
        await RefreshAsync();
    }

    /// <summary>
    /// Recomputes every enabled and visible state from the current flags. It is called after each
    /// state change rather than being bound.
    /// </summary>
    private void Controls() {
        bool available = !Stopping && CurrentTarget()?.Client.GetLessonAccess() is not null;
        Target.IsEnabled = !Busy; Everyone.IsEnabled = !Busy; Draft.IsEnabled = !Busy;
        Send.IsEnabled = Teacher && available && !Busy && !string.IsNullOrWhiteSpace(Draft.Text);
        Upload.IsEnabled = Teacher && available && !Busy;
        // Student file buttons work only while the shown lists belong to the current session,
        // which prevents saving from a stale list.
        if (!Teacher) Files.IsEnabled = available && !Busy &&
            CurrentTarget()?.Client.SessionId == DisplaySession;
        Cancel.IsEnabled = Busy && FileTransfer; Cancel.Visibility = Busy && FileTransfer ? Visibility.Visible : Visibility.Collapsed;
        Progress.Visibility = Busy && FileTransfer ? Visibility.Visible : Visibility.Collapsed;
        MessageEmpty.Visibility = Messages.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FileEmpty.Visibility = Files.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FileTab.Content = Files.Items.Count == 0 ? "Pliki" : $"Pliki ({Files.Items.Count})";
        ChatTab.Content = Messages.Items.Count == 0 ? "Wiadomości" : $"Wiadomości ({Messages.Items.Count})";
    }
    /// <summary>
    /// "Send to everyone" uses every connected target. Otherwise it is the selected one, or an
    /// empty array when nothing is selected.
    /// </summary>
    private LessonTarget[] Recipients() => Teacher && Everyone.IsChecked == true ? GetTargets()
        : CurrentTarget() is { } one ? new[] { one } : [];
    /// <summary>
    /// Only IOException messages are shown verbatim. Other exceptions are reduced to their type
    /// name.
    /// </summary>
    private static string Error(Exception e) => e is OperationCanceledException ? "Anulowano lub przekroczono czas operacji."
        : e is IOException ? e.Message : $"Operacja nie powiodła się ({e.GetType().Name}).";
    /// <summary>
    /// Runs the operation for one recipient at a time. A recipient without access, or whose call
    /// throws, is recorded as failed and the loop continues.
    /// </summary>
    private async Task RunForTargets(string description,
        Func<LessonAccess, IProgress<int>, CancellationToken, Task> run, bool clearDraft = false) {
        if (!Teacher || Busy || Stopping) return;
        var recipients = Recipients(); if (recipients.Length == 0) return;
        Busy = true; FileTransfer = false; Progress.Value = 0; Status.Text = "Wysyłanie…";
        // Linked to Lifetime, so both Cancel and Shutdown stop the loop.
        var operation = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        Operation = operation; var ct = operation.Token; Controls();
        var failed = new List<string>(); int completed = 0;
        try {
            // After cancellation the loop stops, and the remaining recipients are counted neither
            // as completed nor as failed.
            for (int i = 0; i < recipients.Length && !ct.IsCancellationRequested; i++) {
                var recipient = recipients[i];
                var access = recipient.Client.GetLessonAccess();
                if (access is null) { failed.Add(recipient.Name + ": brak połączenia"); continue; }
                // Each recipient fills an equal share of the bar. With 4 recipients, index 2
                // reporting 50 gives (200 + 50) / 4 = 62.5.
                int index = i; var aggregate = new Progress<int>(value => { if (!Stopping && Busy) Progress.Value = (index * 100.0 + value) / recipients.Length; });
                Status.Text = $"{description}: {recipient.Name} ({i + 1}/{recipients.Length})";
                try { await run(access, aggregate, ct); completed++; }
                catch (Exception e) { failed.Add(recipient.Name + ": " + Error(e)); }
            }
            // The draft is kept unless every recipient succeeded, so a partial failure can be
            // resent.
            if (clearDraft && completed == recipients.Length) Draft.Clear();
            Status.Text = $"Wysłano do {completed} z {recipients.Length} uczniów." +
                (failed.Count > 0 ? "\n" + string.Join("\n", failed) : "") + (ct.IsCancellationRequested ? "\nAnulowano pozostałe operacje." : "");
        } finally { operation.Dispose(); Operation = null; Busy = false; FileTransfer = false; Controls(); if (!Stopping) await RefreshAfterOperationAsync(); }
    }

    /// <summary>
    /// The text is trimmed and captured before sending, so edits made during the send do not change
    /// what is delivered.
    /// </summary>
    private async Task SendMessage() {
        if (!Teacher || Stopping) return;
        string text = Draft.Text.Trim(); if (text.Length == 0) return;
        await RunForTargets("Wysyłanie wiadomości", async (access, progress, ct) => {
            await LessonClient.MessageAsync(access, text, ct); progress.Report(100);
        }, clearDraft: true);
    }
    private async Task SendFile() {
        if (!Teacher || Busy || Stopping) return;
        var dialog = new Microsoft.Win32.OpenFileDialog {
            Filter = LessonClient.FileFilter,
            Multiselect = false, CheckFileExists = true
        };
        // Without a containing window, the owner passed to the constructor is used for the dialog.
        if (dialog.ShowDialog(Window.GetWindow(this) ?? DialogOwner) != true || Stopping) return;
        await SendFilePath(dialog.FileName);
    }

    /// <summary>
    /// Accepts only a copy drag of exactly one existing file, and only while an upload could start.
    /// </summary>
    private bool TryGetDroppedFile(DragEventArgs e, out string path) {
        path = string.Empty;
        if (!Teacher || Stopping || Busy || !Upload.IsEnabled ||
            (e.AllowedEffects & DragDropEffects.Copy) == 0) return false;
        try {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false) &&
                e.Data.GetData(DataFormats.FileDrop, false) is string[] files && files.Length == 1)
                path = files[0]; else return false;
            return File.Exists(path);
        } catch (COMException) {
            // The shell commonly supplies non-file data during an unrelated
            // drag. Such drags are ignored silently.
            return false;
        }
    }

    /// <summary>
    /// Tunnelling preview events are handled here, so child controls such as the list cannot
    /// swallow the drag first.
    /// </summary>
    private void EnableFileDrop(UIElement surface) {
        surface.AllowDrop = true;
        void ShowEffect(object? sender, DragEventArgs e) {
            e.Effects = TryGetDroppedFile(e, out _) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
        surface.PreviewDragEnter += ShowEffect;
        surface.PreviewDragOver += ShowEffect;
        surface.PreviewDrop += async (_, e) => {
            e.Handled = true;
            if (!TryGetDroppedFile(e, out string path))
            {
                e.Effects = DragDropEffects.None;
                if (!Stopping && !Busy)
                    Status.Text = "Przeciągnij jeden plik przy aktywnym połączeniu.";
                return;
            }
            e.Effects = DragDropEffects.Copy;
            SelectTab(true);
            // SendFilePath only displays its validation result; the user can
            // then explicitly verify/fix the recipient and retry.
            await SendFilePath(path);
        };
    }

    /// <summary>
    /// Size and extension are checked before any recipient is considered. A validation failure only
    /// sets the status text.
    /// </summary>
    private async Task SendFilePath(string path) {
        if (!Teacher || Busy || Stopping) return;
        try {
            var info = new FileInfo(path);
            // The allowed extensions come from the pattern segment of the dialog filter. A segment
            // such as "*.pdf;*.png" becomes ".pdf" and ".png".
            string[] allowed = LessonClient.FileFilter
                .Split('|')[1].Split(';').Select(x => x.TrimStart('*')).ToArray();
            // The file must be between 1 byte and LessonClient.MaxFile.
            if (!info.Exists || info.Length <= 0 || info.Length > LessonClient.MaxFile) { Status.Text = "Wybierz plik o rozmiarze od 1 bajta do 10 MB."; return; }
            if (!allowed.Contains(info.Extension, StringComparer.OrdinalIgnoreCase)) { Status.Text = "Niedozwolony typ pliku."; return; }
        } catch (Exception e) { Status.Text = Error(e); return; }
        var recipients = Recipients(); if (recipients.Length == 0) return;
        // The protocol's single upload handles a bounded recipient batch.
        if (recipients.Length > 30) { Status.Text = "Maksymalnie 30 uczniów na jedno udostępnienie."; return; }
        // Access is captured once per recipient, so delivered session ids are matched against the
        // same snapshot that was uploaded.
        var access = recipients.Select(t => (Target: t, Access: t.Client.GetLessonAccess())).ToArray();
        var devices = access.Where(x => x.Access is not null).Select(x => x.Access!).ToArray();
        if (devices.Length == 0) { Status.Text = "Brak aktywnych połączeń."; return; }

        Busy = true; FileTransfer = true; Progress.Value = 0; Status.Text = "Wysyłanie pliku…";
        var operation = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        Operation = operation; Controls();
        try {
            Status.Text = "Wysyłanie jednej kopii pliku do serwera…";
            // A single upload covers all devices and returns the session ids that received the
            // file.
            string[] delivered = await LessonClient.UploadAsync(devices, path, new Progress<int>(p => {
                    if (!Stopping && Busy) Progress.Value = p;
                }), operation.Token);
            // A recipient counts as failed if it had no access or its session id is not among
            // those delivered.
            string[] failedRecipients = access.Where(x => x.Access is null || !delivered.Contains(x.Access.SessionId))
                .Select(x => x.Target.Name).ToArray();
            Status.Text = $"Udostępniono: {recipients.Length - failedRecipients.Length}/{recipients.Length}." +
                (failedRecipients.Length != 0 ? "\nNie udostępniono: " + string.Join(", ", failedRecipients) : "");
        } catch (Exception e) { Status.Text = Error(e) + " Sprawdź listę plików przed ponowieniem."; }
        finally { operation.Dispose(); Operation = null; Busy = false; FileTransfer = false; Controls(); if (!Stopping) await RefreshAfterOperationAsync(); }
    }
    /// <summary>
    /// Student only. The file must be in the shown list and belong to the shown session before the
    /// save dialog opens.
    /// </summary>
    private async Task SaveFile(LessonFile file) {
        // Only an artifact that is currently present in the displayed session
        // may be saved. A generation id is retained to detect session changes.
        if (Teacher || Stopping || Busy || Files.ItemsSource is not LessonFile[] files ||
            !files.Contains(file) || CurrentTarget()?.Client.GetLessonAccess() is not LessonAccess access ||
            access.SessionId != DisplaySession) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = file.Name, AddExtension = false, OverwritePrompt = true, CheckPathExists = true };
        if (dialog.ShowDialog(Window.GetWindow(this) ?? DialogOwner) != true) return;
        // Everything is rechecked after the modal dialog, because the session or token may have
        // changed while it was open.
        var current = CurrentTarget()?.Client.GetLessonAccess();
        if (Stopping || current is null || current.SessionId != access.SessionId ||
            current.Token != access.Token || DisplaySession != access.SessionId) return;
        // An existing target file is refused even if the dialog's overwrite prompt was accepted.
        if (File.Exists(dialog.FileName)) { Status.Text = "Wybierz nową nazwę — aplikacja nie nadpisuje istniejących plików."; Controls(); return; }
        // Captured so that progress and status from a download that outlives its session do not
        // overwrite the new view.
        long generation = ViewGeneration;
        Busy = true; FileTransfer = true; Progress.Value = 0; Status.Text = "Pobieranie: " + file.Name;
        var operation = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        Operation = operation; Controls();
        try {
            bool verified = await LessonClient.DownloadAsync(access, file, dialog.FileName,
                new Progress<int>(p => { if (!Stopping && Busy && generation == ViewGeneration) Progress.Value = p; }), operation.Token);
            if (generation == ViewGeneration)
                Status.Text = verified ? "Plik zapisany. SHA-256 zgodny." : "Plik zapisany. Brak potwierdzenia na serwerze.";
        } catch (Exception e) { if (generation == ViewGeneration) Status.Text = Error(e); }
        finally { operation.Dispose(); Operation = null; Busy = false; FileTransfer = false; Controls(); if (!Stopping) await RefreshAfterOperationAsync(); }
    }
}
