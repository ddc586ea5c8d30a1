/*
 * Polls, on each session frame tick, the ability group on the local character's slot index 3 and
 * publishes its cooldown and charges as Current, bumping Version on every read. Read follows the
 * character's slot buffer to the slot entity and then to the group's state entity, and returns an
 * invalid default state when any step is missing. Each read is timed through Cost over minute-long
 * windows.
 */
using System;
using System.Diagnostics;
using PrivaFen.Config;
using PrivaFen.Utils;
using ProjectM;
using ProjectM.Scripting;
using Stunlock.Core;
using Unity.Entities;

namespace PrivaFen.Services;

/// <summary>
/// Reads the cooldown and charges of the ability on the shift slot, faster while it is recharging.
/// </summary>
internal static class ShiftCooldown
{
    /// <summary>
    /// Index into AbilityGroupSlotBuffer, so the buffer needs at least four entries to be read.
    /// </summary>
    internal const int ShiftSlot = 3;

    static bool _initialized;
    static State _current;
    static DateTime _nextRead;
    static ClientScriptMapper _mapper;

    internal static bool Paused;

    internal static State Current => _current;

    internal static int Version { get; private set; }

    public static void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        SessionTick.Frame += Tick;
    }

    /// <summary>
    /// Clears the snapshot, the cached mapper, Paused and the cost window; Version and the next
    /// read time carry over.
    /// </summary>
    public static void ResetSession()
    {
        _current = default;
        _mapper = null;
        Paused = false;
        Cost.Reset();
    }

    static void Tick()
    {
        if (Paused)
            return;

        var now = DateTime.UtcNow;
        if (now < _nextRead)
            return;

        using (Cost.Measure())
            _current = Read();

        Version++;
        var state = _current;
        // Example: 2.5 s of cooldown left, or 1 of 3 charges, makes the state busy and the next
        // read comes 0.1 s later; an invalid state or a single-charge ability off cooldown waits
        // 0.25 s.
        bool busy = state.Valid && (state.Remaining > 0f || state.MaxCharges > 1 && state.Charges < state.MaxCharges);
        _nextRead = now.AddSeconds(busy ? 0.1 : 0.25);
    }

    static bool TryServerTime(out ServerTime time)
    {
        time = default;
        var world = Plugin.ClientWorld;
        if (world is null)
            return false;

        // The mapper is looked up once and cached until ResetSession clears it; with no client
        // world or no mapper, Read returns an invalid state.
        if (_mapper is null)
            _mapper = world.GetExistingSystemManaged<ClientScriptMapper>();
        if (_mapper is null)
            return false;

        time = _mapper._ClientGameManager.ServerTime;
        return true;
    }

    static State Read()
    {
        var character = Plugin.LocalCharacter;
        if (!character.Exists() || !TryServerTime(out var time))
            return default;

        // Each early return gives default, whose Valid is false, so callers see no ability rather
        // than old data.
        if (!character.TryGetBufferReadOnly<AbilityGroupSlotBuffer>(out var slots) || slots.Length <= ShiftSlot)
        {
            Probe("no slot buffer or no slot 3", time);
            return default;
        }

        var slot = slots[ShiftSlot];
        var slotEntity = slot.GroupSlotEntity.GetEntityOnServer();
        if (!slotEntity.Exists() || !slotEntity.TryGetComponent<AbilityGroupSlot>(out var groupSlot))
        {
            Probe($"slot 3 entity missing (base {slot.BaseAbilityGroupOnSlot.GuidHash})", time);
            return default;
        }

        var groupEntity = groupSlot.StateEntity.GetEntityOnServer();
        if (!groupEntity.Exists())
        {
            Probe($"slot 3 empty (guid {groupSlot.GroupGuid._Value.GuidHash})", time);
            return default;
        }

        // The group id comes from the state entity's own PrefabGUID when it has one, otherwise
        // from the slot's group id.
        var group = groupEntity.TryGetComponent<PrefabGUID>(out var guid) ? guid : groupSlot.GroupGuid._Value;

        int charges = 0;
        int maxCharges = 0;
        float chargeTime = 0f;
        if (groupEntity.TryGetComponent<AbilityChargesData>(out var chargesData))
            maxCharges = chargesData.MaxCharges;
        if (groupEntity.TryGetComponent<AbilityChargesState>(out var chargesState))
        {
            charges = chargesState.CurrentCharges;
            chargeTime = chargesState.ChargeTime;
        }

        double end = 0d;
        float length = 0f;
        float chargeLength = 0f;
        if (groupEntity.TryGetBufferReadOnly<AbilityStateBuffer>(out var states))
        {
            for (int i = 0; i < states.Length; i++)
            {
                var abilityState = states[i].StateEntity.GetEntityOnServer();
                if (!abilityState.Exists())
                    continue;

                // Of all ability states, the cooldown with the latest end time wins and its length
                // is kept with it; ends of 40 and 52 leave end 52.
                if (abilityState.TryGetComponent<AbilityCooldownState>(out var cooldown) && cooldown.CooldownEndTime > end)
                {
                    end = cooldown.CooldownEndTime;
                    length = cooldown.CurrentCooldown;
                }

                // Charge length comes from the first state whose cooldown data is non-zero,
                // because a zero value lets later states replace it.
                if (chargeLength == 0f && abilityState.TryGetComponent<AbilityCooldownData>(out var cooldownData))
                    chargeLength = cooldownData.Cooldown._Value;
            }
        }

        return new State(group, groupEntity, end, length, charges, maxCharges, chargeTime, chargeLength, time.TimeOnServer);
    }

    static void Probe(string what, ServerTime time)
    {
    }

    internal readonly struct State
    {
        public readonly bool Valid;
        public readonly PrefabGUID Group;
        public readonly Entity GroupEntity;
        public readonly double CooldownEnd;
        public readonly float CooldownLength;
        public readonly int Charges;
        public readonly int MaxCharges;
        public readonly float ChargeTime;
        public readonly float ChargeLength;
        public readonly double Now;

        public State(PrefabGUID group, Entity groupEntity, double end, float length, int charges, int maxCharges, float chargeTime, float chargeLength, double now)
        {
            // Valid is only set here; default(State) leaves it false, and Remaining then returns
            // 0.
            Valid = true;
            Group = group;
            GroupEntity = groupEntity;
            CooldownEnd = end;
            CooldownLength = length;
            Charges = charges;
            MaxCharges = maxCharges;
            ChargeTime = chargeTime;
            ChargeLength = chargeLength;
            Now = now;
        }

        /// <summary>
        /// Example: CooldownEnd 105.5 and Now 103 give 2.5 s; an end before Now clamps to 0. Now is
        /// fixed at read time, so this only changes on a new read.
        /// </summary>
        public float Remaining => Valid ? (float)Math.Max(0d, CooldownEnd - Now) : 0f;
    }

    /// <summary>
    /// Time and allocations spent reading, logged once a minute when the perf log is on.
    /// </summary>
    internal static class Cost
    {
        static int _calls;
        static long _ticks;
        static long _worst;
        static long _bytes;
        static DateTime _since = DateTime.UtcNow;

        internal static void Reset()
        {
            _calls = 0;
            _bytes = _worst = _ticks = 0L;
            _since = DateTime.UtcNow;
        }

        /// <summary>
        /// Used in a using block: captures the start timestamp and the thread's allocated bytes,
        /// and the Span's Dispose adds the differences to the totals.
        /// </summary>
        internal static Span Measure() =>
            new(Stopwatch.GetTimestamp(), GC.GetAllocatedBytesForCurrentThread());

        internal readonly struct Span : IDisposable
        {
            readonly long _start;
            readonly long _alloc;

            internal Span(long start, long alloc)
            {
                _start = start;
                _alloc = alloc;
            }

            public void Dispose()
            {
                long elapsed = Stopwatch.GetTimestamp() - _start;
                _calls++;
                _ticks += elapsed;
                if (elapsed > _worst)
                    _worst = elapsed;
                _bytes += GC.GetAllocatedBytesForCurrentThread() - _alloc;

                // Only once the window is 60 s old does it log and reset; until then it just
                // accumulates.
                double seconds = (DateTime.UtcNow - _since).TotalSeconds;
                if (seconds < 60d)
                    return;

                if (Settings.PerfLog)
                {
                    // Ticks convert to ms as ticks × 1000 / Frequency, so 50,000 ticks at
                    // 10,000,000 per second is 5 ms.
                    double total = _ticks * 1000d / Stopwatch.Frequency;
                    double worst = _worst * 1000d / Stopwatch.Frequency;
                    LogUtils.LogInfo($"[perf] shift: {_calls} calls in {seconds:F0} s, {total:F2} ms total, worst {worst:F3} ms, {_bytes / 1024d:F1} KB allocated");
                }

                // The window resets whether or not the perf log is on.
                Reset();
            }
        }
    }
}
