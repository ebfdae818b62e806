/*
 * Gives C# a handle on one connection that lives in a page loaded into a WebView2. CreateAsync
 * waits for the view's single page load, registers the peer in a static id map and subscribes to
 * the SignalClient. Signals from the server are posted to the page. Messages from the page are
 * routed by their "id" to OnPage, which forwards outgoing signals to the server, tracks whether
 * each channel is open and raises the events. Start, Send and Dispose post "start", "send" and
 * "close" with the peer id.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PomocZdalna.Diagnostics;

namespace PomocZdalna.Nauczyciel;

/// <summary>
/// The C# side of one RTCPeerConnection kept by WebRtc/nauczyciel.html in a WebView2. Messages to
/// the page carry "op" and the peer id; the page answers with "kind" and the same id.
/// </summary>
internal sealed class WebRtcPeer : IAsyncDisposable {
    private const string Host = "nauczyciel.asysta";
    /// <summary>
    /// The page is loaded once per view, and the one load is shared by every peer of that view.
    /// </summary>
    private static readonly ConditionalWeakTable<WebView2, Task> Pages = new();
    /// <summary>
    /// Live peers by id. Only touched on the UI thread.
    /// </summary>
    private static readonly Dictionary<string, WebRtcPeer> Peers = new();
    private readonly WebView2 View;
    private readonly SignalClient Signal;
    /// <summary>
    /// Set once by DisposeAsync. OnSignal checks it on the UI thread, so a signal queued just
    /// before disposal is not posted after "close".
    /// </summary>
    private bool Closed;

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. This value is the key in Peers and the
    /// id in every message exchanged with the page.
    /// </summary>
    internal string Id { get; } = Guid.NewGuid().ToString("N");
    internal bool IsControlChannelOpen { get; private set; }
    internal bool IsRealtimeChannelOpen { get; private set; }
    internal event Action<WebRtcStateInfo>? StateChanged;
    internal event Action<WebRtcChannelStateInfo>? ChannelStateChanged;
    internal event Action<WebRtcMessageInfo>? MessageReceived;

    private WebRtcPeer(WebView2 view, SignalClient signal) { View = view; Signal = signal; }

    internal static async Task<WebRtcPeer> CreateAsync(WebView2 view, SignalClient signal) {
        // GetValue calls LoadPageAsync only for a view without an entry, so later peers await the
        // same task. A load that threw stays cached as a faulted task, and every later CreateAsync
        // on that view rethrows it.
        await Pages.GetValue(view, LoadPageAsync);
        var peer = new WebRtcPeer(view, signal);
        // Peers is touched only on the UI thread, so CreateAsync is meant to run on the view's UI
        // thread.
        Peers[peer.Id] = peer;
        signal.SignalReceived += peer.OnSignal;
        AppLogger.Info("webrtc", "Utworzono połączenie WebRTC.", new { peer.Id, signal.SessionId });
        return peer;
    }

    private static async Task LoadPageAsync(WebView2 view) {
        await view.EnsureCoreWebView2Async();
        var web = view.CoreWebView2;
        // Deny blocks pages of other origins from loading these files, even as script or image
        // sources. Only pages on this host can reach the folder.
        web.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppContext.BaseDirectory, "WebRtc"),
                                              CoreWebView2HostResourceAccessKind.Deny);
        // One handler per view serves all its peers. A message whose id is not in Peers, for
        // example that of a disposed peer, is dropped.
        web.WebMessageReceived += (_, e) => {
            var message = JsonSerializer.Deserialize<JsonElement>(e.WebMessageAsJson);
            if (Peers.TryGetValue(Read(message, "id"), out var peer)) peer.OnPage(message);
        };
        var loaded = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();
        // TrySetResult is used because NavigationCompleted fires again on any later navigation.
        // Only the first result completes the task.
        web.NavigationCompleted += (_, e) => loaded.TrySetResult(e);
        web.Navigate($"https://{Host}/nauczyciel.html");
        var navigation = await loaded.Task;
        // Throwing here faults the task cached in Pages for this view.
        if (!navigation.IsSuccess) {
            AppLogger.Warning("webrtc", "Nie udało się wczytać strony WebRTC.", new { Blad = navigation.WebErrorStatus.ToString() });
            throw new InvalidOperationException("Nie udało się wczytać strony WebRTC.");
        }
        AppLogger.Info("webrtc", "Wczytano stronę WebRTC.", new { web.Environment.BrowserVersionString });
    }

    /// <summary>
    /// A missing property or a non-string value gives "" instead of throwing. An unknown id or kind
    /// therefore just matches nothing.
    /// </summary>
    private static string Read(JsonElement message, string name) =>
        message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Dispatcher.InvokeAsync moves the post to the view's UI thread, which WebView2 requires,
    /// whichever thread raised the signal.
    /// </summary>
    private void OnSignal(JsonElement data) =>
        View.Dispatcher.InvokeAsync(() => { if (!Closed) Post(new { op = "signal", id = Id, data }); });

    private void OnPage(JsonElement message) {
        switch (Read(message, "kind")) {
            case "signal":
                // Discarded on purpose: ForwardSignalAsync catches and logs its own failures, so
                // nothing goes unobserved.
                _ = ForwardSignalAsync(message.GetProperty("data"));
                break;
            case "state":
                var state = new WebRtcStateInfo(Read(message, "connectionState"), Read(message, "iceConnectionState"),
                                                Read(message, "signalingState"));
                AppLogger.Info("webrtc", "Stan połączenia WebRTC.", new { Id, state.ConnectionState, state.IceConnectionState, state.SignalingState });
                StateChanged?.Invoke(state);
                break;
            case "channel":
                var channel = new WebRtcChannelStateInfo(Read(message, "channel"), Read(message, "state"));
                // Any channel name other than "control" updates the realtime flag. A flag is true
                // only while the reported state is exactly "open".
                if (channel.Channel == "control") IsControlChannelOpen = channel.State == "open";
                else IsRealtimeChannelOpen = channel.State == "open";
                AppLogger.Info("webrtc", "Stan kanału WebRTC.", new { Id, channel.Channel, channel.State });
                ChannelStateChanged?.Invoke(channel);
                break;
            case "message":
                MessageReceived?.Invoke(new WebRtcMessageInfo(Read(message, "channel"), Read(message, "message")));
                break;
            case "error":
                AppLogger.Warning("webrtc", "Błąd strony WebRTC.", new { Id, Blad = Read(message, "message") });
                break;
        }
    }

    private async Task ForwardSignalAsync(JsonElement data) {
        try { await Signal.SendSignalAsync(data); }
        catch (Exception ex) { AppLogger.Warning("webrtc", "Nie udało się wysłać sygnału WebRTC.", new { Id, Typ = ex.GetType().Name }); }
    }

    private void Post(object message) => View.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));

    internal Task StartAsync() => Start(false);

    internal Task RestartAsync() => Start(true);

    /// <summary>
    /// The page closes any earlier connection of this id and offers on a new one, so both channels
    /// count as closed until the new ones open.
    /// </summary>
    private Task Start(bool restart) {
        // Both flags are cleared before posting, so a send right after Start fails until the page
        // reports "open" again.
        IsControlChannelOpen = IsRealtimeChannelOpen = false;
        AppLogger.Info("webrtc", restart ? "Ponowne negocjowanie WebRTC." : "Start negocjacji WebRTC.", new { Id });
        // IceServersJson is parsed to a JsonElement so it is embedded as JSON rather than as a
        // quoted string.
        Post(new { op = "start", id = Id, iceServers = JsonSerializer.Deserialize<JsonElement>(Signal.IceServersJson) });
        return Task.CompletedTask;
    }

    internal Task SendControlAsync(object message) => SendAsync("control", IsControlChannelOpen, message);

    internal Task SendRealtimeAsync(object message) => SendAsync("realtime", IsRealtimeChannelOpen, message);

    private Task SendAsync(string channel, bool open, object message) {
        // The failure is returned as a faulted task instead of being thrown, so callers see it
        // when they await.
        if (!open) return Task.FromException(new InvalidOperationException($"Kanał {channel} nie jest otwarty."));
        // The message is serialized separately and travels as the string field "text" inside the
        // envelope, so the page receives it as text.
        Post(new { op = "send", id = Id, channel, text = JsonSerializer.Serialize(message) });
        return Task.CompletedTask;
    }

    internal void SetVideoPresentationAllowed(bool allowed, bool keepLastFrame) =>
        Post(new { op = "video", id = Id, allowed, keepLastFrame });

    public ValueTask DisposeAsync() {
        // A second call returns at once, so "close" is posted and logged only once.
        if (Closed) return ValueTask.CompletedTask;
        Closed = true;
        // Unsubscribing first stops new signals from being queued. Signals already queued are
        // dropped by the Closed check in OnSignal.
        Signal.SignalReceived -= OnSignal;
        Peers.Remove(Id);
        IsControlChannelOpen = IsRealtimeChannelOpen = false;
        Post(new { op = "close", id = Id });
        AppLogger.Info("webrtc", "Zamknięto połączenie WebRTC.", new { Id });
        return ValueTask.CompletedTask;
    }
}
