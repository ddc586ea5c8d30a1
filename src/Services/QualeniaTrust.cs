/*
 * Decides whether the link's server certificate is accepted, and holds the endpoint list and cache
 * keys. Accept passes only when platform validation reported no policy errors; otherwise its
 * reason reaches QualeniaSocket, which reports the certificate refusal instead of trying a
 * fallback.
 */
using System.Net.Security;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PrivaFen.Utils;

namespace PrivaFen.Services;

/// <summary>
/// TLS trust for the link's server: the system's trust store decides; a self-signed or unchained server
/// certificate is refused.
/// </summary>
internal static class QualeniaTrust
{
    internal const string Profile = "prod";

    internal static string CacheKey => "kebuncrom";

    /// <summary>
    /// The primary endpoint's authority: its host, plus the port when not the scheme's default.
    /// </summary>
    internal static string OldCacheKey => Endpoints[0].Authority;

    internal static readonly Uri[] Endpoints =
    {
        new Uri("wss://link.example/ws"),
        new Uri("wss://link-direct.example/ws"),
    };

    private static readonly string[] Pins = Array.Empty<string>();

    internal static bool Accept(X509Certificate cert, SslPolicyErrors errors, out string why)
    {
        if (cert == null) { why = "no certificate"; return false; }
        // The reason is null exactly when the certificate is accepted.
        why = errors == SslPolicyErrors.None ? null : "certificate not valid: " + errors;
        return errors == SslPolicyErrors.None;
    }

    internal static string Spki(X509Certificate cert)
    {
        using var cert2 = new X509Certificate2(cert);
        // Base64 of the SHA-256 digest of the certificate's SubjectPublicKeyInfo.
        return Convert.ToBase64String(SHA256.HashData(cert2.PublicKey.ExportSubjectPublicKeyInfo()));
    }
}
