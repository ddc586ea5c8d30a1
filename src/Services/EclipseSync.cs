/*
 * Receives progress and config pushes that arrive as system chat messages containing ";mac", opens
 * them with a shared key and hands them to EclipseStoreAdapter. Tick sends registration probes
 * asking the server to start pushing. It waits for MessageService readiness, the cutover hold and,
 * when enabled, the link's server answer, then sends up to three probes, and re-arms once received
 * progress goes stale. TryHandle filters incoming chat and passes opened payloads to Decode, which
 * records Latest or Config. Tick does nothing while EclipsePresent is true.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using PrivaFen.Config;
using PrivaFen.Utils;
using ProjectM.Network;
using Unity.Entities;

namespace PrivaFen.Services;

// Consumes the `;mac` messages Bloodcraft pushes to Eclipse clients.
// Chat stays the fallback; this is inert while Eclipse itself is
// installed.
internal static class EclipseSync
{
    private const string EclipseGuid = "io.modauthor.Eclipse";
    /// <summary>
    /// Cached after the first successful load. Failures are not cached, so each later call to Key
    /// tries again.
    /// </summary>
    private static byte[] _key;
    private static bool? _eclipsePresent;
    /// <summary>
    /// MinValue means "not yet ready". The first tick on which every gate passes sets it and
    /// schedules the first attempt from it.
    /// </summary>
    private static DateTime _readySince = DateTime.MinValue;
    private static DateTime _nextAttempt = DateTime.MinValue;
    private static int _attempts;
    /// <summary>
    /// The first attempt comes 3 to 7 seconds after readiness, which is 3 plus up to 4 seconds of
    /// jitter. Later attempts come 30 to 35 seconds apart, with at most three in all.
    /// </summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(30);
    private const double FirstRegisterDelaySeconds = 3;
    private const double FirstRegisterJitterSeconds = 4;
    private const int MaxAttempts = 3;

    internal static EclipseProgress Latest { get; private set; }
    internal static EclipseConfig Config { get; private set; }
    /// <summary>
    /// Every parsed progress push replaces Latest, duplicates included, so a steady stream keeps
    /// this true. More than 15 seconds of silence makes Tick treat the progress as stale.
    /// </summary>
    internal static bool Receiving =>
        Latest != null && (DateTime.Now - Latest.ReceivedAt).TotalSeconds < 15;

    // True while Bloodcraft can still answer: no push received yet and
    // registration attempts remain (or Eclipse itself is installed).
    internal static bool AwaitingFirstPush =>
        Settings.EclipseSyncEnabled && Latest == null
        && (EclipsePresent || _attempts < MaxAttempts);

    internal static bool EclipsePresent
    {
        get
        {
            // The plugin set does not change during the session, so the
            // first read settles it.
            return _eclipsePresent ??= IL2CPPChainloader.Instance.Plugins.ContainsKey(EclipseGuid);
        }
    }

    /// <summary>
    /// _key and _eclipsePresent are not cleared, so both keep their cached values across resets.
    /// </summary>
    internal static void Reset()
    {
        QualeniaCutover.Reset();
        Latest = null;
        Config = null;
        _lastAppliedPayload = null;
        _readySince = DateTime.MinValue;
        _nextAttempt = DateTime.MinValue;
        _attempts = 0;
    }

    internal static void Tick()
    {
        // When EclipsePresent is true, Tick never registers.
        if (!Settings.EclipseSyncEnabled || EclipsePresent)
            return;
        if (Latest != null)
        {
            if (Receiving)
                return;
            // Progress went stale (dropped wire, server restart): hand
            // chat back as the source and re-arm for a later
            // registration instead of reading stale numbers forever.
            LogUtils.LogInfo("Eclipse sync: progress became stale; falling back to chat and scheduling re-registration");
            // Clearing Latest makes AwaitingFirstPush true again while TryHandle keeps accepting
            // pushes.
            Latest = null;
            _lastAppliedPayload = null;
            _readySince = DateTime.MinValue;
            _attempts = 0;
        }
        // Each gate below also clears _readySince. The first-attempt delay therefore restarts from
        // the moment all conditions next hold.
        if (!MessageService.IsReady)
        {
            // Not confirmed yet; drop any stale readiness anchor.
            _readySince = DateTime.MinValue;
            return;
        }
        if (QualeniaCutover.HoldEclipse())
        {
            _readySince = DateTime.MinValue;
            return;
        }
        // With the link enabled, registration waits until the server
        // answered it.
        if (Settings.UseQualeniaLink && !QualeniaLink.ServerAnswered)
        {
            _readySince = DateTime.MinValue;
            return;
        }
        var now = DateTime.Now;
        if (_readySince == DateTime.MinValue)
        {
            _readySince = now;
            _nextAttempt = now.AddSeconds(FirstRegisterDelaySeconds + Random.Shared.NextDouble() * FirstRegisterJitterSeconds);
        }
        // Once three attempts have been made, nothing more is sent until Reset or a stale fallback
        // zeroes _attempts.
        if (now < _nextAttempt || _attempts >= MaxAttempts)
            return;
        var key = Key();
        if (key == null)
        {
            // Without a key no probe can be built. Jumping straight to the limit stops further
            // attempts and makes AwaitingFirstPush false unless EclipsePresent is true.
            _attempts = MaxAttempts;
            return;
        }
        // The registration carries the local user's platform id.
        ulong steamId = MessageService.LocalUser.Read<User>().PlatformId;
        MessageService.EnqueueProbe(EclipseProtocol.BuildRegistration(key, steamId));
        _attempts++;
        _nextAttempt = now + RetryEvery + TimeSpan.FromSeconds(Random.Shared.NextDouble() * 5);
        LogUtils.LogInfo($"Eclipse sync: registration sent (attempt {_attempts}/{MaxAttempts})");
    }

    /// <summary>
    /// Returns true only when the message was opened and decoded. For any other message it returns
    /// false so the usual chat handling takes it. The cheap Contains check runs before the key is
    /// loaded.
    /// </summary>
    internal static bool TryHandle(Entity entity, ChatMessageServerEvent chat)
    {
        if (!Settings.EclipseSyncEnabled || chat.MessageType != ServerChatMessageType.System)
            return false;
        string text = chat.MessageText.Value;
        if (text == null || !text.Contains(";mac"))
            return false;
        var key = Key();
        if (key == null || !EclipseProtocol.TryOpen(key, text, out var type, out string payload))
            return false;
        Decode(type, payload);
        // The message entity is destroyed only when EclipsePresent is false. With the plugin
        // installed, the entity is left in place.
        if (!EclipsePresent)
            Plugin.EntityManager.DestroyEntity(entity);
        return true;
    }

    // Identical progress payloads are applied only once.
    private static string _lastAppliedPayload;

    /// <summary>
    /// A payload whose type is unknown or that fails to parse is dropped without any log.
    /// </summary>
    private static void Decode(EclipseProtocol.EventType type, string payload)
    {
        if (type == EclipseProtocol.EventType.ProgressToClient
            && EclipseProtocol.TryParseProgress(payload, out var progress))
        {
            if (Latest == null)
                LogUtils.LogInfo("Eclipse sync: receiving progress from Bloodcraft");
            // Latest is replaced before the duplicate check so that ReceivedAt keeps Receiving
            // true even when the store is not touched.
            Latest = progress;
            if (payload != _lastAppliedPayload)
            {
                _lastAppliedPayload = payload;
                EclipseStoreAdapter.Apply(progress);
            }
        }
        else if (type == EclipseProtocol.EventType.ConfigsToClient
                 && EclipseProtocol.TryParseConfig(payload, out var config))
        {
            Config = config;
            // Let the next progress push be applied again.
            _lastAppliedPayload = null;
            EclipseStoreAdapter.Apply(config);
            LogUtils.LogInfo("Eclipse sync: server configuration received");
        }
    }

    // The key is read from an embedded resource.
    private static byte[] Key()
    {
        // Returns the cached key when one is already loaded.
        if (_key != null)
            return _key;
        try
        {
            var assembly = typeof(EclipseSync).Assembly;
            using var stream = assembly.GetManifestResourceStream("PrivaFen.Resources.secrets.json");
            if (stream == null)
            {
                LogUtils.LogError("Eclipse sync: embedded secrets.json missing");
                return null;
            }
            string text = new StreamReader(stream).ReadToEnd();
            // Extracts the field's first quoted string value straight from the JSON text with a
            // regular expression, without a JSON parser.
            var match = Regex.Match(text, "\"NEW_SHARED_KEY\"\\s*:\\s*\"([^\"]+)\"");
            if (!match.Success)
            {
                LogUtils.LogError("Eclipse sync: NEW_SHARED_KEY not found");
                return null;
            }
            // A value that is not valid Base64 throws a FormatException, which the catch below
            // turns into a logged null.
            _key = Convert.FromBase64String(match.Groups[1].Value);
            return _key;
        }
        catch (Exception ex)
        {
            LogUtils.LogError("Eclipse sync: key load failed: " + ex.Message);
            return null;
        }
    }
}
