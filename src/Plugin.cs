/*
 * Runs the plugin inside the game client only. Load detects a client from the product name, moves
 * an old config file, builds Settings, and applies each Harmony patch class on its own, so a
 * target that has moved turns off only its own feature. Static fields then track one session at a
 * time. GameDataOnInitialize captures the client world and UIOnInitialize starts the HUD and
 * services. MonitorClientSession, the session-end patch or Unload call EndClientSession, which
 * drops all of it. On a server build Load returns early, so _settings stays null and _ready stays
 * false.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Il2CppInterop.Runtime;
using PrivaFen.Config;
using PrivaFen.Utils;
using Unity.Entities;
using UnityEngine;
using HarmonyLib;
using PrivaFen.Services;
using PrivaFen.Patches;

namespace PrivaFen;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("VRising.exe")]
public sealed class Plugin : BasePlugin
{
  const string PluginGuid = "TorneLix.PrivaFen";
  const string PluginName = "PrivaFen";
  const string PluginVersion = "1.0.1";
  const string OldConfigName = "zalvilia.PrivaFen";

  /// <summary>
  /// Holds only the patch classes that applied; Unload walks this list, so a failed patch is never
  /// unpatched.
  /// </summary>
  readonly List<Harmony> _applied = new();

  static Plugin _self;
  static Settings _settings;
  static World _world;
  static Harmony _fontHarmony;
  /// <summary>
  /// Set only on the client path, after Settings exists; it stays false in the server process.
  /// </summary>
  static bool _ready;
  static bool _clientBuild;
  static bool _uiUp;
  /// <summary>
  /// Re-entry guard: a nested EndClientSession call made while the resets run returns at once
  /// instead of resetting twice.
  /// </summary>
  static bool _endInProgress;
  static bool _worldCaptured;
  /// <summary>
  /// Back to Entity.Null whenever EndClientSession runs.
  /// </summary>
  static Entity _localCharacter = Entity.Null;

  public static Plugin Instance => _self;
  public static Settings Settings => _settings;
  public static bool IsInitialized => _ready;
  public static bool IsClient => _clientBuild;
  public static bool UiStarted => _uiUp;

  /// <summary>Set when the client world comes up, cleared when the session ends.</summary>
  public static bool IsGameDataInitialized
  {
    get => _worldCaptured;
    set => _worldCaptured = value;
  }

  /// <summary>The local character entity; null except in a live session.</summary>
  public static Entity LocalCharacter
  {
    get => _localCharacter;
    set => _localCharacter = value;
  }

  /// <summary>The Harmony instance of the font patch; null when that patch failed.</summary>
  internal static Harmony FontCapturePatchHarmony => _fontHarmony;

  /// <summary>
  /// True while the session holds a live client world. Entity calls throw once
  /// the world is disposed; check this before touching one.
  /// </summary>
  public static bool HasActiveClientWorld
  {
    get
    {
      try
      {
        // Any exception from the IsCreated check counts as no live world instead of reaching the
        // caller.
        return _world != null && _world.IsCreated;
      }
      catch
      {
        return false;
      }
    }
  }

  /// <summary>
  /// Gives null rather than a disposed world, so a caller never holds a world whose IsCreated is
  /// false.
  /// </summary>
  internal static World ClientWorld => HasActiveClientWorld ? _world : null;

  /// <summary>
  /// Take the world's manager if the session is live. False at the main menu
  /// or once the world has been disposed.
  /// </summary>
  public static bool TryGetEntityManager(out EntityManager manager)
  {
    // manager is default on every false return, including when reading EntityManager throws.
    manager = default;
    try
    {
      if (!HasActiveClientWorld)
      {
        return false;
      }

      manager = _world.EntityManager;
      return true;
    }
    catch
    {
      manager = default;
      return false;
    }
  }

  /// <summary>
  /// Throws once the session has ended. Call <see cref="TryGetEntityManager"/>
  /// if that is possible.
  /// </summary>
  public static EntityManager EntityManager =>
    TryGetEntityManager(out EntityManager manager)
      ? manager
      : throw new InvalidOperationException("No active client world");

  public override void Load()
  {
    string productName = Application.productName;
    // Only an exact, case-sensitive match on the server product name turns client mode off; any
    // other name counts as client.
    _clientBuild = !string.Equals(productName, "VRisingServer");
    // Logging is set up before the server check, so the idle message below can still be written.
    LogUtils.Init(Log);
    _self = this;

    if (!_clientBuild)
    {
      LogUtils.LogInfo($"{PluginName} {PluginVersion} only runs on the game client, so it stays idle in {productName}");
      return;
    }

    // Must run before Settings is built, so InitConfig reads the moved values.
    MigrateOldConfig();

    _settings = new Settings().InitConfig();

    // A delegate rather than a copied value, so changing PerfLog later takes effect without a
    // restart.
    QualeniaProtocolClient.LogSnapshots = () => Settings.PerfLog;

    _ready = true;

    // Each TryPatch stands alone: a failure logs and returns null, and the next patch still goes
    // in.
    TryPatch(typeof(SessionEndPatch), "escape-menu session reset");
    TryPatch(typeof(HudVisibilityPatch), "UI canvas");
    // Only the font patch's Harmony is kept apart, as FontCapturePatchHarmony; it stays null if
    // that patch failed.
    _fontHarmony = TryPatch(typeof(FontCapturePatch), "version label");
    TryPatch(typeof(ChatReceivePatch), "chat bridge, Eclipse sync and Qualenia link");
    TryPatch(typeof(SessionStartPatch), "UI initialization");
    TryPatch(typeof(GameplayInputCapturePatch), "input lock");

    // Quitting the game does not pass through the session end, so the link is
    // closed here; otherwise the gate sees a read error on quit.
    try
    {
      Application.quitting += (Action)QualeniaLink.CloseForQuit;
    }
    catch (Exception ex)
    {
      LogUtils.LogWarning($"[QualeniaLink] could not watch for the game quitting ({ex.Message}); the gate will see a read error on quit");
    }

    LogUtils.LogInfo($"Plugin {PluginGuid} v{PluginVersion} is loaded");
  }

  /// <summary>
  /// One-time move from the abandoned GUID's cfg to this one. Runs before the
  /// Settings constructor reads the file, so the old values carry over. A
  /// failed copy is retried next launch; the old file is removed only once the
  /// new one is actually in place.
  /// </summary>
  void MigrateOldConfig()
  {
    // The old file sits in the same config folder as the new one; only the file name differs.
    string oldCfg = System.IO.Path.Combine(Paths.ConfigPath, OldConfigName + ".cfg");
    string newCfg = Config.ConfigFilePath;
    // Skips when there is no old file or the new one already exists, so a finished move never
    // overwrites later edits.
    if (!System.IO.File.Exists(oldCfg) || System.IO.File.Exists(newCfg))
    {
      return; // nothing to move, or already moved
    }

    try
    {
      System.IO.File.Copy(oldCfg, newCfg);
      // Reload makes the already-bound Config pick up the copied values before Settings binds its
      // entries.
      Config.Reload();
    }
    catch (Exception ex)
    {
      // Run on defaults without writing this session, and remove any partial
      // copy so the next launch can retry cleanly.
      Config.SaveOnConfigSet = false;
      try
      {
        System.IO.File.Delete(newCfg);
      }
      catch
      {
        // could not remove; the load-time check rechecks next launch
      }

      LogUtils.LogWarning($"could not move {OldConfigName}.cfg ({ex.Message}); defaults this session, retrying next launch");
      return;
    }

    try
    {
      System.IO.File.Delete(oldCfg);
    }
    catch
    {
      // cosmetic leftover; the load-time check skips it once the new file exists
    }

    LogUtils.LogInfo($"settings moved from {OldConfigName}.cfg to {PluginGuid}.cfg");
  }

  public override bool Unload()
  {
    // Removes only the patches that TryPatch recorded.
    foreach (Harmony harmony in _applied)
    {
      harmony.UnpatchSelf();
    }

    EndClientSession("plugin unload");

    // Always reports success; reset failures are logged by Reset, not returned.
    return true;
  }

  /// <summary>
  /// Applies one patch class and keeps its Harmony alive (UnpatchSelf may run
  /// later), or turns the feature off when the game version moved the target.
  /// CreateAndPatchAll throws on a miss instead of returning null, so the miss
  /// has to be caught here rather than checked at the call site.
  /// </summary>
  Harmony TryPatch(Type patchClass, string feature)
  {
    try
    {
      Harmony harmony = Harmony.CreateAndPatchAll(patchClass);
      _applied.Add(harmony);
      return harmony;
    }
    catch (Exception ex)
    {
      LogUtils.LogError($"[Compat] {patchClass.Name} failed, so {feature} is off ({ex.GetType().Name}: {ex.Message}); a game update may have moved the target");
      return null;
    }
  }

  // Postfix target (GameData.OnInitialize): takes the client world for entity
  // work.
  internal static void GameDataOnInitialize(World world)
  {
    // The first valid world after a session end is kept; later calls do nothing until
    // EndClientSession clears _worldCaptured.
    if (_worldCaptured || !_clientBuild)
    {
      return;
    }

    // A null or not-yet-created world leaves the flag unset, so a later OnInitialize can still
    // capture.
    if (world == null || !world.IsCreated)
    {
      return;
    }

    _world = world;
    _worldCaptured = true;
  }

  /// <summary>
  /// Per-frame liveness watchdog. False once the captured world is gone; the
  /// session ends and OnInitialize re-captures when the next one appears.
  /// </summary>
  internal static bool MonitorClientSession()
  {
    // With no captured world there is no session to end, so at the main menu this returns false
    // without calling EndClientSession.
    if (_world == null)
    {
      return false;
    }

    if (HasActiveClientWorld)
    {
      return true;
    }

    // Ending sets _world to null, so on the next frame the null branch above returns before this
    // line can run again.
    EndClientSession("client world disposed");
    return false;
  }

  /// <summary>
  /// Drops per-session state. Called from SessionEndPatch, the world monitor,
  /// and plugin unload. Each step is guarded: a failure in one must not stop
  /// the rest.
  /// </summary>
  internal static void EndClientSession(string reason = null)
  {
    if (_endInProgress)
    {
      return;
    }

    _endInProgress = true;
    try
    {
      // Plain fields are cleared before any service reset that might throw, so
      // HasActiveClientWorld turns false even if every reset fails.
      _localCharacter = Entity.Null;
      _world = null;
      _worldCaptured = false;
      _uiUp = false;
      // Each Reset catches and logs its own exception; for example, a throw from EclipseSync.Reset
      // still lets the input lock be released.
      Reset("messages", MessageService.Destroy);
      Reset("familiar state", FamiliarStateService.ResetSession);
      Reset("Eclipse sync", () => EclipseSync.Reset());
      Reset("Qualenia link", () => QualeniaLink.Reset(false));
      Reset("input lock", TypingInputLock.Release);
      Reset("shift pad binding", ShiftPadBinding.ResetSession);
      Reset("shift cooldown", ShiftCooldown.ResetSession);
      Reset("shift slot", PrivaFen.Hud.ShiftSlotHud.ResetSession);
      Reset("kit HUDs", PrivaFen.Hud.Huds.Stop);

      if (reason != null)
      {
        LogUtils.LogInfo($"Client session ended: {reason}");
      }
    }
    finally
    {
      // finally clears the guard even if logging throws, so a later session can still end.
      _endInProgress = false;
    }
  }

  static void Reset(string part, Action reset)
  {
    try
    {
      reset();
    }
    catch (Exception ex)
    {
      LogUtils.LogWarning($"Session end: resetting {part} failed: {ex.Message}");
    }
  }

  /// <summary>
  /// Starts the UI services.
  /// </summary>
  internal static void UIOnInitialize()
  {
    // Set before the HUD starts, so UiStarted reads true even when Huds.Start throws.
    _uiUp = true;
    try
    {
      // Only the HUD start is guarded; a throw from any start call below leaves this method and
      // skips the rest.
      PrivaFen.Hud.Huds.Start();
    }
    catch (Exception ex)
    {
      LogUtils.LogWarning($"[HUD] could not start: {ex.Message}");
    }

    SessionTick.Start();
    MessageService.StartPump();
    FamiliarStateService.Initialize();
    // The same resets run in EndClientSession, so each session starts from the same state either
    // way.
    EclipseSync.Reset();
    QualeniaLink.Reset(false);
    TypingInputLock.Initialize();
    ShiftPadBinding.Initialize();
    ShiftCooldown.Initialize();
    PrivaFen.Hud.ShiftSlotHud.Initialize();
    LogUtils.LogInfo("UI initialized");

    if (Settings.PerfLog)
    {
      LogUtils.LogInfo($"[perf] per-frame hosts {PrivaFen.Kit.KitHost.Tickers}");
    }

    // Report any frame that runs past the threshold for a while after the UI
    // comes up.
    Perf.WatchFrames("spawn", 60f);
    // Returns at once after its first call, so later sessions add no extra frame handler.
    Perf.StartMemoryLog();
  }
}
