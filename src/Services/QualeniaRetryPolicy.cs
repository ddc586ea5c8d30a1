/*
 * Decides whether and when to reconnect after a connection ends. Classify maps an HTTP status, and
 * whether the connection had been up, to a Reason. NextDelay turns that reason plus the failure
 * and attempt counts into a jittered wait, or null to stop retrying.
 */
using System;

namespace PrivaFen.Services;

internal static class QualeniaRetryPolicy
{
    public enum Reason
    {
        Dropped,
        Failed,
        Refused,
        RateLimited
    }

    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan FirstRetryWindow = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RateLimitedWait = TimeSpan.FromMinutes(5);
    public const int MaxAttemptsPerSession = 20;
    public const string HelloLine = ".qualenia hello 1";
    public const int MaxUnansweredHellos = 3;

    public static bool IsVcfUnmatchedHello(string text)
    {
        // True only when a single reply both says the command was unknown and echoes the hello
        // line.
        return text != null
            && text.Contains("Command not found", StringComparison.OrdinalIgnoreCase)
            && text.Contains(HelloLine, StringComparison.Ordinal);
    }

    public static Reason Classify(int? httpStatus, bool wasConnected)
    {
        if (httpStatus == 403) return Reason.Refused;
        if (httpStatus == 429) return Reason.RateLimited;
        return wasConnected ? Reason.Dropped : Reason.Failed;
    }

    public static TimeSpan? NextDelay(Reason reason, int failures, int attempts, Func<double> random01)
    {
        // Null means stop: a refusal is final, and a session gets at most MaxAttemptsPerSession
        // tries.
        if (reason == Reason.Refused) return null;
        if (attempts >= MaxAttemptsPerSession) return null;

        if (reason == Reason.RateLimited)
            return RateLimitedWait + TimeSpan.FromSeconds(random01() * 60);

        double seconds;
        // A first drop waits 5 to 30 seconds.
        if (reason == Reason.Dropped && failures <= 1)
            seconds = MinGap.TotalSeconds + random01() * (FirstRetryWindow - MinGap).TotalSeconds;
        else
            seconds = Math.Min(Ceiling.TotalSeconds, MinGap.TotalSeconds * Math.Pow(2, Math.Max(0, failures - 1))) * (0.75 + random01() * 0.5);

        // Jitter can push the value below 5 seconds, so it is raised to 5. For example, Failed
        // with failures=1 gives 5×0.75=3.75, which becomes 5.
        return TimeSpan.FromSeconds(Math.Max(MinGap.TotalSeconds, seconds));
    }
}
