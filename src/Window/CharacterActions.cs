using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using PrivaFen.Kit;
using PrivaFen.Services;
using UnityEngine;

namespace PrivaFen.Window;

/// <summary>
/// The Character window's way of doing things: over the Qualenia link and, only
/// where the person has chosen it, over chat.
/// </summary>
internal static class CharacterActions
{
    /// <summary>The section the acting page belongs to.</summary>
    internal static string Section { get; private set; } = "char";
    internal static event Action Changed;
    /// <summary>(key, status, code, data) once a request that was ours has been
    /// answered. Present on every outcome.</summary>
    internal static event Action<string, string, string, Dictionary<string, object>> Answered;
    internal static string Status { get; private set; }

    private const float ChatWatchSeconds = 10f;

    private static ConfigEntry<FallbackActions> _fallback;
    private static float _chatSentAt = -1f;
    private static string _pendingId, _pendingKey;
    private static bool _hooked;

    /// <summary>Must run in Load, before anything reads the binding.</summary>
    internal static void Bind(ConfigFile cfg)
    {
        // ??= keeps the first entry if Bind runs again.
        _fallback ??= cfg.Bind("QualeniaWindow", "FallbackActions", FallbackActions.Chat,
            "What the Character window's buttons do when the Qualenia link is not serving it. Chat sends the plain chat command and the Eclipse feed shows the result; ReadOnly hides the buttons.");
        // Handlers are attached once, however often Bind is called.
        if (_hooked)
        {
            return;
        }
        _hooked = true;
        QualeniaLink.ActOutcome += OnOutcome;
        QualeniaLink.Outcome += OnSetOutcome;
        QualeniaStore.Eclipse.Changed += (string s) => OnEclipse(s);
        KitHost.Tick += WatchChat;
        QualeniaStore.Changed += (string s) =>
        {
            if (s == "link")
            {
                OnLinkChanged();
            }
        };
    }

    // --- The choice ---------------------------------------------------

    internal static FallbackActions Fallback
    {
        // Chat is used until Bind has run.
        get => _fallback?.Value ?? FallbackActions.Chat;
        set
        {
            // Nothing changes when unbound or already set. Otherwise the status is raised again so
            // listeners redraw for the new mode.
            if (_fallback == null || _fallback.Value == value)
            {
                return;
            }
            _fallback.Value = value;
            SetStatus(Status);
            TopBar.Refresh();
        }
    }

    /// <summary>Which section this window's buttons are talking to; null means
    /// the default one.</summary>
    internal static void ServeFrom(string section)
    {
        if (section == Section)
        {
            return;
        }
        // Switching sections drops any status left from the previous one.
        Section = section ?? "char";
        SetStatus(null);
    }

    internal static bool OnLink => QualeniaStore.Live(Section);

    internal static ActionMode Mode
    {
        get
        {
            // Reconnecting is shown as paused over the last snapshot.
            if (QualeniaStore.State == QualeniaLinkState.Reconnecting && OnLink)
            {
                return ActionMode.Paused;
            }
            if (QualeniaStore.State == QualeniaLinkState.Live && OnLink)
            {
                return ActionMode.Act;
            }
            if (Fallback != FallbackActions.Chat || QualeniaStore.Eclipse.Config == null)
            {
                return ActionMode.Hidden;
            }
            return ActionMode.Chat;
        }
    }

    // --- Doing it -----------------------------------------------------

    /// <summary>One thing in flight at a time, on both routes.</summary>
    internal static bool Busy => _pendingId != null || _chatSentAt >= 0f;
    internal static string PendingKey => _pendingKey;

    /// <summary>Sends one action: over the link as the act with its args, or in
    /// chat mode as the plain chat command.</summary>
    internal static bool Send(string key, string act, Dictionary<string, object> args, string chat, string doing)
    {
        if (Busy)
        {
            return false;
        }
        switch (Mode)
        {
            case ActionMode.Act:
                // A null id means the server does not offer the act, and nothing is left pending.
                var id = QualeniaLink.ActId(act, args);
                if (id == null)
                {
                    SetStatus("The server does not offer that here.");
                    return false;
                }
                _pendingId = id;
                _pendingKey = key;
                SetStatus(doing + "…");
                return true;
            case ActionMode.Chat:
                // An action without a chat command is not sent in chat mode.
                if (chat == null)
                {
                    break;
                }
                MessageService.EnqueueMessage(chat);
                _chatSentAt = Time.unscaledTime;
                _pendingKey = key;
                SetStatus("Sent " + chat + " · waiting for update…");
                return true;
        }
        return false;
    }

    /// <summary>Whether an action with this name could be offered at all right now.
    /// Over the link the server decides; in chat mode it needs a chat command;
    /// while paused it stays offered.</summary>
    internal static bool Offered(string act, bool chatHasCommand)
        => Mode switch
        {
            ActionMode.Act => QualeniaLink.OffersAct(act),
            ActionMode.Chat => chatHasCommand,
            ActionMode.Paused => true,
            _ => false,
        };

    private static void OnOutcome(string id, string action, string status, string code, Dictionary<string, object> data)
    {
        if (id == null || id != _pendingId)
        {
            return;
        }
        // Pending state is cleared before Answered is raised, so Busy is already false and a
        // handler may send the next action.
        var key = _pendingKey;
        _pendingId = null;
        _pendingKey = null;
        SetStatus(status == "ok" ? "Done."
            : status == "unknown" ? "No answer from the server. Check the page before trying again."
            : Capitalise(ActRefusals.Text(code)) + ".");
        // A failing handler is logged, so the cleared state and the status remain in place.
        try
        {
            Answered?.Invoke(key, status, code, data);
        }
        catch (Exception ex)
        {
            KitLog.Warn("action answer handler failed: " + ex.Message);
        }
    }

    private static void OnSetOutcome(string key, string status, string code)
    {
        // Successful switch changes stay silent, and unknown keys leave the status alone.
        if (status == "ok")
        {
            return;
        }
        var what = key switch
        {
            "shiftLock" => "the Shift spell",
            "exoTaunt" => "Exo form's Taunt",
            "shroud" => "Permashroud",
            _ => null,
        };
        if (what == null)
        {
            return;
        }
        SetStatus(status == "unknown" ? $"No answer from the server about {what}. Check the switch before trying again."
            : char.ToUpperInvariant(what[0]) + what[1..] + ": " + ActRefusals.Text(code) + ".");
    }

    /// <summary>Chat's proof is the feed: an update to the character section ends
    /// the wait.</summary>
    private static void OnEclipse(string section)
    {
        // Only a character-section update ends the chat wait, whatever section the window serves.
        if (_chatSentAt < 0f || section != "char")
        {
            return;
        }
        _chatSentAt = -1f;
        _pendingKey = null;
        SetStatus("Updated.");
    }

    private static void WatchChat()
    {
        // After ten seconds without that update the wait ends. For example, a command sent at 100
        // s times out at 110 s.
        if (_chatSentAt < 0f || Time.unscaledTime - _chatSentAt < ChatWatchSeconds)
        {
            return;
        }
        _chatSentAt = -1f;
        _pendingKey = null;
        SetStatus("No update seen. Check chat before trying again.");
    }

    /// <summary>Runs when the link changes; a request still waiting once the link
    /// is no longer live is given up.</summary>
    internal static void OnLinkChanged()
    {
        // A Reconnecting state also counts as not live, so a waiting link request is dropped.
        if (_pendingId == null || QualeniaStore.State == QualeniaLinkState.Live)
        {
            return;
        }
        _pendingId = null;
        _pendingKey = null;
        SetStatus("Connection lost before the server answered. Check the page before trying again.");
    }

    internal static void Say(string s) => SetStatus(s);

    private static void SetStatus(string s)
    {
        Status = s;
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            KitLog.Warn("action status redraw failed: " + ex.Message);
        }
    }

    private static string Capitalise(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
