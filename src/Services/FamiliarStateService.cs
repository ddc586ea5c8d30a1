using System;
using System.Globalization;
using PrivaFen.Utils;
using ProjectM;
using Unity.Entities;

namespace PrivaFen.Services;

/// <summary>Snapshot of the player's first living familiar for the HUD card.</summary>
public class FamStats
{
    public string? MaxHealth { get; set; }
    public string? CurrentHealth { get; set; }
}

/// <summary>Polls the local character's familiar (health only) for the HUD card.</summary>
internal static class FamiliarStateService
{
    private static Entity _familiar = Entity.Null;
    private const int PollEvery = 4;
    private static int _skipped;
    private static bool _polling;

    internal static bool IsBound { get; private set; }
    internal static FamStats FamStats { get; private set; }

    internal static void Initialize()
    {
        ResetSession();

        // Initialize may run again each session. The flag keeps Poll subscribed once, so it never
        // runs twice per frame.
        if (_polling) return;
        _polling = true;
        SessionTick.Frame += Poll;
    }

    /// <summary>Drops the tracked familiar so the next poll re-binds a living one.</summary>
    internal static void ResetSession()
    {
        _familiar = Entity.Null;
        IsBound = false;
        FamStats = new FamStats();
        _skipped = 0;
    }

    private static void Poll()
    {
        if (!Plugin.HasActiveClientWorld) return;

        var character = Plugin.LocalCharacter;
        if (character == Entity.Null || !character.Exists()) return;

        // Counts only frames with a live character. With PollEvery at 4, three frames return and
        // the fourth polls and resets the count.
        if (++_skipped < PollEvery) return;
        _skipped = 0;

        // Re-resolve the follower when the cached familiar is missing, despawned, or dead, so a
        // newly-summoned familiar replaces a dead one.
        var resolved = _familiar.Exists() ? _familiar : FindFollower(character);
        _familiar = resolved.Exists() ? resolved : Entity.Null;
        if (_familiar == Entity.Null)
        {
            // Stats are replaced only when a binding is lost, so repeated empty polls keep the
            // same object.
            if (IsBound)
            {
                IsBound = false;
                FamStats = new FamStats();
            }
            return;
        }

        if (_familiar.TryGetComponent<Health>(out var health))
        {
            if (health.IsDead)
            {
                // Bound state and stats stay as they were. The next poll re-resolves, either
                // binding a new follower or clearing the card.
                _familiar = Entity.Null;
                return;
            }

            FamStats.MaxHealth = Convert.ToString(health.MaxHealth.Value, CultureInfo.InvariantCulture);
            FamStats.CurrentHealth = Convert.ToString(Math.Floor(health.Value), CultureInfo.InvariantCulture);
        }

        IsBound = true;
    }

    private static Entity FindFollower(Entity owner)
    {
        if (!owner.TryGetBuffer<FollowerBuffer>(out var buffer))
            return Entity.Null;

        for (var i = 0; i < buffer.Length; i++)
        {
            var candidate = buffer[i].Entity._Entity;
            if (!candidate.Exists())
                continue;
            // A follower without Health is still accepted.
            if (candidate.TryGetComponent<Health>(out var health) && health.IsDead)
                continue;
            return candidate;
        }
        return Entity.Null;
    }
}
