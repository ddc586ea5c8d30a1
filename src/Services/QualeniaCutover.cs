using System;

namespace PrivaFen.Services;

/// <summary>
/// The hand-over between the chat feed and the link: the feed's registration is held while the link
/// is taking over, that is while it connects (for a bounded time) and while it is live or reconnecting.
/// </summary>
internal static class QualeniaCutover
{
    static readonly TimeSpan ConnectWindow = TimeSpan.FromSeconds(20);
    static DateTime _connectingSince = DateTime.MinValue;

    internal static void Reset() => _connectingSince = DateTime.MinValue;

    internal static bool HoldEclipse()
    {
        switch (QualeniaLink.State)
        {
            case QualeniaLinkState.Live:
            case QualeniaLinkState.Reconnecting:
                return true;
            case QualeniaLinkState.Connecting:
                if (_connectingSince == DateTime.MinValue) _connectingSince = DateTime.Now;
                return DateTime.Now - _connectingSince < ConnectWindow;
            default:
                _connectingSince = DateTime.MinValue;
                return false;
        }
    }
}
