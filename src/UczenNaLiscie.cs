/*
 * Holds what the teacher's list shows and tracks for each student. MonitorUcznia is a record, so
 * two monitors with the same five values compare equal. Only the five row texts and colours go
 * through SetField and raise PropertyChanged, and only when the value really changes. The
 * remaining flags, counters and references for registration, WebRTC, screen capture, quality and
 * MakeCode are plain properties. Changing them updates no binding by itself.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PomocZdalna.Nauczyciel;

/// <summary>
/// A monitor reported by the student. Value equality lets a remembered monitor be found again in a new list.
/// </summary>
internal sealed record MonitorUcznia(string Id, string Name, int Width, int Height, bool IsPrimary)
{
    /// <summary>
    /// A primary 1920 × 1080 monitor named "Ekran 1" shows as "Ekran 1 (1920 × 1080) · główny". A
    /// non-primary one shows without the suffix.
    /// </summary>
    public override string ToString() => $"{Name} ({Width} × {Height}){(IsPrimary ? " · główny" : "")}";
}

/// <summary>
/// One student on the list: the row's texts (bound, so they notify) and the state of its connection.
/// </summary>
internal sealed class UczenNaLiscie : INotifyPropertyChanged
{
    private string _status = "";
    private Brush _kolorStatusu = Brushes.Gray;
    private string _tekstPrzycisku = "Oczekiwanie...";
    private Brush _kolorPrzycisku = Brushes.Gray;
    private bool _czyMoznaWybrac;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The required init properties must be set in the object initializer that creates the row, and
    /// they cannot change afterwards.
    /// </summary>
    public required string Imie { get; init; }
    public required string Kod { get; init; }
    public required SignalClient SignalClient { get; init; }
    public string Status { get => _status; set => SetField(ref _status, value); }
    public Brush KolorStatusu { get => _kolorStatusu; set => SetField(ref _kolorStatusu, value); }
    public string TekstPrzycisku { get => _tekstPrzycisku; set => SetField(ref _tekstPrzycisku, value); }
    public Brush KolorPrzycisku { get => _kolorPrzycisku; set => SetField(ref _kolorPrzycisku, value); }
    public bool CzyMoznaWybrac { get => _czyMoznaWybrac; set => SetField(ref _czyMoznaWybrac, value); }

    /// <summary>
    /// From here on, properties are plain auto-properties without notification, so a bound view
    /// will not see them change.
    /// </summary>
    public bool IsReady { get; set; }
    public bool IsReconnecting { get; set; }
    public bool IsRemoving { get; set; }
    public bool IsRemoved { get; set; }
    public bool RegistrationCompleted { get; set; }
    public bool WebRtcStarting { get; set; }
    public bool WebRtcConnected { get; set; }
    public WebRtcPeer? WebRtcPeer { get; set; }
    // The last states the peer reported, shown when the student is selected.
    public string StanPolaczenia { get; set; } = "WebRTC: oczekiwanie";

    /// <summary>
    /// Starts as an empty list, so it is never null unless a caller assigns null.
    /// </summary>
    public List<MonitorUcznia> Monitory { get; set; } = [];
    public MonitorUcznia? WybranyMonitor { get; set; }
    public bool ScreenShareRequested { get; set; }
    public bool ScreenShareStopping { get; set; }
    public bool ScreenSharing { get; set; }
    public string CaptureMonitorName { get; set; } = "";
    public int CaptureWidth { get; set; }
    public int CaptureHeight { get; set; }
    public double CaptureFps { get; set; }
    public long CaptureDeliveredFrames { get; set; }
    public long CaptureThrottledFrames { get; set; }

    /// <summary>
    /// Starts at "auto" until a different preference is set.
    /// </summary>
    public string QualityPreference { get; set; } = "auto";
    public bool QualityPreferencePending { get; set; }
    public int QualityPreferenceGeneration { get; set; }
    public bool MakeCodePulseEnabled { get; set; }
    public int MakeCodePulseOffMs { get; set; }
    public bool MakeCodePulsePending { get; set; }
    public string? MakeCodePulseMessage { get; set; }
    public int MakeCodeCommandGeneration { get; set; }
    public bool MakeCodeRememberedEnabled { get; set; }
    public int MakeCodeRememberedOffMs { get; set; }
    public bool MakeCodeRestoreAttemptedForCurrentShare { get; set; }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Strings compare by value, so assigning the same text again raises no event and causes no
        // needless re-render.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // CallerMemberName supplies the calling property's name, for example "Status", so only
        // that binding refreshes.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
