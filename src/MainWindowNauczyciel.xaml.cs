/*
 * Runs the teacher's side of a session with several students, each reached first through a
 * SignalClient by a code and then through a WebRtcPeer. DodajUczniaButton_Click connects and adds
 * a UczenNaLiscie to ListaUczniow, then starts the peer, whose state, channel and message events
 * update that student and call Odswiez to redraw the list, the sharing panel and the tool buttons.
 * Only one student is selected at a time: the tool flags (_sterowanieActive, _laserActive,
 * _mazakActive and the rest) describe that student alone, so they are switched off before the
 * selection changes. Tool changes travel as JSON on the control channel, and mouse input on the
 * realtime one. UsunUczniaAsync is the single removal path, guarded by IsRemoving so it runs once
 * per student.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PomocZdalna.Diagnostics;

namespace PomocZdalna.Nauczyciel;

/// <summary>
/// The teacher's main window: connects students by code, shows the selected one and runs its tools
/// over the student's WebRTC channels.
/// </summary>
public partial class MainWindowNauczyciel : Window
{
    /// <summary>
    /// Parses a color string with WPF's BrushConverter and freezes the result, so the static
    /// brushes below cannot be changed by any control that uses them.
    /// </summary>
    private static SolidColorBrush Pedzel(string kolor)
    {
        var pedzel = (SolidColorBrush)new BrushConverter().ConvertFromString(kolor)!;
        pedzel.Freeze();
        return pedzel;
    }

    /// <summary>
    /// The Quality* brushes mark tool buttons as active or inactive in UstawWygladNarzedzi; the
    /// others set student status colors and other parts of the window.
    /// </summary>
    private static readonly Brush NormalScreenStatusForeground = Pedzel("#E5E7EB"), OrangeBrush = Pedzel("#F59E0B"),
        GreenBrush = Pedzel("#16A34A"), GrayBrush = Pedzel("#6B7280"), BlueBrush = Pedzel("#1664BC"),
        WaitingButtonBrush = Pedzel("#4B5563"), DarkGrayBrush = Pedzel("#374151"),
        QualityActiveBackground = Pedzel("#1664BC"), QualityActiveForeground = Pedzel("#FFFFFF"), QualityActiveBorder = Pedzel("#60A5FA"),
        QualityInactiveBackground = Pedzel("#374151"), QualityInactiveForeground = Pedzel("#D1D5DB"), QualityInactiveBorder = Pedzel("#4B5563"),
        MakeCodeActiveBackground = Pedzel("#7C3AED"), MakeCodeActiveForeground = Pedzel("#FFFFFF"), MakeCodeActiveBorder = Pedzel("#C4B5FD");

    /// <summary>
    /// Feeds both the student list control and the lesson panel's target list; entries are removed
    /// only by UsunUczniaAsync.
    /// </summary>
    private readonly ObservableCollection<UczenNaLiscie> ListaUczniow = [];
    private readonly LessonPanel _lessonPanel;
    /// <summary>
    /// Presence is resent every 60 seconds for as long as the window is open, and the constructor
    /// sends the first one at once.
    /// </summary>
    private readonly DispatcherTimer _obecnoscTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private AdminPanelWindow? _panelAdministracyjny;
    private UczenNaLiscie? _wybranyUczen;
    /// <summary>
    /// The tool flags belong to the currently selected student; _formatowanieKodu stops
    /// PoleKod_TextChanged from running again while the code field is being reformatted.
    /// </summary>
    private bool _aktualizowanieListyMonitorow, _przelaczanieUcznia, _sterowanieRequestPending, _sterowanieActive,
        _klawiaturaActive, _mazakActive, _laserActive, _laczenie, _windowClosing, _formatowanieKodu;

    public MainWindowNauczyciel()
    {
        InitializeComponent();
        // Binding the collection lets later Add and Remove calls show up in the list without any
        // extra refresh.
        ListaUczniowControl.ItemsSource = ListaUczniow;
        // LessonPanel matches targets by client reference and name, so new records on every call are fine.
        _lessonPanel = new LessonPanel(this, true, () => ListaUczniow
            .Where(uczen => uczen.SignalClient.IsJoined && !uczen.IsRemoving)
            .Select(uczen => new LessonTarget(uczen.Imie, uczen.SignalClient)).ToArray(), (_, _, _) => { });
        // The lesson panel is hosted in PanelMaterialow, and OnClosing shuts it down.
        PanelMaterialow.Child = _lessonPanel;
        // The admin button's visibility is decided once, when the window is built.
        PrzyciskPanelAdministracyjny.Visibility = TeacherAuthPreviewClient.ActiveCanManage ? Visibility.Visible : Visibility.Collapsed;
        _obecnoscTimer.Tick += (_, _) => _ = WyslijObecnoscAsync();
        _obecnoscTimer.Start();
        // The first presence is sent right away so the server does not wait one full timer
        // interval; the task is discarded because WyslijObecnoscAsync catches and logs its own
        // errors.
        _ = WyslijObecnoscAsync();
        PokazBrakWybranegoUcznia();
        AktualizujPrzyciskDodawania();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Base handling runs first so Closing handlers can cancel; teardown happens only when the
        // close goes ahead.
        base.OnClosing(e);
        if (e.Cancel) return;
        // DodajUczniaButton_Click checks this after its connect await, so a client that finishes
        // connecting after the window began closing is disposed rather than added.
        _windowClosing = true;
        _obecnoscTimer.Stop();
        _lessonPanel.Shutdown();
        // Each student's connections are closed without awaiting, so the window does not wait for
        // them.
        foreach (var uczen in ListaUczniow) _ = ZamknijPolaczeniaAsync(uczen);
        _panelAdministracyjny?.Close();
    }

    private static async Task WyslijObecnoscAsync()
    {
        try
        {
            // A false result and an exception are both only logged; the timer keeps running either
            // way.
            if (!await TeacherAuthPreviewClient.SendPresenceAsync())
                AppLogger.Warning("presence", "Serwer nie potwierdził obecności nauczyciela.", null);
        }
        catch (Exception ex)
        {
            AppLogger.Warning("presence", "Nie udało się wysłać obecności nauczyciela.", new { Typ = ex.GetType().Name, ex.Message });
        }
    }

    // === Formularz łączenia ===
    private void PoleImie_TextChanged(object sender, TextChangedEventArgs e) => AktualizujPrzyciskDodawania();

    private void PoleKod_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Changes raised while the code is being reformatted are ignored, so formatting cannot
        // re-enter itself.
        if (_formatowanieKodu) return;
        SformatujPoleKodu();
        AktualizujPrzyciskDodawania();
    }

    private async void DodajUczniaButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is trimmed, and the code is normalized to upper-case letters and digits, for
        // example "ab-12 c" becomes "AB12C".
        var imie = PoleImie.Text.Trim();
        SignalClient client;
        // The form is locked before the await and unlocked in finally, so it is restored on
        // success and on every failure path.
        UstawFormularzLaczenia(true);
        try
        {
            client = await SignalClient.ConnectAsync(NormalizujKod(PoleKod.Text), imie);
        }
        catch (SignalClientException ex)
        {
            AppLogger.Warning("signal", "Serwer odmówił połączenia z uczniem.", new { ex.ErrorCode, ex.Message });
            // When the server supplies a wait time, it is added to the message, for example a
            // message followed by "Spróbuj ponownie za 30 s.".
            PokazBlad(ex.RetryAfterSeconds is int sekundy ? $"{ex.Message} Spróbuj ponownie za {sekundy} s." : ex.Message);
            return;
        }
        catch (Exception ex)
        {
            AppLogger.Warning("signal", "Nie udało się połączyć z serwerem.", new { Typ = ex.GetType().Name, ex.Message });
            PokazBlad("Nie udało się połączyć z serwerem: " + ex.Message);
            return;
        }
        finally
        {
            UstawFormularzLaczenia(false);
        }

        if (_windowClosing)
        {
            // The window closed while connecting, so the new client is disposed rather than added
            // to a list that is being torn down.
            await client.DisposeAsync();
            return;
        }
        // The code shown is the server's code, formatted as in FormatujKod, for example "ABC123"
        // becomes "ABC 123".
        var uczen = new UczenNaLiscie { Imie = imie, Kod = FormatujKod(client.Code), SignalClient = client, RegistrationCompleted = true };
        ListaUczniow.Add(uczen);
        UstawStatusOczekiwaniaNaGotowosc(uczen);
        // Dispatcher.InvokeAsync runs these handlers on the window's thread, where the list and
        // the status fields are changed.
        client.SessionEnded += info => Dispatcher.InvokeAsync(() => ZakonczSesjeUczniaAsync(uczen, info.Reason));
        client.ServerError += blad => Dispatcher.InvokeAsync(() => ObsluzBladSerwera(uczen, blad));
        PoleImie.Clear();
        PoleKod.Clear();
        AppLogger.Info("signal", "Dodano ucznia do listy.", new { client.Code, client.SessionId });

        // WebRtcStarting stays true until ObsluzStanKanalu sees the control channel open.
        uczen.WebRtcStarting = true;
        AktualizujPrzyciskiListy();
        try
        {
            // The peer is stored on the student before StartAsync, so a later UsunUczniaAsync can
            // dispose it; the handlers are attached before starting so early state changes are not
            // missed.
            var peer = uczen.WebRtcPeer = await WebRtcPeer.CreateAsync(WebRtcView, client);
            peer.StateChanged += stan => ObsluzStanWebRtc(uczen, stan);
            peer.ChannelStateChanged += kanal => ObsluzStanKanalu(uczen, kanal);
            peer.MessageReceived += wiadomosc => ObsluzWiadomosc(uczen, wiadomosc);
            await peer.StartAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("webrtc", "Nie udało się uruchomić WebRTC.", ex);
            // Removal disposes whatever was created so far, both the peer if it was assigned and
            // the signal client, before the error is shown.
            await UsunUczniaAsync(uczen);
            PokazBlad("Nie udało się uruchomić połączenia WebRTC z uczniem: " + ex.Message);
        }
    }

    // === Zdarzenia połączenia ucznia ===
    private void ObsluzStanWebRtc(UczenNaLiscie uczen, WebRtcStateInfo stan)
    {
        // Only the exact state "connected" counts; every other state, including "connecting", sets
        // this to false.
        uczen.WebRtcConnected = stan.ConnectionState == "connected";
        uczen.StanPolaczenia = $"WebRTC: {stan.ConnectionState} · ICE: {stan.IceConnectionState} · sygnalizacja: {stan.SignalingState}";
        // The statistics line follows only the selected student; for the others the text is just
        // stored until that student is selected.
        if (ReferenceEquals(_wybranyUczen, uczen)) StatystykiPolaczeniaTextBlock.Text = uczen.StanPolaczenia;
        // A failed connection is renegotiated every time; a disconnect only starts one renegotiation.
        if ((stan.ConnectionState == "failed" || stan.ConnectionState == "disconnected" && !uczen.IsReconnecting)
            && uczen.SignalClient.IsJoined && !uczen.IsRemoving && uczen.WebRtcPeer is { } peer)
        {
            // IsReconnecting is set before the restart so further "disconnected" events do not
            // start another one; it is cleared only when the control channel opens again.
            uczen.IsReconnecting = true;
            uczen.IsReady = false;
            uczen.Status = "Wznawianie połączenia...";
            uczen.KolorStatusu = OrangeBrush;
            // The restart is not awaited; WznowPolaczenieAsync logs its own failure.
            _ = WznowPolaczenieAsync(peer);
        }
        Odswiez(uczen);
    }

    private static async Task WznowPolaczenieAsync(WebRtcPeer peer)
    {
        // A failed restart is only logged, and IsReconnecting stays true, so from then on only a
        // "failed" state triggers another restart.
        try { await peer.RestartAsync(); }
        catch (Exception ex) { AppLogger.Error("webrtc", "Nie udało się wznowić połączenia WebRTC.", ex); }
    }

    private void ObsluzStanKanalu(UczenNaLiscie uczen, WebRtcChannelStateInfo kanal)
    {
        // The student counts as ready only once the control channel is open, and the monitor list
        // is requested again on each open, including after a restart.
        if (kanal.Channel == "control" && kanal.State == "open")
        {
            uczen.IsReady = true;
            uczen.IsReconnecting = false;
            uczen.WebRtcStarting = false;
            uczen.Status = "Połączony";
            uczen.KolorStatusu = GreenBrush;
            _ = WyslijAsync(uczen, new { type = "monitors-request" });
        }
        else if (kanal.Channel == "control" && kanal.State == "closed")
        {
            uczen.IsReady = false;
            // The closed status is not written while reconnecting or removing, so "Wznawianie
            // połączenia..." and the removal status stay visible.
            if (!uczen.IsReconnecting && !uczen.IsRemoving)
            {
                uczen.Status = "Kanał sterowania zamknięty";
                uczen.KolorStatusu = OrangeBrush;
            }
        }
        Odswiez(uczen);
    }

    private void ObsluzWiadomosc(UczenNaLiscie uczen, WebRtcMessageInfo info)
    {
        // Only control-channel messages carry state here; messages on other channels are dropped.
        if (info.Channel != "control") return;
        JsonElement root;
        try
        {
            using var dokument = JsonDocument.Parse(info.Message);
            // The root is cloned because the JsonDocument is disposed at the end of the using
            // scope, and the clone stays valid after that.
            root = dokument.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            AppLogger.Warning("webrtc-control", "Nieczytelna wiadomość od ucznia.", new { ex.Message });
            return;
        }
        // Evaluated once, so the tool answers below are applied only when they come from the
        // student selected at the time the message arrives.
        var wybrany = ReferenceEquals(_wybranyUczen, uczen);
        // Unknown or missing types match no case and lead only to the refresh below.
        switch (ReadString(root, "type", ""))
        {
            case "monitors":
                // A missing or non-array "monitors" gives an empty list; a monitor's missing
                // fields become "" or 0, and fractional sizes are cut by the int cast.
                uczen.Monitory = root.TryGetProperty("monitors", out var monitory) && monitory.ValueKind == JsonValueKind.Array
                    ? monitory.EnumerateArray().Select(m => new MonitorUcznia(ReadString(m, "id", ""), ReadString(m, "name", ""),
                        (int)ReadNumber(m, "width", 0), (int)ReadNumber(m, "height", 0), ReadBool(m, "isPrimary"))).ToList()
                    : [];
                break;
            case "screen-share-state":
                var wlaczony = ReadBool(root, "enabled");
                // True only on the change from not sharing to sharing, so repeated "enabled"
                // messages do not restart the MakeCode restore.
                var nowyUdzial = wlaczony && !uczen.ScreenSharing;
                // Any state answer ends both the pending start and the pending stop that
                // ObrazEkranu_Click set.
                uczen.ScreenShareRequested = uczen.ScreenShareStopping = false;
                uczen.ScreenSharing = wlaczony;
                if (wlaczony) UstawPrzechwytywanie(uczen, root);
                else
                {
                    // When sharing stops, the capture details and the live MakeCode pulse state
                    // are cleared, but the remembered MakeCode settings are kept.
                    uczen.CaptureMonitorName = "";
                    uczen.CaptureWidth = uczen.CaptureHeight = 0;
                    uczen.CaptureFps = 0;
                    uczen.CaptureDeliveredFrames = uczen.CaptureThrottledFrames = 0;
                    uczen.MakeCodePulseEnabled = uczen.MakeCodePulsePending = false;
                    uczen.MakeCodePulseMessage = null;
                }
                if (nowyUdzial)
                {
                    // The restore is allowed once for each new share.
                    uczen.MakeCodeRestoreAttemptedForCurrentShare = false;
                    _ = PrzywrocMakeCodePoStarcieAsync(uczen);
                }
                break;
            // Statistics that arrive while not sharing are ignored, so stale numbers do not come
            // back after a stop.
            case "capture-stats" when uczen.ScreenSharing:
                UstawPrzechwytywanie(uczen, root);
                break;
            case "quality-preference-state":
                ObsluzOdpowiedzPreferencjiJakosci(uczen, root);
                break;
            case "makecode-capture-pulse-state":
                // Only an accepted answer changes both the live and the remembered pulse settings;
                // a missing offMs keeps the current value.
                if (ReadBool(root, "accepted"))
                {
                    uczen.MakeCodePulseEnabled = uczen.MakeCodeRememberedEnabled = ReadBool(root, "enabled");
                    uczen.MakeCodePulseOffMs = uczen.MakeCodeRememberedOffMs = (int)ReadNumber(root, "offMs", uczen.MakeCodePulseOffMs);
                }
                // The student's message is shown when present, or otherwise a text matching the
                // current enabled state; the pending flag clears whether or not the change was
                // accepted.
                uczen.MakeCodePulseMessage = ReadString(root, "message", uczen.MakeCodePulseEnabled ? "Tryb włączony" : "Tryb wyłączony");
                uczen.MakeCodePulsePending = false;
                break;
            case "remote-control-state" when wybrany:
                // Only an answer to a pending request turns control on; a late one after a local reset does not.
                _sterowanieActive = _sterowanieRequestPending && ReadBool(root, "enabled") && ReadBool(root, "accepted");
                _sterowanieRequestPending = false;
                // The keyboard stays on only while control is on.
                _klawiaturaActive &= _sterowanieActive;
                break;
            case "laser-state" when wybrany:
                // A state answer can only turn the laser off, never on: true and false gives
                // false, and false with any answer stays false; turning on happens only in
                // Narzedzie_Click.
                _laserActive &= ReadBool(root, "enabled");
                break;
            case "pen-state" when wybrany:
                // Works like the laser case: the student can end pen mode, but cannot start it.
                _mazakActive &= ReadBool(root, "enabled");
                break;
        }
        Odswiez(uczen);
    }

    private static void UstawPrzechwytywanie(UczenNaLiscie uczen, JsonElement root)
    {
        // Each field keeps its current value when absent, so partial capture-stats messages update
        // only what they carry.
        uczen.CaptureMonitorName = ReadString(root, "monitorName", uczen.CaptureMonitorName);
        uczen.CaptureWidth = (int)ReadNumber(root, "width", uczen.CaptureWidth);
        uczen.CaptureHeight = (int)ReadNumber(root, "height", uczen.CaptureHeight);
        uczen.CaptureFps = ReadNumber(root, "fps", uczen.CaptureFps);
        uczen.CaptureDeliveredFrames = (long)ReadNumber(root, "deliveredFrames", uczen.CaptureDeliveredFrames);
        uczen.CaptureThrottledFrames = (long)ReadNumber(root, "throttledFrames", uczen.CaptureThrottledFrames);
    }

    private async Task ZakonczSesjeUczniaAsync(UczenNaLiscie uczen, string powod)
    {
        // Skipped when removal already started, for example after the teacher pressed disconnect.
        if (uczen.IsRemoving) return;
        AppLogger.Info("signal", "Sesja ucznia zakończona.", new { uczen.SignalClient.Code, Powod = powod });
        // Read before removal because UsunUczniaAsync clears the selection.
        var bylWybrany = ReferenceEquals(_wybranyUczen, uczen);
        // Known reason codes get Polish text; any other reason is shown as it came in.
        uczen.Status = "Sesja zakończona: " + powod switch
        {
            "student-left" => "uczeń zamknął program",
            "connection-lost" => "utracono połączenie z serwerem",
            _ => powod
        };
        uczen.KolorStatusu = GrayBrush;
        await UsunUczniaAsync(uczen);
        // The waiting panel shows the end reason only if this student was selected and no other
        // student has been selected while the removal ran.
        if (!bylWybrany || _wybranyUczen is not null) return;
        TytulPaneluOczekiwania.Text = $"{uczen.Imie}: sesja zakończona";
        OpisPaneluOczekiwania.Text = uczen.Status;
    }

    private void ObsluzBladSerwera(UczenNaLiscie uczen, SignalServerError blad)
    {
        AppLogger.Warning("signal", "Błąd serwera w trakcie sesji ucznia.", new { blad.Code, blad.Message });
        uczen.Status = blad.Message;
        uczen.KolorStatusu = OrangeBrush;
        // Only the selected student's error opens a message box; for the others the status line
        // alone shows it.
        if (ReferenceEquals(_wybranyUczen, uczen)) PokazBlad(blad.Message);
    }

    private async Task UsunUczniaAsync(UczenNaLiscie uczen)
    {
        // IsRemoving makes removal run once; it also blocks selection and makes the session-end
        // handler return early.
        if (uczen.IsRemoving) return;
        uczen.IsRemoving = true;
        uczen.IsReady = false;
        // A selected student's tools are reported off and the student deselected while its connection is still open.
        Odswiez(uczen);
        // The selection is dropped before the connections close, so the tools are reported off
        // while the student can still receive that.
        if (ReferenceEquals(_wybranyUczen, uczen)) PokazBrakWybranegoUcznia();
        await ZamknijPolaczeniaAsync(uczen);
        // IsRemoved is set only after both connections are closed, just before the entry leaves
        // the list.
        uczen.IsRemoved = true;
        ListaUczniow.Remove(uczen);
        if (_wybranyUczen is null) PokazBrakWybranegoUcznia();
        else AktualizujPrzyciskiListy();
    }

    private static async Task ZamknijPolaczeniaAsync(UczenNaLiscie uczen)
    {
        // The peer is disposed before the signal client, each in its own try, so a failure closing
        // one does not leave the other open; a null peer is skipped.
        foreach (var polaczenie in new IAsyncDisposable?[] { uczen.WebRtcPeer, uczen.SignalClient })
        {
            try { if (polaczenie is not null) await polaczenie.DisposeAsync(); }
            catch (Exception ex) { AppLogger.Warning("student-close", "Nie udało się zamknąć połączenia ucznia.", new { Typ = ex.GetType().Name, ex.Message }); }
        }
    }

    private void Odswiez(UczenNaLiscie uczen)
    {
        // Tool buttons and the sharing panel are redrawn together, because student state changes
        // can affect both.
        AktualizujPrzyciskiListy();
        AktualizujPanelUdostepniania(uczen);
        UstawWygladNarzedzi();
    }

    // === Lista uczniów ===
    private void WybierzUcznia_Click(object sender, RoutedEventArgs e)
    {
        // A removed or departing student, or a sender without a student as its DataContext, leads
        // to the empty state instead of a selection.
        if ((sender as FrameworkElement)?.DataContext is not UczenNaLiscie uczen || uczen.IsRemoving || uczen.IsRemoved)
        {
            PokazBrakWybranegoUcznia();
            return;
        }
        // Clicking the student who is already selected changes nothing and does not reset the
        // tools.
        if (ReferenceEquals(_wybranyUczen, uczen)) return;
        // The flag is set while the switch runs and cleared before the final refresh, with the
        // list buttons redrawn while it is set.
        _przelaczanieUcznia = true;
        AktualizujPrzyciskiListy();
        if (_wybranyUczen is { } poprzedni)
        {
            // The previous student's video is hidden and its active tools are switched off, which
            // also sends them the off messages.
            poprzedni.WebRtcPeer?.SetVideoPresentationAllowed(false, false);
            WylaczNarzedzia(poprzedni);
        }
        _wybranyUczen = uczen;
        uczen.WebRtcPeer?.SetVideoPresentationAllowed(true, false);
        PanelOczekiwania.Visibility = Visibility.Collapsed;
        // The waiting panel is replaced by the image area, sharing bar, toolbar and disconnect
        // button.
        ObszarInteraktywny.Visibility = PasekUdostepniania.Visibility = PasekNarzedzi.Visibility = PrzyciskRozlacz.Visibility = Visibility.Visible;
        TekstAktualnegoEkranu.Text = $"Uczeń: {uczen.Imie} ({uczen.Kod})";
        StatystykiPolaczeniaTextBlock.Text = uczen.StanPolaczenia;
        _przelaczanieUcznia = false;
        Odswiez(uczen);
    }

    private async void PrzyciskRozlacz_Click(object sender, RoutedEventArgs e)
    {
        // Disconnect acts on the selected student only and uses the same removal path as a session
        // end.
        if (_wybranyUczen is { } uczen) await UsunUczniaAsync(uczen);
    }

    private void PrzyciskPanelAdministracyjny_Click(object sender, RoutedEventArgs e)
    {
        // Only one admin window exists at a time; a second click brings the open one forward.
        if (_panelAdministracyjny is not null)
        {
            _panelAdministracyjny.Activate();
            return;
        }
        _panelAdministracyjny = new AdminPanelWindow { Owner = this };
        // Clearing the field on Closed lets the next click create a fresh window.
        _panelAdministracyjny.Closed += (_, _) => _panelAdministracyjny = null;
        _panelAdministracyjny.Show();
    }

    // === Obraz ===
    private void MonitorComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made while the monitor list is being filled are ignored, so filling it does not
        // overwrite the student's choice.
        if (_aktualizowanieListyMonitorow || _wybranyUczen is not { } uczen) return;
        // Anything other than a MonitorUcznia, including no selection, stores null, and the
        // request then carries no monitor id.
        uczen.WybranyMonitor = MonitorComboBox.SelectedItem as MonitorUcznia;
        AktualizujPanelUdostepniania(uczen);
    }

    private async void ObrazEkranu_Click(object sender, RoutedEventArgs e)
    {
        if (_wybranyUczen is not { } uczen) return;
        // One handler serves both buttons: the share button starts the screen and any other sender
        // stops it.
        var wlacz = sender == UdostepnijEkranButton;
        // The pending flag is set before sending so the panel shows the request at once; when the
        // send works, it stays set until a screen-share-state answer clears it.
        if (wlacz) uczen.ScreenShareRequested = true;
        else uczen.ScreenShareStopping = true;
        AktualizujPanelUdostepniania(uczen);
        if (await WyslijAsync(uczen, new { type = "screen-share-state", enabled = wlacz, monitorId = uczen.WybranyMonitor?.Id })) return;
        // When sending fails, the pending flag is dropped again and an error is shown.
        if (wlacz) uczen.ScreenShareRequested = false;
        else uczen.ScreenShareStopping = false;
        AktualizujPanelUdostepniania(uczen);
        PokazBlad(wlacz ? "Nie udało się uruchomić udostępniania ekranu." : "Nie udało się zatrzymać obrazu.");
    }

    /// <summary>
    /// Adds the MakeCode marker to the capture header only while the pulse mode is on.
    /// </summary>
    private void AktualizujNaglowekObrazuMakeCode(UczenNaLiscie uczen) =>
        StatusObrazuTextBlock.Text = $"Obraz: {uczen.CaptureMonitorName}" + (uczen.MakeCodePulseEnabled ? " · MakeCode" : "");

    // === Narzędzia ===
    private async void Narzedzie_Click(object sender, RoutedEventArgs e)
    {
        if (_wybranyUczen is not { } uczen) return;
        var sterowanie = sender == PrzyciskSterowanie;
        var laser = sender == PrzyciskLaser;
        // The clicked tool is toggled, and any sender other than control or laser counts as the
        // pen; control counts as on only once confirmed, so a click while a request is still
        // pending sends off and then on again.
        var wlacz = !(sterowanie ? _sterowanieActive : laser ? _laserActive : _mazakActive);
        // Control, laser and pen exclude each other: every active one is switched off first.
        WylaczNarzedzia(uczen);
        if (wlacz)
        {
            // Control is only marked as pending and turns on with an accepted answer; laser and
            // pen are marked on at once.
            _sterowanieRequestPending = sterowanie;
            _laserActive = laser;
            _mazakActive = !sterowanie && !laser;
            Odswiez(uczen);
            var wyslano = await (sterowanie ? WyslijStanSterowaniaQuietlyAsync(uczen, true)
                : laser ? WyslijStanLaseraQuietlyAsync(uczen, true) : WyslijStanMazakaQuietlyAsync(uczen, true));
            if (!wyslano)
            {
                // When the send fails, all three flags are cleared and nothing is left marked as
                // on.
                _sterowanieRequestPending = _laserActive = _mazakActive = false;
                PokazBlad("Nie udało się włączyć narzędzia u ucznia.");
            }
        }
        Odswiez(uczen);
    }

    private void WylaczNarzedzia(UczenNaLiscie uczen)
    {
        // Each tool is reset locally first, then an off message is sent without awaiting; a
        // pending control request counts as on here.
        if (_sterowanieActive || _sterowanieRequestPending) { ResetujSterowanieLokalnie(); _ = WyslijStanSterowaniaQuietlyAsync(uczen, false); }
        if (_laserActive) { ResetujLaserLokalnie(); _ = WyslijStanLaseraQuietlyAsync(uczen, false); }
        if (_mazakActive) { ResetujMazakLokalnie(); _ = WyslijStanMazakaQuietlyAsync(uczen, false); }
    }

    private void PrzyciskKlawiaturaSterowanie_Click(object sender, RoutedEventArgs e)
    {
        // The keyboard can be turned on only while control is confirmed; without control this
        // always leaves it off.
        _klawiaturaActive = !_klawiaturaActive && _sterowanieActive;
        UstawWygladNarzedzi();
    }

    private void WyborKoloruMazaka_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A color change is sent only while the pen is on, as a fresh pen-state with the new
        // color.
        if (_mazakActive && _wybranyUczen is { } uczen) _ = WyslijStanMazakaQuietlyAsync(uczen, true);
    }

    private void PrzyciskWyczysc_Click(object sender, RoutedEventArgs e)
    {
        if (_wybranyUczen is { } uczen) _ = WyslijAsync(uczen, new { type = "pen-clear" });
    }

    private void ResetujSterowanieLokalnie()
    {
        _sterowanieActive = _sterowanieRequestPending = _klawiaturaActive = false;
        UstawWygladNarzedzi();
    }

    private void ResetujMazakLokalnie()
    {
        _mazakActive = false;
        UstawWygladNarzedzi();
    }

    private void ResetujLaserLokalnie()
    {
        _laserActive = false;
        UstawWygladNarzedzi();
    }

    private void UstawWygladNarzedzi()
    {
        // A pending control request already lights the control button, before the student answers.
        foreach (var (przycisk, aktywny) in new[] { (PrzyciskSterowanie, _sterowanieActive || _sterowanieRequestPending),
                     (PrzyciskKlawiaturaSterowanie, _klawiaturaActive), (PrzyciskLaser, _laserActive), (PrzyciskMazak, _mazakActive) })
        {
            przycisk.Background = aktywny ? QualityActiveBackground : QualityInactiveBackground;
            przycisk.Foreground = aktywny ? QualityActiveForeground : QualityInactiveForeground;
            przycisk.BorderBrush = aktywny ? QualityActiveBorder : QualityInactiveBorder;
        }
        // The keyboard button appears only once control is confirmed, not while it is still
        // pending.
        PrzyciskKlawiaturaSterowanie.Visibility = _sterowanieActive ? Visibility.Visible : Visibility.Collapsed;
        // A null cursor gives the area back its default cursor when no tool is on.
        ObszarInteraktywny.Cursor = _sterowanieActive || _laserActive || _mazakActive ? Cursors.Cross : null;
    }

    private Task<bool> WyslijStanSterowaniaQuietlyAsync(UczenNaLiscie uczen, bool enabled) =>
        WyslijAsync(uczen, new { type = "remote-control-state", enabled });

    /// <summary>
    /// The color is read from the selected item's Tag, so every pen color item must be a
    /// ComboBoxItem with a string Tag.
    /// </summary>
    private Task<bool> WyslijStanMazakaQuietlyAsync(UczenNaLiscie uczen, bool enabled) =>
        WyslijAsync(uczen, new { type = "pen-state", enabled, color = (string)((ComboBoxItem)WyborKoloruMazaka.SelectedItem).Tag });

    private Task<bool> WyslijStanLaseraQuietlyAsync(UczenNaLiscie uczen, bool enabled) =>
        WyslijAsync(uczen, new { type = "laser-state", enabled });

    /// <summary>
    /// Sends on control (or realtime); a failure is logged and returned as false, never shown.
    /// </summary>
    private static async Task<bool> WyslijAsync(UczenNaLiscie uczen, object wiadomosc, bool realtime = false)
    {
        try
        {
            // A missing peer is raised as an exception so it goes through the same
            // log-and-return-false path as a failed send.
            var peer = uczen.WebRtcPeer ?? throw new InvalidOperationException("Brak połączenia WebRTC z uczniem.");
            await (realtime ? peer.SendRealtimeAsync(wiadomosc) : peer.SendControlAsync(wiadomosc));
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Warning("webrtc-send", "Nie udało się wysłać wiadomości do ucznia.", new { Typ = ex.GetType().Name, ex.Message, Realtime = realtime });
            return false;
        }
    }

    // Mouse on the interactive area, as positions relative to it (0..1).
    private void ObszarInteraktywny_Mysz(object sender, MouseEventArgs e)
    {
        // Nothing is sent without an open realtime channel or with a zero-sized area, because the
        // positions below are divided by its size.
        if (_wybranyUczen is not { } uczen || uczen.WebRtcPeer?.IsRealtimeChannelOpen != true
            || ObszarInteraktywny.ActualWidth <= 0 || ObszarInteraktywny.ActualHeight <= 0) return;
        var punkt = e.GetPosition(ObszarInteraktywny);
        // For example, with an area 800 wide, X = 200 gives 0.25; a drag outside the area is
        // clamped to 0 or 1.
        var x = Math.Clamp(punkt.X / ObszarInteraktywny.ActualWidth, 0, 1);
        var y = Math.Clamp(punkt.Y / ObszarInteraktywny.ActualHeight, 0, 1);
        var kolko = e as MouseWheelEventArgs;
        object wiadomosc;
        if (_sterowanieActive)
        {
            // Wheel input is dropped while the lesson panel blocks remote scrolling.
            if (kolko is not null && _lessonPanel.BlocksRemoteWheel) return;
            // Buttons form a bit mask, with left 1, right 2 and middle 4, so left plus right gives
            // 3.
            var buttons = (e.LeftButton == MouseButtonState.Pressed ? 1 : 0) | (e.RightButton == MouseButtonState.Pressed ? 2 : 0)
                | (e.MiddleButton == MouseButtonState.Pressed ? 4 : 0);
            wiadomosc = new { type = "pointer", x, y, buttons, wheel = kolko?.Delta ?? 0 };
        }
        else if (_laserActive && kolko is null) wiadomosc = new { type = "laser", x, y };
        else if (_mazakActive && kolko is null) wiadomosc = new { type = "pen", x, y, down = e.LeftButton == MouseButtonState.Pressed };
        else return;
        // The area keeps the mouse while a button is held, so a release outside it still arrives.
        if (e is MouseButtonEventArgs przycisk)
        {
            // A press focuses and captures the area and a release lets go; only button events are
            // marked handled.
            if (przycisk.ButtonState == MouseButtonState.Pressed) { ObszarInteraktywny.Focus(); ObszarInteraktywny.CaptureMouse(); }
            else ObszarInteraktywny.ReleaseMouseCapture();
            e.Handled = true;
        }
        // Mouse messages use the realtime channel, while tool state and keys use the control
        // channel.
        _ = WyslijAsync(uczen, wiadomosc, true);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The key is forwarded before base handling and marked handled, so while keyboard control
        // is on the window's own controls do not act on it.
        PrzekazKlawisz(e, true);
        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
        PrzekazKlawisz(e, false);
        base.OnPreviewKeyUp(e);
    }

    private void PrzekazKlawisz(KeyEventArgs e, bool down)
    {
        // Keys stay local while a TextBox has focus, so the teacher can still type into fields.
        if (!_klawiaturaActive || !_sterowanieActive || _wybranyUczen is not { } uczen || Keyboard.FocusedElement is TextBox) return;
        // For Alt combinations WPF reports Key.System, and SystemKey holds the real key; the key
        // name is sent on the control channel.
        _ = WyslijAsync(uczen, new { type = "key", key = (e.Key == Key.System ? e.SystemKey : e.Key).ToString(), down });
        e.Handled = true;
    }

    // === Pomocnicze ===
    private static string NormalizujKod(string kod) => new(kod.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Splits after the third character, for example "ABC123" becomes "ABC 123"; codes of three
    /// characters or fewer are left unchanged.
    /// </summary>
    private static string FormatujKod(string kod) => kod.Length > 3 ? $"{kod[..3]} {kod[3..]}" : kod;

    /// <summary>
    /// The box is owned by this window, so it stays in front of it and blocks it until dismissed.
    /// </summary>
    private void PokazBlad(string tekst) => MessageBox.Show(this, tekst, "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Only a JSON true counts; a missing property, the string "true" or the number 1 all give
    /// false.
    /// </summary>
    private static bool ReadBool(JsonElement element, string nazwa) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(nazwa, out var wartosc) && wartosc.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing property or one of another JSON kind gives the fallback, so a number is never
    /// turned into text.
    /// </summary>
    private static string ReadString(JsonElement element, string nazwa, string fallback) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(nazwa, out var wartosc) && wartosc.ValueKind == JsonValueKind.String
            ? wartosc.GetString()! : fallback;

    /// <summary>
    /// Non-numeric values give the fallback; callers that cast the result cut off any fraction.
    /// </summary>
    private static double ReadNumber(JsonElement element, string nazwa, double fallback) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(nazwa, out var wartosc) && wartosc.ValueKind == JsonValueKind.Number
            ? wartosc.GetDouble() : fallback;
}
