/*
 * Times main-thread work and frames for the perf log. Span, from Time and disposed by using, and
 * Phases, from Split then Mark and Done, share _seen, so each label logs its first run and
 * afterwards only runs of SlowMs or more. WatchFrames and StartMemoryLog each attach one handler
 * to SessionTick.Frame. The frame handler reports long frames before a deadline, together with
 * recent Note calls from the ring. The memory handler writes one summary line per interval. Every
 * log point reads Settings.PerfLog at the moment it logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using PrivaFen.Config;
using PrivaFen.Kit;
using PrivaFen.Services;
using PrivaFen.Window;
using UnityEngine;

namespace PrivaFen.Utils;

/// <summary>
/// Lightweight timing probes, always in the build. Routine runs log only when
/// the PerfLog setting is on: Span logs its label's first run plus anything
/// slow, Phases its first run plus anything slow, and the frame watcher logs
/// every slow frame for a while after it is started.
/// </summary>
static class Perf
{
  const double SlowMs = 20; // longest anything on the main thread should run
  const double SlowFrameMs = 100;
  const double MB = 1024 * 1024;

  /// <summary>
  /// Never cleared, so "(first)" appears once per label for the life of the process.
  /// </summary>
  static readonly HashSet<string> _seen = new();
  static float _watchUntil;
  static string _watchWhy;
  static bool _hooked;

  // Ring of our own trigger points: when a frame runs long, this shows whether
  // one of ours did work during the frames just before it.
  static readonly (int frame, string name)[] _notes = new (int, string)[8];
  static int _noteNext;

  public static Span Time(string name) => new(name);

  public static void Note(string name)
  {
    // _noteNext only grows; the modulo picks the slot and overwrites the oldest note once eight
    // exist.
    _notes[_noteNext % _notes.Length] = (UnityEngine.Time.frameCount, name);
    _noteNext++;
  }

  /// <summary>Our trigger points that ran this frame or the 3 before it.</summary>
  static string RecentNotes(int frame)
  {
    StringBuilder sb = new();
    // Starts at the oldest note still in the ring; for example, with _noteNext 11 it reads indexes
    // 3 to 10, which are slots 3 to 7 and then 0 to 2.
    for (int i = Math.Max(0, _noteNext - _notes.Length); i < _noteNext; i++)
    {
      (int when, string name) = _notes[i % _notes.Length];
      // Keeps notes from this frame and the three before; the printed offset is zero or negative,
      // so a note at frame 97 seen at frame 100 prints as name@-3.
      if (frame - when <= 3)
      {
        sb.Append(sb.Length == 0 ? "" : ", ").Append(name).Append('@').Append(when - frame);
      }
    }
    return sb.Length == 0 ? "nothing of ours in the last 3 frames" : sb.ToString();
  }

  public static Phases Split(string name) => new(name);

  internal readonly struct Span : IDisposable
  {
    readonly string _name;
    readonly long _start;

    public Span(string name)
    {
      _name = name;
      _start = Stopwatch.GetTimestamp();
    }

    public void Dispose()
    {
      // Converts timestamp ticks to milliseconds: ticks times 1000 divided by ticks per second.
      double ms = (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency;
      // Add runs before the PerfLog check, so a first run with logging off uses up that label's
      // "(first)" line.
      bool first = _seen.Add(_name);
      if ((first || ms >= SlowMs) && Settings.PerfLog)
      {
        LogUtils.LogInfo($"[perf] {_name} {ms:F1} ms{(first ? " (first)" : "")}");
      }
    }
  }

  internal sealed class Phases
  {
    readonly string _name;
    readonly StringBuilder _sb = new();
    readonly long _start;
    long _last;
    /// <summary>
    /// These initializers record GC counts at construction, so the first Mark reports collections
    /// since the Phases was created.
    /// </summary>
    int _g0 = GC.CollectionCount(0);
    int _g1 = GC.CollectionCount(1);
    int _g2 = GC.CollectionCount(2);

    public Phases(string name)
    {
      _name = name;
      _start = _last = Stopwatch.GetTimestamp();
    }

    /// <summary>Generation counts since the last phase, "[gc 0/0/1]", on change only.</summary>
    string Gc()
    {
      int g0 = GC.CollectionCount(0), g1 = GC.CollectionCount(1), g2 = GC.CollectionCount(2);
      // For example, if gen-0 went from 5 to 7 and nothing else changed, delta is "[gc 2/0/0]";
      // with no change it is empty.
      string delta = g0 != _g0 || g1 != _g1 || g2 != _g2 ? $"[gc {g0 - _g0}/{g1 - _g1}/{g2 - _g2}]" : "";
      _g0 = g0;
      _g1 = g1;
      _g2 = g2;
      return delta;
    }

    public void Mark(string phase)
    {
      long now = Stopwatch.GetTimestamp();
      // Each phase measures from the previous Mark or from construction, so the phase times add up
      // to about the total in Done.
      _sb.Append($" {phase}={(now - _last) * 1000.0 / Stopwatch.Frequency:F1}{Gc()}");
      _last = now;
    }

    public void Done()
    {
      double ms = (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency;
      bool first = _seen.Add(_name);
      if ((first || ms >= SlowMs) && Settings.PerfLog)
      {
        LogUtils.LogInfo($"[perf] {_name} {ms:F1} ms:{_sb}{(first ? " (first)" : "")}");
      }
    }
  }

  /// <summary>Watches the next few seconds of frames and logs any that run past the threshold.</summary>
  public static void WatchFrames(string why, float seconds = 5f)
  {
    // Subscribes only once; later calls just move the deadline and change the label.
    if (!_hooked)
    {
      _hooked = true;
      SessionTick.Frame += OnFrame;
    }

    _watchWhy = why;
    // Max keeps the later deadline, so a 5 s watch started during a 60 s one does not cut it
    // short, though _watchWhy still takes the newest label.
    _watchUntil = Math.Max(_watchUntil, UnityEngine.Time.realtimeSinceStartup + seconds);
    if (Settings.PerfLog)
    {
      LogUtils.LogInfo($"[perf] watching frames: {why}");
    }
  }

  static void OnFrame()
  {
    if (UnityEngine.Time.realtimeSinceStartup > _watchUntil)
    {
      return;
    }

    // Time since the previous frame, unaffected by time scale; for example, 0.12 s becomes 120 ms
    // and is reported.
    double ms = UnityEngine.Time.unscaledDeltaTime * 1000.0;
    if (ms >= SlowFrameMs && Settings.PerfLog)
    {
      LogUtils.LogInfo($"[perf] slow frame {ms:F0} ms (frame {UnityEngine.Time.frameCount}, after {_watchWhy}; ran: {RecentNotes(UnityEngine.Time.frameCount)})");
    }
  }

  /// <summary>
  /// Opt-in allocation and GC log line, every MemEverySeconds: managed memory,
  /// allocation rate since the last line, GC collections, UI objects under our
  /// canvas (a rising count means UI builds we no longer release), window
  /// state and link state. The second line is followed by one settled
  /// post-collect heap size.
  /// </summary>
  const float MemEverySeconds = 60f;

  static float _nextMem;
  /// <summary>
  /// -1 means there is no baseline yet, so the rate reads n/a on the first line after start or
  /// after PerfLog was off.
  /// </summary>
  static long _lastAlloc = -1;
  static int _redraws;
  static double _redrawMax;
  static int _memLines;
  static bool _memHooked;

  /// <summary>Collects redraw attempts between two lines, called by Binding.</summary>
  static void CountRedraw(double ms)
  {
    _redraws++;
    if (ms > _redrawMax)
    {
      _redrawMax = ms;
    }
  }

  public static void StartMemoryLog()
  {
    if (_memHooked)
    {
      return;
    }

    _memHooked = true;
    _nextMem = UnityEngine.Time.realtimeSinceStartup + MemEverySeconds;
    // Assignment replaces any earlier callback, so CountRedraw becomes Binding's only timing sink.
    Binding.Timed = CountRedraw;
    SessionTick.Frame += OnMemTick;
  }

  static void OnMemTick()
  {
    float now = UnityEngine.Time.realtimeSinceStartup;
    if (now < _nextMem)
    {
      return;
    }

    // Divides by the real elapsed time; for example, a tick that lands 2 s late divides by 62
    // rather than 60.
    float skew = MemEverySeconds + (now - _nextMem); // measured, not assumed
    // The next deadline counts from now, not from the old deadline, so a late tick does not bring
    // the next one closer.
    _nextMem = now + MemEverySeconds;

    if (!Settings.PerfLog)
    {
      _lastAlloc = -1; // re-baseline when turned back on
      return;
    }

    try
    {
      long alloc = GC.GetTotalAllocatedBytes();
      string rate = _lastAlloc < 0 ? "n/a" : $"{(alloc - _lastAlloc) / skew / 1024.0:F1} KB/s";
      _lastAlloc = alloc;

      Canvas canvas = KitHost.Canvas;
      // Unity's bool conversion is false for a null or destroyed canvas; true includes inactive
      // children in the count.
      int objects = canvas ? canvas.GetComponentsInChildren<Transform>(true).Length : 0;

      LogUtils.LogInfo($"[perf] mem clr {GC.GetTotalMemory(false) / MB:F1} MB, alloc {rate}, " +
                       $"gc {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}, " +
                       $"ui {objects} objects, tex {KitSprites.AtlasBytes() / MB:F1} MB, " +
                       $"window {(CharacterWindow.IsOpen ? "open" : "closed")}, " +
                       $"redraws {_redraws} (max {_redrawMax:F1} ms), link {QualeniaLink.State}");
    }
    catch (Exception ex)
    {
      LogUtils.LogWarning($"[perf] mem line failed: {ex.Message}");
    }

    // One settled check after the first full interval.
    if (++_memLines == 2)
    {
      try
      {
        long start = Stopwatch.GetTimestamp();
        // true forces a full collection before measuring, so the timed ms shows how long that
        // blocking collect took.
        long settled = GC.GetTotalMemory(true);
        double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        LogUtils.LogInfo($"[perf] heap after full collect {settled / MB:F1} MB ({ms:F0} ms)");
      }
      catch (Exception ex)
      {
        LogUtils.LogWarning($"[perf] full collect failed: {ex.Message}");
      }
    }

    // Redraw stats cover one interval and are zeroed after each logged line.
    _redraws = 0;
    _redrawMax = 0;
  }
}
