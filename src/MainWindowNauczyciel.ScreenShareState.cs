/*
 * Drives the teacher window's screen-sharing panel, student list buttons, join form and image-mode
 * controls for the student picked from the list. The enabled state of each button and the text of
 * each panel are recomputed from the student's flags (IsReady, ScreenShareRequested,
 * ScreenSharing, ScreenShareStopping, IsReconnecting) and the peer's control and realtime
 * channels. Quality and MakeCode mode changes are sent as JSON control messages over the peer and
 * marked pending. Each send bumps a per-student generation counter. A delayed task then clears the
 * pending mark only if no newer command was sent in the meantime, and
 * ObsluzOdpowiedzPreferencjiJakosci clears it when the student replies.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PomocZdalna.Nauczyciel;

public partial class MainWindowNauczyciel
{
    // === Stany interfejsu ===
    private void AktualizujPanelUdostepniania(UczenNaLiscie uczen)
    {
        // Only the student currently shown may repaint the shared controls, so updates that arrive
        // for any other student in the list are dropped here.
        if (!ReferenceEquals(_wybranyUczen, uczen)) return;

        StatusObrazuTextBlock.Foreground = NormalScreenStatusForeground;

        // The flag stays raised while ItemsSource and SelectedItem are assigned from code, so code
        // that checks it can tell this apart from a user pick. The finally block lowers it even if
        // an assignment throws.
        _aktualizowanieListyMonitorow = true;
        try
        {
            MonitorComboBox.ItemsSource = uczen.Monitory;
            // The earlier choice wins, then the primary monitor, then the first one. For example,
            // with no prior choice and monitors [A, B(primary)], B is selected and stored back on
            // the student.
            var doWyboru = uczen.WybranyMonitor
                ?? uczen.Monitory.FirstOrDefault(monitor => monitor.IsPrimary)
                ?? uczen.Monitory.FirstOrDefault();

            // The Contains check drops a remembered monitor that is no longer in a refreshed list.
            // In that case the combo box is cleared, and WybranyMonitor keeps its old value.
            if (doWyboru is not null && uczen.Monitory.Contains(doWyboru))
            {
                MonitorComboBox.SelectedItem = doWyboru;
                uczen.WybranyMonitor = doWyboru;
            }
            else
            {
                MonitorComboBox.SelectedIndex = -1;
            }
        }
        finally
        {
            _aktualizowanieListyMonitorow = false;
        }

        // Both a stored choice and a non-empty list are required, so an empty list blocks sharing
        // even when WybranyMonitor is still set.
        var czyWybranoMonitor = uczen.WybranyMonitor is not null && uczen.Monitory.Count > 0;
        // Sharing can start only from the idle state: not requested, not stopping, not already
        // sharing, and only with the control channel open, since the start command travels over
        // it.
        var czyMoznaUdostepnic = uczen.IsReady
            && !_przelaczanieUcznia
            && czyWybranoMonitor
            && !uczen.ScreenShareRequested
            && !uczen.ScreenShareStopping
            && !uczen.ScreenSharing
            && uczen.WebRtcPeer?.IsControlChannelOpen == true;

        MonitorComboBox.IsEnabled = uczen.IsReady && !_przelaczanieUcznia
            && uczen.Monitory.Count > 0
            && !uczen.ScreenShareRequested
            && !uczen.ScreenShareStopping
            && !uczen.ScreenSharing;
        UdostepnijEkranButton.IsEnabled = czyMoznaUdostepnic;
        // Stop stays available while the start request is still outstanding, so a request that the
        // student never answers can be cancelled. It is locked once stopping has begun.
        ZatrzymajObrazButton.IsEnabled = uczen.IsReady && !_przelaczanieUcznia
            && !uczen.ScreenShareStopping
            && (uczen.ScreenShareRequested || uczen.ScreenSharing);

        // The remote tools need an active share and both data channels open. Any drop in these
        // conditions disables them and triggers the local reset below.
        var czyNarzedziaGotowe = uczen.IsReady && !_przelaczanieUcznia
            && uczen.ScreenSharing
            && !uczen.IsReconnecting
            && uczen.WebRtcPeer?.IsControlChannelOpen == true
            && uczen.WebRtcPeer?.IsRealtimeChannelOpen == true;

        // A control request still awaiting an answer keeps the control button locked. The keyboard
        // button makes sense only while control is actually active.
        PrzyciskSterowanie.IsEnabled = czyNarzedziaGotowe && !_sterowanieRequestPending;
        PrzyciskKlawiaturaSterowanie.IsEnabled = czyNarzedziaGotowe && _sterowanieActive;
        PrzyciskLaser.IsEnabled = czyNarzedziaGotowe;
        PrzyciskMazak.IsEnabled = czyNarzedziaGotowe;
        PrzyciskWyczysc.IsEnabled = czyNarzedziaGotowe;
        WyborKoloruMazaka.IsEnabled = czyNarzedziaGotowe;
        AktualizujPrzyciskiTrybuJakosci(uczen);

        // When tools lose their preconditions mid-use, local state is reset first and the "off"
        // state is then sent in the background without awaiting it. The window therefore never
        // shows a tool as active while its channel is gone.
        if (!czyNarzedziaGotowe && (_sterowanieActive || _sterowanieRequestPending))
        {
            ResetujSterowanieLokalnie();
            _ = WyslijStanSterowaniaQuietlyAsync(uczen, false);
        }
        if (!czyNarzedziaGotowe && _mazakActive) { ResetujMazakLokalnie(); _ = WyslijStanMazakaQuietlyAsync(uczen, false); }

        if (!czyNarzedziaGotowe && _laserActive)
        {
            ResetujLaserLokalnie();
            _ = WyslijStanLaseraQuietlyAsync(uczen, false);
        }

        // The reconnect branch runs after all the enablement above and overrides it. It returns
        // early so none of the status branches below overwrite the "resuming" panel.
        if (uczen.IsReconnecting)
        {
            // Podczas odbudowy połączenia nie pozwalamy uruchamiać nowego obrazu ani
            // zatrzymywać bieżącego.
            MonitorComboBox.IsEnabled = false;
            UdostepnijEkranButton.IsEnabled = false;
            ZatrzymajObrazButton.IsEnabled = false;
            StatusObrazuEllipse.Fill = OrangeBrush;
            StatusObrazuTextBlock.Text = "Wznawianie połączenia";
            PanelLadowaniaObrazu.Visibility = Visibility.Collapsed;
            PanelWznawiania.Visibility = Visibility.Visible;
            return;
        }

        PanelWznawiania.Visibility = Visibility.Collapsed;

        // Branch order sets priority: stopping beats sharing, and sharing beats requested. A
        // student with both ScreenSharing and ScreenShareStopping set is shown as stopping.
        if (uczen.ScreenShareStopping)
        {
            StatusObrazuEllipse.Fill = OrangeBrush;
            StatusObrazuTextBlock.Text = "Zatrzymywanie obrazu";
            PanelLadowaniaObrazu.Visibility = Visibility.Visible;
            LadowanieObrazuTextBlock.Text = "Zatrzymywanie natywnego przechwytywania...";
        }
        else if (uczen.ScreenSharing)
        {
            StatusObrazuEllipse.Fill = GreenBrush;
            AktualizujNaglowekObrazuMakeCode(uczen);
            PanelPolaczonegoUcznia.Visibility = Visibility.Collapsed;
            PanelLadowaniaObrazu.Visibility = Visibility.Visible;
            LadowanieObrazuTextBlock.Text = "Trwa uruchamianie podglądu ekranu ucznia...";
            PanelStatystykWideo.Visibility = Visibility.Visible;
            // A CaptureFps of 0 or less is shown as "waiting" rather than "0.0 FPS", so a capture
            // that has not yet measured a rate does not look stalled.
            StatystykiWideoTextBlock.Text =
                $"{uczen.CaptureMonitorName}\n" +
                $"Rozdzielczość: {uczen.CaptureWidth} × {uczen.CaptureHeight}\n" +
                $"Przechwytywanie: {(uczen.CaptureFps > 0 ? $"{uczen.CaptureFps:F1} FPS" : "oczekiwanie")}\n" +
                $"Klatki odebrane: {uczen.CaptureDeliveredFrames}\n" +
                $"Klatki ograniczone: {uczen.CaptureThrottledFrames}\n" +
                $"Transport wideo: jeszcze niepodłączony";
        }
        else if (uczen.ScreenShareRequested)
        {
            StatusObrazuEllipse.Fill = OrangeBrush;
            StatusObrazuTextBlock.Text = "Uruchamianie obrazu";
            PanelPolaczonegoUcznia.Visibility = Visibility.Collapsed;
            PanelLadowaniaObrazu.Visibility = Visibility.Visible;
            PanelStatystykWideo.Visibility = Visibility.Collapsed;
            LadowanieObrazuTextBlock.Text = "Wysyłanie polecenia do ucznia...";
        }
        else
        {
            PanelLadowaniaObrazu.Visibility = Visibility.Collapsed;
            PanelStatystykWideo.Visibility = Visibility.Collapsed;
            PanelPolaczonegoUcznia.Visibility = Visibility.Visible;

            if (uczen.Monitory.Count == 0)
            {
                StatusObrazuEllipse.Fill = GrayBrush;
                StatusObrazuTextBlock.Text = "Oczekiwanie na listę monitorów";
                InstrukcjaUdostepnianiaTextBlock.Text = "Trwa pobieranie listy monitorów ucznia.";
            }
            else
            {
                StatusObrazuEllipse.Fill = BlueBrush;
                // Polish grammar needs a singular label for exactly one monitor. Every other count
                // uses the plural form with the number.
                StatusObrazuTextBlock.Text = uczen.Monitory.Count == 1
                    ? "Dostępny 1 monitor"
                    : $"Dostępne monitory: {uczen.Monitory.Count}";
                InstrukcjaUdostepnianiaTextBlock.Text = "Wybierz monitor powyżej, a następnie kliknij „Udostępnij ekran”.";
            }
        }
    }

    /// <summary>
    /// Clears the selection and returns the panel to its empty state. The outgoing student is
    /// captured first so that video presentation is turned off on its peer and the "off" states for
    /// marker and laser can still be sent after _wybranyUczen is nulled.
    /// </summary>
    private void PokazBrakWybranegoUcznia()
    {
        var poprzedniUczen = _wybranyUczen;
        poprzedniUczen?.WebRtcPeer?.SetVideoPresentationAllowed(false, false);
        if (_mazakActive) { ResetujMazakLokalnie(); if (poprzedniUczen is not null) _ = WyslijStanMazakaQuietlyAsync(poprzedniUczen, false); }
        if (_laserActive)
        {
            ResetujLaserLokalnie();
            if (poprzedniUczen is not null)
            {
                _ = WyslijStanLaseraQuietlyAsync(poprzedniUczen, false);
            }
        }
        _wybranyUczen = null;
        PanelOczekiwania.Visibility = Visibility.Visible;
        ObszarInteraktywny.Visibility = Visibility.Collapsed;
        PasekUdostepniania.Visibility = Visibility.Collapsed;
        PasekNarzedzi.Visibility = Visibility.Collapsed;
        PrzyciskRozlacz.Visibility = Visibility.Collapsed;
        PanelLadowaniaObrazu.Visibility = Visibility.Collapsed;
        PanelWznawiania.Visibility = Visibility.Collapsed;
        PanelStatystykWideo.Visibility = Visibility.Collapsed;
        PanelPolaczonegoUcznia.Visibility = Visibility.Visible;
        MonitorComboBox.ItemsSource = null;
        MonitorComboBox.SelectedItem = null;
        MonitorComboBox.IsEnabled = false;
        UdostepnijEkranButton.IsEnabled = false;
        ZatrzymajObrazButton.IsEnabled = false;
        PrzyciskSterowanie.IsEnabled = false;
        PrzyciskKlawiaturaSterowanie.IsEnabled = false;
        PrzyciskKlawiaturaSterowanie.Visibility = Visibility.Collapsed;
        PrzyciskLaser.IsEnabled = false;
        PrzyciskMazak.IsEnabled = false;
        PrzyciskWyczysc.IsEnabled = false;
        WyborKoloruMazaka.IsEnabled = false;
        AktualizujPrzyciskiTrybuJakosci(null);
        TekstAktualnegoEkranu.Text = "Wybierz połączonego ucznia z listy po lewej stronie";
        StatystykiPolaczeniaTextBlock.Text = "WebRTC: oczekiwanie";
        // The hint depends on whether any student has been added yet. It tells the teacher either
        // to connect a new student or to pick one already on the list.
        if (ListaUczniow.Count == 0)
        {
            TytulPaneluOczekiwania.Text = "Brak aktywnego ucznia";
            OpisPaneluOczekiwania.Text = "Wpisz imię i kod ucznia, a następnie kliknij „Połącz i dodaj do listy”.";
        }
        else
        {
            TytulPaneluOczekiwania.Text = "Wybierz ucznia z listy";
            OpisPaneluOczekiwania.Text = "Kliknij przycisk „Wybierz” przy połączonym uczniu.";
        }
        // Refreshes the list buttons, so the student that was just deselected stops showing
        // "Wybrany".
        AktualizujPrzyciskiListy();
    }

    /// <summary>
    /// Recomputes each list row's button from the student's state. Checks run in priority order: a
    /// switch in progress locks every row, then removal, then not-ready, and only ready students
    /// become selectable.
    /// </summary>
    private void AktualizujPrzyciskiListy()
    {
        foreach (var uczen in ListaUczniow)
        {
            if (_przelaczanieUcznia)
            {
                uczen.CzyMoznaWybrac = false;
                uczen.TekstPrzycisku = "Przełączanie...";
                uczen.KolorPrzycisku = WaitingButtonBrush;
            }
            else if (uczen.IsRemoving || uczen.IsRemoved)
            {
                uczen.CzyMoznaWybrac = false;
                uczen.TekstPrzycisku = "Rozłączanie...";
                uczen.KolorPrzycisku = DarkGrayBrush;
            }
            else if (!uczen.IsReady)
            {
                uczen.CzyMoznaWybrac = false;
                uczen.KolorPrzycisku = WaitingButtonBrush;
                // If a not-ready student is neither reconnecting nor registered with WebRTC idle,
                // the button text keeps its previous value. Only the lock and the colour change.
                if (uczen.IsReconnecting)
                {
                    uczen.TekstPrzycisku = "Wznawianie...";
                }
                else if (uczen.RegistrationCompleted && !uczen.WebRtcStarting)
                {
                    uczen.TekstPrzycisku = "Oczekiwanie...";
                }
            }
            else
            {
                var czyWybrany = ReferenceEquals(_wybranyUczen, uczen);
                uczen.CzyMoznaWybrac = true;
                uczen.TekstPrzycisku = czyWybrany ? "Wybrany" : "Wybierz";
                uczen.KolorPrzycisku = czyWybrany ? GreenBrush : BlueBrush;
            }
        }
    }

    // === Obsługa formularza łączenia ===
    private void UstawStatusOczekiwaniaNaGotowosc(UczenNaLiscie uczen)
    {
        uczen.IsReconnecting=false;
        uczen.Status = "Oczekiwanie na uruchomienie WebRTC...";
        uczen.KolorStatusu = OrangeBrush;
        uczen.TekstPrzycisku = "Oczekiwanie...";
        uczen.KolorPrzycisku = WaitingButtonBrush;
        uczen.CzyMoznaWybrac = false;
    }
    /// <summary>
    /// _laczenie is stored before the add button is recomputed, because AktualizujPrzyciskDodawania
    /// reads it to keep the button disabled while a connection is in progress.
    /// </summary>
    private void UstawFormularzLaczenia(bool laczenie)
    {
        _laczenie = laczenie;
        PoleImie.IsEnabled = !laczenie;
        PoleKod.IsEnabled = !laczenie;
        PanelLadowania.Visibility = laczenie ? Visibility.Visible : Visibility.Collapsed;
        AktualizujPrzyciskDodawania();
    }

    private void AktualizujPrzyciskDodawania()
    {
        var imie = PoleImie.Text.Trim();
        var kod = NormalizujKod(PoleKod.Text);
        // The add button is enabled only with a non-blank name and a code that is exactly 6
        // characters after normalisation. This assumes NormalizujKod strips the formatting that
        // FormatujKod adds.
        DodajUczniaButton.IsEnabled = !_laczenie && !_windowClosing && !string.IsNullOrWhiteSpace(imie) && kod.Length == 6;
    }

    private void SformatujPoleKodu()
    {
        var kod = NormalizujKod(PoleKod.Text);
        // Characters beyond the sixth are discarded. For example, a normalised code of 8
        // characters keeps only its first 6 before it is formatted.
        if (kod.Length > 6)
        {
            kod = kod[..6];
        }

        var sformatowanyKod = FormatujKod(kod);
        // If the text already matches, the method returns without touching the box. This stops the
        // assignment below from firing another text change.
        if (PoleKod.Text == sformatowanyKod)
        {
            return;
        }

        // _formatowanieKodu marks the assignment as programmatic for any handler that checks it.
        // The caret is moved to the end so that typing keeps appending after the reformatting.
        _formatowanieKodu = true;
        try
        {
            PoleKod.Text = sformatowanyKod;
            PoleKod.CaretIndex = PoleKod.Text.Length;
        }
        finally
        {
            _formatowanieKodu = false;
        }
    }

    // === Tryby obrazu ===
    private void AktualizujPrzyciskiTrybuJakosci(UczenNaLiscie? uczen)
    {
        // With no student, or with no preference recorded, the "auto" button is painted as the
        // active one.
        var activePreference = uczen?.QualityPreference ?? "auto";
        var availableNow = uczen is not null
                           && uczen.IsReady
                           && uczen.ScreenSharing
                           && uczen.WebRtcConnected
                           && !uczen.IsReconnecting
                           && uczen.WebRtcPeer?.IsControlChannelOpen == true;
        // The null-forgiving operator relies on availableNow already being false when uczen is
        // null. Buttons stay locked while a previous quality change awaits its reply.
        var canSelectQuality = availableNow
                               && !uczen!.QualityPreferencePending;

        foreach (var button in new[] { PrzyciskJakoscAuto, PrzyciskJakoscCzytelnosc, PrzyciskJakoscPlynnosc })
        {
            // Each button's Tag holds the mode string it sends. The active button is the one whose
            // Tag equals the student's current preference.
            var buttonPreference = button.Tag as string;
            var isActive = buttonPreference == activePreference;
            button.IsEnabled = canSelectQuality;
            button.Background = isActive ? QualityActiveBackground : QualityInactiveBackground;
            button.Foreground = isActive ? QualityActiveForeground : QualityInactiveForeground;
            button.BorderBrush = isActive ? QualityActiveBorder : QualityInactiveBorder;
            button.FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal;
        }

        var activePulse = uczen?.MakeCodePulseEnabled ?? false;
        // The load-reducing switch shows as active only when the pulse is on and its off interval
        // is exactly 100 ms. Any other value counts as the default 50 ms.
        var activePulseOff100 = activePulse && uczen?.MakeCodePulseOffMs == 100;
        var canSelectPulse = canSelectQuality && uczen?.MakeCodePulsePending != true;
        PrzyciskMakeCodeToggle.IsEnabled = canSelectPulse;
        PrzyciskMakeCodeToggle.Content = "MakeCode";
        PrzyciskMakeCodeToggle.Background = activePulse ? MakeCodeActiveBackground : QualityInactiveBackground;
        PrzyciskMakeCodeToggle.Foreground = activePulse ? MakeCodeActiveForeground : QualityInactiveForeground;
        PrzyciskMakeCodeToggle.BorderBrush = activePulse ? MakeCodeActiveBorder : QualityInactiveBorder;
        PrzyciskMakeCodeToggle.FontWeight = activePulse ? FontWeights.SemiBold : FontWeights.Normal;

        PrzyciskMakeCodeOffSwitch.Visibility = activePulse ? Visibility.Visible : Visibility.Collapsed;
        PrzyciskMakeCodeOffSwitch.IsEnabled = canSelectPulse && activePulse;
        PrzyciskMakeCodeOffSwitch.Content = "Zmniejsz obciążenie";
        PrzyciskMakeCodeOffSwitch.Background = activePulseOff100 ? MakeCodeActiveBackground : QualityInactiveBackground;
        PrzyciskMakeCodeOffSwitch.Foreground = activePulseOff100 ? MakeCodeActiveForeground : QualityInactiveForeground;
        PrzyciskMakeCodeOffSwitch.BorderBrush = activePulseOff100 ? MakeCodeActiveBorder : QualityInactiveBorder;
        PrzyciskMakeCodeOffSwitch.FontWeight = activePulseOff100 ? FontWeights.SemiBold : FontWeights.Normal;
        PrzyciskMakeCodeOffSwitch.ToolTip = activePulseOff100
            ? "Aktywny OFF 100 ms / ON AUTO. Kliknij ponownie, aby wrocic do OFF 50 ms / ON AUTO."
            : "Wlacz OFF 100 ms / ON AUTO (mniejsze obciazenie, kosztem liczby klatek).";

        // A pending command overrides the stored message. With no message, the status falls back
        // to "mode off". While the pulse is on, a label for the quality mode is appended.
        var status = uczen?.MakeCodePulsePending == true
            ? "Zmienianie trybu..."
            : uczen?.MakeCodePulseMessage ?? "Tryb wyłączony";
        if (uczen?.MakeCodePulseEnabled == true)
        {
            // Only readability and smoothness get their own labels. Every other preference,
            // including the makecode-* modes that the reply handler accepts, is shown as plain
            // AUTO.
            var jakosc = activePreference switch
            {
                "readability" => "Czytelnosc AUTO",
                "smoothness" => "Plynnosc AUTO",
                _ => "AUTO"
            };
            status = $"{status} | {jakosc}";
        }

        MakeCodeCapturePulseStatusTextBlock.Text = status;
    }

    private async void MakeCodeCapturePulse_Click(object sender, RoutedEventArgs e)
    {
        // Only two actions come from the button tags: "toggle" flips the pulse, and "switch-off"
        // changes its off interval while keeping it on.
        if (sender is not Button { Tag: string action }
            || action is not ("toggle" or "switch-off"))
        {
            return;
        }

        var uczen = _wybranyUczen;
        var obecnieWlaczony = uczen?.MakeCodePulseEnabled == true;
        if (action == "switch-off" && !obecnieWlaczony)
        {
            return;
        }

        // "switch-off" always sends enabled=true and alternates the interval. The current 100
        // becomes 50, and anything else becomes 100. "toggle" flips the enabled state and always
        // resets the interval to 50 ms. onMs is always 0.
        var enable = action == "switch-off" || !obecnieWlaczony;
        var onMs = 0;
        var offMs = action == "switch-off"
            ? uczen?.MakeCodePulseOffMs == 100
                ? 50
                : 100
            : 50;

        var peer = uczen?.WebRtcPeer;
        if (uczen is null || peer is null || !uczen.IsReady || !uczen.ScreenSharing
            || !uczen.WebRtcConnected || uczen.IsReconnecting || peer.IsControlChannelOpen != true
            || uczen.MakeCodePulsePending)
        {
            return;
        }

        // The pending mark is set before the await, so a second click during the send is rejected
        // by the check above.
        uczen.MakeCodePulsePending = true;
        AktualizujPrzyciskiTrybuJakosci(uczen);
        try
        {
            await peer.SendControlAsync(new
            {
                type = "makecode-capture-pulse-state",
                enabled = enable,
                onMs,
                offMs,
                sentUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            PomocZdalna.Diagnostics.AppLogger.Info(
                "makecode-capture-pulse",
                "Polecenie MakeCode z nowego panelu.",
                new { Akcja = action, Wlaczony = enable, OnMs = onMs, OffMs = offMs, AktualnyOffMs = uczen.MakeCodePulseOffMs });
            // The generation is bumped only after a successful send. Any earlier timeout task or
            // restore that is still waiting sees a different number and leaves the pending mark to
            // this command.
            var makeCodeCommand = ++uczen.MakeCodeCommandGeneration;
            _ = MakeCodePendingTimeoutAsync(uczen, makeCodeCommand);
        }
        catch (Exception ex)
        {
            uczen.MakeCodePulsePending = false;
            uczen.MakeCodePulseMessage = "Blad polecenia: " + ex.Message;
            AktualizujPrzyciskiTrybuJakosci(uczen);
            PokazBlad("Nie mozna przelaczyc trybu MakeCode: " + ex.Message);
        }
    }
    /// <summary>
    /// Re-sends a remembered MakeCode pulse preference once per share. The attempt flag is set
    /// before the 150 ms delay, so repeated calls for the same share cannot queue a second restore.
    /// </summary>
    private async Task PrzywrocMakeCodePoStarcieAsync(UczenNaLiscie uczen)
    {
        if (!uczen.MakeCodeRememberedEnabled || uczen.MakeCodeRestoreAttemptedForCurrentShare)
        {
            return;
        }

        uczen.MakeCodeRestoreAttemptedForCurrentShare = true;
        var expectedGeneration = uczen.MakeCodeCommandGeneration;
        await Task.Delay(150);
        var peer = uczen.WebRtcPeer;
        // After the delay, every condition is checked again. If the student was deselected, a
        // manual command bumped the generation, sharing ended, or the pulse is already on or
        // pending, the restore is abandoned.
        if (_windowClosing || !ReferenceEquals(_wybranyUczen, uczen)
            || uczen.MakeCodeCommandGeneration != expectedGeneration
            || !uczen.IsReady || !uczen.ScreenSharing || uczen.ScreenShareStopping || uczen.IsReconnecting
            || !uczen.WebRtcConnected || peer?.IsControlChannelOpen != true
            || uczen.MakeCodePulsePending || uczen.MakeCodePulseEnabled)
        {
            return;
        }

        // Only an exact 100 is kept from the remembered interval. Any other stored value is
        // restored as 50 ms.
        var offMs = uczen.MakeCodeRememberedOffMs == 100 ? 100 : 50;
        uczen.MakeCodePulsePending = true;
        uczen.MakeCodePulseMessage = "Przywracanie MakeCode...";
        AktualizujPrzyciskiTrybuJakosci(uczen);
        try
        {
            await peer.SendControlAsync(new
            {
                type = "makecode-capture-pulse-state",
                enabled = true,
                onMs = 0,
                offMs,
                sentUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            var restoreGeneration = ++uczen.MakeCodeCommandGeneration;
            PomocZdalna.Diagnostics.AppLogger.Info("makecode-restore", "Przywracanie zapamietanej preferencji po START obrazu.", new { OffMs = offMs });
            _ = MakeCodePendingTimeoutAsync(uczen, restoreGeneration);
        }
        catch (Exception ex)
        {
            uczen.MakeCodePulsePending = false;
            uczen.MakeCodePulseMessage = "Nie udalo sie przywrocic MakeCode: " + ex.Message;
            // The failure is recorded on the student in any case, but the shared buttons are
            // repainted only if that student is still the one on screen.
            if (ReferenceEquals(_wybranyUczen, uczen))
            {
                AktualizujPrzyciskiTrybuJakosci(uczen);
            }
            PomocZdalna.Diagnostics.AppLogger.Warning("makecode-restore", "Przywrocenie MakeCode nieudane.", new { Typ = ex.GetType().Name });
        }
    }

    /// <summary>
    /// Gives the student 7 s to confirm a MakeCode command. If the command is still pending with
    /// the same generation, the pending mark is cleared and a timeout message is set.
    /// </summary>
    private async Task MakeCodePendingTimeoutAsync(UczenNaLiscie uczen, int commandGeneration)
    {
        await Task.Delay(7000);
        if (_windowClosing)
        {
            return;
        }

        // The check and the state changes run on the UI thread, so they cannot interleave with a
        // reply handler that updates the same student.
        await Dispatcher.InvokeAsync(() =>
        {
            if (!uczen.MakeCodePulsePending || uczen.MakeCodeCommandGeneration != commandGeneration)
            {
                return;
            }
            uczen.MakeCodePulsePending = false;
            uczen.MakeCodePulseMessage = "Brak potwierdzenia MakeCode 2.3 (7 s).";
            if (ReferenceEquals(_wybranyUczen, uczen))
            {
                AktualizujPrzyciskiTrybuJakosci(uczen);
            }
        });
    }

    private async void TrybJakosci_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string preference)
        {
            return;
        }

        var uczen = _wybranyUczen;
        var peer = uczen?.WebRtcPeer;
        // Clicking the mode that is already active does nothing, and so does any click while an
        // earlier change still awaits confirmation.
        if (uczen is null || peer is null || !uczen.IsReady
            || !uczen.ScreenSharing || !uczen.WebRtcConnected
            || uczen.IsReconnecting || peer.IsControlChannelOpen != true
            || uczen.QualityPreferencePending || preference == uczen.QualityPreference)
        {
            return;
        }

        uczen.QualityPreferencePending = true;
        // Unlike the MakeCode path, the generation is bumped before sending. A failed send clears
        // the pending mark here and starts no timeout task.
        var generation = ++uczen.QualityPreferenceGeneration;
        AktualizujPrzyciskiTrybuJakosci(uczen);
        try
        {
            await peer.SendControlAsync(new
            {
                type = "quality-preference-state",
                mode = preference,
                sentUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
        catch (Exception ex)
        {
            uczen.QualityPreferencePending = false;
            AktualizujPrzyciskiTrybuJakosci(uczen);
            PokazBlad("Nie udało się ustawić trybu jakości: " + ex.Message);
            return;
        }

        // This runs only after a successful send. If no reply comes within 5 s, pending is
        // released and a warning is logged, unless a later request has been sent since.
        _ = ZwolnijOczekiwanieTrybuJakosciAsync(uczen, generation);
    }

    /// <summary>
    /// Unblocks the quality buttons if no reply comes within 5 s. The generation check leaves alone
    /// a newer request that has its own timeout.
    /// </summary>
    private async Task ZwolnijOczekiwanieTrybuJakosciAsync(UczenNaLiscie uczen, int generation)
    {
        await Task.Delay(5000);
        if (_windowClosing)
        {
            return;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            if (!uczen.QualityPreferencePending || uczen.QualityPreferenceGeneration != generation)
            {
                return;
            }

            uczen.QualityPreferencePending = false;
            if (ReferenceEquals(_wybranyUczen, uczen))
            {
                AktualizujPrzyciskiTrybuJakosci(uczen);
            }
            PomocZdalna.Diagnostics.AppLogger.Warning(
                "quality-preference-timeout",
                "Nie otrzymano potwierdzenia zmiany priorytetu w ciągu 5 sekund.",
                null);
        });
    }

    /// <summary>
    /// Handles the student's reply to a quality change. The preference is stored only when the
    /// reply is accepted, the mode is one of the listed values and the share is still running. The
    /// pending mark is cleared for any reply.
    /// </summary>
    private void ObsluzOdpowiedzPreferencjiJakosci(UczenNaLiscie uczen, JsonElement root)
    {
        var accepted = ReadBool(root, "accepted");
        var mode = ReadString(root, "mode", "auto");
        // An unknown or missing mode reads as "auto", so an accepted reply with no mode sets the
        // preference back to auto.
        if (accepted && mode is "auto" or "readability" or "makecode-10" or "smoothness" or "makecode-3" or "makecode-6" or "makecode-cpu" or "makecode-cursor"
            && uczen.ScreenSharing)
        {
            uczen.QualityPreference = mode;
        }

        uczen.QualityPreferencePending = false;
        if (ReferenceEquals(_wybranyUczen, uczen))
        {
            AktualizujPrzyciskiTrybuJakosci(uczen);
        }
    }

}
