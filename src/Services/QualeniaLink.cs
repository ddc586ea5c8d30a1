using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PrivaFen.Config;
using PrivaFen.Utils;
using ProjectM.Network;
using Unity.Entities;

namespace PrivaFen.Services;

internal enum QualeniaLinkState
{
    /// <summary>The link is turned off, or no session is ready for it yet.</summary>
    Off,
    /// <summary>The hello line is out in chat; the server's answer with a token is awaited.</summary>
    Hello,
    Connecting,
    Live,
    /// <summary>The gate dropped or refused a connect; the held sections stay readable meanwhile.</summary>
    Reconnecting,
    /// <summary>Given up for this session: no hello command, no answer, or the gate refused the token.</summary>
    Unavailable
}

/// <summary>
/// The owner of the link: the hello over chat, the WebSocket session with its protocol client, the
/// sections fed to the store, and the reconnects paced by <see cref="QualeniaRetryPolicy"/>.
/// Single-threaded: the socket's lines are posted to a queue and drained in <see cref="Tick"/>.
/// </summary>
internal static class QualeniaLink
{
    const string TokenPrefix = "qualenia:token ";
    static readonly TimeSpan HelloWait = TimeSpan.FromSeconds(5);

    static QualeniaSocket _socket;
    static readonly ConcurrentQueue<string> _posted = new();
    static string _token;
    static int _hellos;
    static DateTime _helloAt;
    static DateTime _retryAt = DateTime.MaxValue;
    static int _failures, _attempts;
    static string _status = "off";

    internal static QualeniaLinkState State { get; private set; }

    /// <summary>When the live link was lost; MinValue while live or before it ever was.</summary>
    internal static DateTime LiveLostAt { get; private set; } = DateTime.MinValue;

    /// <summary>The hello is settled: the server answered it, or the hellos ran out unanswered.</summary>
    internal static bool ServerAnswered { get; private set; }

    internal static bool Connected => State == QualeniaLinkState.Live;

    internal static string Status => _status;

    /// <summary>This session's protocol client, kept across reconnects; null before the first token.</summary>
    internal static QualeniaProtocolClient Protocol { get; private set; }

    internal static event Action Changed;

    /// <summary>A set's key, its status and code.</summary>
    internal static event Action<string, string, string> Outcome;

    /// <summary>An act's id, action, status, code and result data.</summary>
    internal static event Action<string, string, string, string, Dictionary<string, object>> ActOutcome;

    static void SetState(QualeniaLinkState state, string status)
    {
        if (State == QualeniaLinkState.Live && state != QualeniaLinkState.Live) LiveLostAt = DateTime.Now;
        if (state == QualeniaLinkState.Live) LiveLostAt = DateTime.MinValue;
        var changed = state != State || status != _status;
        State = state;
        _status = status;
        if (!changed) return;
        LogUtils.LogInfo($"[QualeniaLink] {status}");
        QualeniaStore.OnLinkChanged();
        Changed?.Invoke();
    }

    internal static void Tick()
    {
        if (!Settings.UseQualeniaLink) return;
        var now = DateTime.Now;
        switch (State)
        {
            case QualeniaLinkState.Off:
                if (!MessageService.IsReady) return;
                QualeniaStore.Prefetch(QualeniaTrust.CacheKey, QualeniaTrust.OldCacheKey);
                SendHello(now);
                return;
            case QualeniaLinkState.Hello:
                if (now - _helloAt < HelloWait) return;
                if (_hellos < QualeniaRetryPolicy.MaxUnansweredHellos) { SendHello(now); return; }
                ServerAnswered = true;
                SetState(QualeniaLinkState.Unavailable, "no answer from the server; using chat");
                return;
        }
        while (_posted.TryDequeue(out var line)) OnPosted(line);
        if (State == QualeniaLinkState.Reconnecting && now >= _retryAt) Open();
        if (Protocol != null && _socket != null) SendAll(Protocol.Tick());
    }

    static void SendHello(DateTime now)
    {
        _hellos++;
        _helloAt = now;
        MessageService.EnqueueMessage(QualeniaRetryPolicy.HelloLine);
        SetState(QualeniaLinkState.Hello, $"saying hello ({_hellos}/{QualeniaRetryPolicy.MaxUnansweredHellos})");
    }

    /// <summary>The server's answer to the hello: a token, or the command missing. True when consumed.</summary>
    internal static bool TryHandle(Entity entity, ChatMessageServerEvent chat)
    {
        if (State != QualeniaLinkState.Hello || chat.MessageType != ServerChatMessageType.System) return false;
        var text = chat.MessageText.Value;
        if (QualeniaRetryPolicy.IsVcfUnmatchedHello(text))
        {
            ServerAnswered = true;
            SetState(QualeniaLinkState.Unavailable, "this server has no link; using chat");
        }
        else if (text != null && text.StartsWith(TokenPrefix, StringComparison.Ordinal))
        {
            ServerAnswered = true;
            _token = text.Substring(TokenPrefix.Length).Trim();
            Open();
        }
        else return false;
        Plugin.EntityManager.DestroyEntity(entity);
        return true;
    }

    static void Open()
    {
        _retryAt = DateTime.MaxValue;
        _attempts++;
        if (Protocol == null)
        {
            var host = QualeniaTrust.CacheKey;
            Protocol = new QualeniaProtocolClient("PrivaFen", "VRising", () => DateTime.Now, "pf");
            Protocol.LoadCached = section => QualeniaStore.LoadCached(host, section);
            Protocol.SaveCached = (section, crev, data) => QualeniaStore.SaveCached(host, section, crev, data);
            Protocol.SectionChanged += OnSectionChanged;
            Protocol.EpochChanged += QualeniaStore.OnEpochChanged;
            Protocol.SetOutcome += OnSetOutcome;
            Protocol.ActOutcome += (id, action, status, code, data) => ActOutcome?.Invoke(id, action, status, code, data);
        }
        var address = Settings.LinkAddress;
        var endpoints = string.IsNullOrWhiteSpace(address) ? QualeniaTrust.Endpoints : new[] { new Uri(address.Trim()) };
        var socket = new QualeniaSocket(endpoints, _token, _posted.Enqueue);
        _socket = socket;
        socket.Start();
        socket.Send(Protocol.Hello());
        SetState(State == QualeniaLinkState.Reconnecting ? QualeniaLinkState.Reconnecting : QualeniaLinkState.Connecting,
            $"connecting to {endpoints[0].Host}");
    }

    static void OnPosted(string line)
    {
        if (line.StartsWith("msg:", StringComparison.Ordinal))
        {
            if (Protocol == null || !QualeniaJson.TryParseObject(line.Substring(4), out var m)) return;
            SendAll(Protocol.Handle(m));
            if (Protocol.Ready && State != QualeniaLinkState.Live)
            {
                _failures = 0;
                SetState(QualeniaLinkState.Live, "live");
            }
            FlushNotes();
        }
        else if (line.StartsWith("down:", StringComparison.Ordinal))
        {
            OnDown(line.Substring(5));
        }
        else if (Settings.PerfLog || line.StartsWith("note:connected", StringComparison.Ordinal))
        {
            LogUtils.LogInfo("[QualeniaLink] " + line.Substring(line.IndexOf(':') + 1));
        }
    }

    /// <summary>"status|connected|outcome" from the socket: the session is over; retry or stop.</summary>
    static void OnDown(string report)
    {
        var parts = report.Split('|', 3);
        int? status = int.TryParse(parts[0], out var s) ? s : null;
        var wasConnected = parts.Length > 1 && parts[1] == "1";
        _socket = null;
        Protocol?.MarkDisconnected();
        FlushNotes();
        var reason = QualeniaRetryPolicy.Classify(status, wasConnected);
        _failures++;
        var delay = QualeniaRetryPolicy.NextDelay(reason, _failures, _attempts, () => Random.Shared.NextDouble());
        var outcome = parts.Length > 2 ? parts[2] : "";
        if (delay == null)
        {
            SetState(QualeniaLinkState.Unavailable, reason == QualeniaRetryPolicy.Reason.Refused
                ? "refused by the server; using chat" : "gave up reconnecting; using chat");
            LogUtils.LogWarning($"[QualeniaLink] stopped after {_attempts} attempt(s): {outcome}");
            return;
        }
        _retryAt = DateTime.Now + delay.Value;
        SetState(QualeniaLinkState.Reconnecting, $"reconnecting in {delay.Value.TotalSeconds:F0} s");
        LogUtils.LogInfo($"[QualeniaLink] link down ({outcome}); retry {_failures} in {delay.Value.TotalSeconds:F0} s");
    }

    static void OnSectionChanged(string name)
    {
        QualeniaStore.OnSection(Protocol, name);
        if (name == "prefs") Changed?.Invoke();
    }

    static void OnSetOutcome(string key, string status, string code)
    {
        Outcome?.Invoke(key, status, code);
        Changed?.Invoke();
    }

    static void FlushNotes()
    {
        if (Protocol == null) return;
        foreach (var note in Protocol.Notes) LogUtils.LogInfo("[QualeniaLink] " + note);
        Protocol.Notes.Clear();
    }

    static void Send(string message)
    {
        if (message != null) _socket?.Send(message);
    }

    static void SendAll(List<string> messages)
    {
        foreach (var m in messages) Send(m);
    }

    internal static bool OffersAct(string action) => Connected && Protocol.OffersAct(action);

    internal static bool Offers(string section) => Connected && Protocol.Offers(section);

    internal static bool Unavailable(string section) => Protocol?.Unavailable.Contains(section) ?? false;

    /// <summary>Sends the act when the link offers it; true when sent.</summary>
    internal static bool Act(string action, Dictionary<string, object> args) => ActId(action, args) != null;

    /// <summary>The id of the act sent, or null when it was not sent.</summary>
    internal static string ActId(string action, Dictionary<string, object> args)
    {
        if (!Connected) return null;
        Send(Protocol.Act(action, args));
        return Protocol.LastActId;
    }

    /// <summary>Asks for a pull section; true when a get went out.</summary>
    internal static bool Pull(string section)
    {
        if (!Connected) return false;
        var sent = Protocol.Pull(section);
        SendAll(sent);
        return sent.Count > 0;
    }

    internal static QualeniaProtocolClient Acquire(string section)
    {
        if (Protocol == null) return null;
        SendAll(Protocol.Acquire(section));
        return Protocol;
    }

    internal static void Release(string section) => Protocol?.Release(section);

    internal static bool TryGetPref(string key, out bool value)
    {
        value = false;
        if (Protocol == null || !Protocol.Sections.TryGetValue("prefs", out var prefs)
            || !prefs.Data.TryGetValue(key, out var v) || v is not bool b) return false;
        value = b;
        return true;
    }

    internal static bool IsPrefPending(string key) => Protocol?.IsPending("prefs", key) ?? false;

    internal static void SetPref(string key, bool value)
    {
        if (!Connected) return;
        Send(Protocol.Set("prefs", key, value));
        Changed?.Invoke();
    }

    /// <summary>The setting was turned on or off: off closes the link and keeps the chat feed's data.</summary>
    internal static void OnToggled()
    {
        Reset(!Settings.UseQualeniaLink);
    }

    /// <summary>Closes the link and forgets the session; the next Tick starts over with a hello.</summary>
    internal static void Reset(bool keepEclipse)
    {
        _socket?.Close();
        _socket = null;
        while (_posted.TryDequeue(out _)) { }
        if (Protocol != null) Protocol.SectionChanged -= OnSectionChanged;
        Protocol = null;
        _token = null;
        _hellos = _failures = _attempts = 0;
        _retryAt = DateTime.MaxValue;
        ServerAnswered = false;
        LiveLostAt = DateTime.MinValue;
        QualeniaStore.Reset(keepEclipse);
        SetState(QualeniaLinkState.Off, Settings.UseQualeniaLink ? "not connected" : "off");
    }

    /// <summary>The game is quitting: the close frame goes out before the process ends.</summary>
    internal static void CloseForQuit()
    {
        _socket?.CloseAndWait(TimeSpan.FromSeconds(2));
        _socket = null;
    }
}
