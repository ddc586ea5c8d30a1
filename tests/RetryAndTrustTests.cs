/*
 * The reconnect policy's pure functions are checked with the random value passed in, so each delay
 * lands at a known point of its range. The certificate check is exercised against a self-signed
 * certificate made on the spot. Seconds fixes the random value, so 0 gives the bottom of a range
 * and 1 the top.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PrivaFen.Services;
using Xunit;
using R = PrivaFen.Services.QualeniaRetryPolicy;

namespace PrivaFen.Tests;

public class RetryAndTrustTests
{
    static double Seconds(R.Reason reason, int failures, double random, int attempts = 1) =>
        R.NextDelay(reason, failures, attempts, () => random).Value.TotalSeconds;

    [Fact]
    public void RefusalStopsRateLimitWaitsFiveToSixMinutes()
    {
        Assert.Equal(R.Reason.Refused, R.Classify(403, true));
        // A 403 is Refused whichever flag is passed, and Refused gets no delay at all, meaning no
        // retry.
        Assert.Null(R.NextDelay(R.Classify(403, false), 1, 1, () => 0.5));
        Assert.Equal(R.Reason.RateLimited, R.Classify(429, true));
        // A rate limit waits 300 s at random 0 and 360 s at random 1, whatever the failure count.
        Assert.Equal(300, Seconds(R.Reason.RateLimited, 9, 0));
        Assert.Equal(360, Seconds(R.Reason.RateLimited, 1, 1));
        // Once the attempts reach MaxAttemptsPerSession, even a plain drop gets no further delay.
        Assert.Null(R.NextDelay(R.Reason.Dropped, 1, R.MaxAttemptsPerSession, () => 0.5));
    }

    [Fact]
    public void AFirstDropWaitsFiveToThirtyThenTheDelayDoublesAboveItsFloor()
    {
        Assert.Equal(R.Reason.Dropped, R.Classify(null, true));
        Assert.Equal(R.Reason.Failed, R.Classify(500, false));
        Assert.Equal(5, Seconds(R.Reason.Dropped, 1, 0));
        Assert.Equal(30, Seconds(R.Reason.Dropped, 1, 1));
        // A failed first connect is not a drop: 5 s with jitter, floored at 5.
        Assert.Equal(5, Seconds(R.Reason.Failed, 1, 0));
        // Three drops at random 0 wait 15 s, three failures at random 1 wait 25 s, and ten
        // failures at 0.5 wait 60 s.
        Assert.Equal(15, Seconds(R.Reason.Dropped, 3, 0));
        Assert.Equal(25, Seconds(R.Reason.Failed, 3, 1));
        Assert.Equal(60, Seconds(R.Reason.Failed, 10, 0.5));
        // The hello command's not-found reply is recognised by its text; any other command's reply
        // is not.
        Assert.True(R.IsVcfUnmatchedHello("Command not found: .qualenia hello 1"));
        Assert.False(R.IsVcfUnmatchedHello("Command not found: .other"));
    }

    [Fact]
    public void TrustRefusesNoCertificateAndAnyPolicyError()
    {
        Assert.False(QualeniaTrust.Accept(null, SslPolicyErrors.None, out var why));
        Assert.Equal("no certificate", why);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from yesterday to tomorrow, so only the policy errors passed in
        // decide the outcome.
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        Assert.False(QualeniaTrust.Accept(cert, SslPolicyErrors.RemoteCertificateChainErrors, out why));
        Assert.Contains("RemoteCertificateChainErrors", why);
        Assert.False(QualeniaTrust.Accept(cert, SslPolicyErrors.RemoteCertificateNameMismatch, out _));
        Assert.True(QualeniaTrust.Accept(cert, SslPolicyErrors.None, out why));
        Assert.Null(why);
        Assert.Equal(44, QualeniaTrust.Spki(cert).Length);
    }
}
