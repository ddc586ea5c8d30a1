using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PrivaFen.Kit;

/// <summary>
/// How a display redraws, for which sections it shows, and when.
///
/// It is constructed once, by the component that owns the display. Which sections it redraws is
/// decided at construction. Whether it redraws is decided by the frame's visibility and by Enabled.
///
/// Every section this class redraws, other than the core ones, is held while the display is active,
/// and disposing the binding releases those holds.
/// </summary>
internal sealed class Binding
{
    /// <summary>
    /// Sections this binding never takes a hold on.
    /// </summary>
    static readonly HashSet<string> Core = new() { "prefs", "char", "config" };

    /// <summary>
    /// For measuring only. Receives the length of each redraw in milliseconds.
    /// </summary>
    internal static Action<double> Timed;

    readonly Frame _frame;
    readonly string[] _sections;
    readonly Action<string> _onChanged;
    readonly List<Services.QualeniaStore.Hold> _holds = new();

    bool _enabled = true;

    internal Binding(
        Frame frame,
        string[] sections,
        Action<string> onChanged)
    {
        _frame = frame;
        _sections = sections;
        _onChanged = onChanged;

        // Core sections never get a hold. A section listed twice gets two holds.
        foreach (var s in sections)
            if (!Core.Contains(s))
                _holds.Add(new Services.QualeniaStore.Hold(s));

        frame.VisibilityChanged += OnVisibility;
        Services.QualeniaStore.Changed += OnStoreChanged;
        Services.QualeniaStore.Eclipse.Changed += OnStoreChanged;
    }

    /// <summary>
    /// The holds are wanted while this binding is active and the link is wanted.
    /// </summary>
    void SyncHolds()
    {
        // Holds are only wanted while the binding is active and the link is wanted, so a hidden or
        // disabled display claims nothing.
        var want = Active && Services.QualeniaStore.LinkWanted;
        foreach (var h in _holds)
            h.Want(want);
    }

    /// <summary>
    /// On by default. Switching it on redraws every section at once if the frame is visible;
    /// switching it off releases the holds.
    /// </summary>
    internal bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting the same value again does nothing, so there is no redundant redraw.
            if (_enabled == value)
                return;

            _enabled = value;
            // Goes through the visibility path. Switching off releases the holds; switching on
            // while visible redraws every section.
            OnVisibility(_frame.Visible);
        }
    }

    bool Active => _enabled && _frame.Visible;

    #region On/off
    void OnVisibility(bool visible)
    {
        SyncHolds();
        if (!Active)
            return;

        foreach (var s in _sections)
            Run(s);

        // "link" is redrawn after the sections even when it is not one of them.
        Run("link");
    }

    void OnStoreChanged(string section)
    {
        // A link change resyncs the holds even while inactive, since LinkWanted may have changed.
        if (section == "link")
            SyncHolds();

        // "link" always reaches _onChanged; other sections only reach it if this binding lists
        // them.
        if (!Active || (section != "link" && Array.IndexOf(_sections, section) < 0))
            return;

        Run(section);
    }

    /// <summary>
    /// Detaches from the frame and the store and releases every hold.
    /// </summary>
    internal void Dispose()
    {
        _frame.VisibilityChanged -= OnVisibility;
        Services.QualeniaStore.Changed -= OnStoreChanged;
        Services.QualeniaStore.Eclipse.Changed -= OnStoreChanged;

        // released here so a disabled display does not leave the section claimed
        _enabled = false;
        foreach (var h in _holds)
            h.Want(false);
    }
    #endregion

    void Run(string section)
    {
        var t0 = Stopwatch.GetTimestamp();

        // A failing redraw is logged and does not stop the other sections or the timing report.
        try { _onChanged(section); }
        catch (Exception ex) { KitLog.Warn($"{_frame.Spec.LayoutKey} redraw of {section} failed: {ex.Message}"); }

        // Ticks to milliseconds. For example, 50,000 ticks at a frequency of 10,000,000 is 5 ms.
        Timed?.Invoke((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
    }
}
