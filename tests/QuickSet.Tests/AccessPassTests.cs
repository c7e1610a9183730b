/*
 * Tests the static sign-in state in AccessPass. With the pass forgotten, both checks fail with the
 * same reason, which mentions signing in. TryStore refuses tokens it cannot verify, and storing
 * against a stale revision is refused. A blank token stored against the current revision signs
 * out, moves the revision on and raises Changed. Test parallelization is switched off for the
 * whole assembly, because these tests and the component tests share this static state.
 */
using System.Text;
using QuickSet.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickSet.Tests;

public class AccessPassTests
{
    /// <summary>
    /// Encodes text as unpadded base64url: the '=' padding is trimmed, '+' becomes '-' and '/'
    /// becomes '_'. This lets the test build token parts without a real signer.
    /// </summary>
    static string Part(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void RefusesEveryPassItCannotVerify()
    {
        // Start from no stored pass so the refusal reason is the one for a signed-out user.
        AccessPass.Forget();
        Assert.False(AccessPass.IsValid(out var reason));
        Assert.False(AccessPass.CanCompute(out var computeReason));
        Assert.Contains("signed in", reason);
        Assert.Equal(reason, computeReason);
        Assert.Null(AccessPass.UserId);
        Assert.Null(AccessPass.ExpiresUtc());

        var claims = Part("{\"uid\":\"u1\",\"tier\":\"patreon\",\"issuedAt\":1,\"expiresAt\":2}");
        Assert.False(AccessPass.TryStore("not-a-token", AccessPass.Revision));
        // Three dot-separated parts is refused. The next line gives the two-part shape a 256-byte
        // signature that cannot verify, and the one after it gives a signature that is not
        // base64url.
        Assert.False(AccessPass.TryStore(claims + "." + claims + "." + claims, AccessPass.Revision));
        Assert.False(AccessPass.TryStore(claims + "." + Part(new string('x', 256)), AccessPass.Revision));
        Assert.False(AccessPass.TryStore(claims + ".%%%", AccessPass.Revision));
        Assert.False(AccessPass.CanCompute(out _));
    }

    [Fact]
    public void StaleRevisionIsRefusedAndBlankTokenForgets()
    {
        var revision = AccessPass.Revision;
        // A mismatched revision is refused and the revision is left alone, even for a blank token.
        Assert.False(AccessPass.TryStore("", "stale-" + revision));
        Assert.Equal(revision, AccessPass.Revision);

        var changed = 0;
        Action count = () => changed++;
        AccessPass.Changed += count;
        try
        {
            // Only whitespace counts as blank here, so the pass is forgotten, the revision changes
            // and Changed fires at least once.
            Assert.True(AccessPass.TryStore(" ", revision));
            Assert.True(AccessPass.SignedOut);
            Assert.NotEqual(revision, AccessPass.Revision);
            Assert.True(changed >= 1);

            var before = changed;
            var second = AccessPass.Revision;
            AccessPass.SignOut();
            Assert.True(AccessPass.SignedOut);
            Assert.NotEqual(second, AccessPass.Revision);
            Assert.True(changed > before);
        }
        finally
        {
            AccessPass.Changed -= count;
        }
    }
}
