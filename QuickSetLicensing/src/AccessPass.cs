/*
 * Decides whether the user holds a signed, unexpired access pass, read from a cache directory
 * under the temp path. The static facade forwards every call to one shared store. Each check
 * re-reads the pass file, verifies its RSA signature and claims, and reuses the last verification
 * result when the file text is unchanged. A directory watcher and two one-shot timers call Notify,
 * which re-checks the pass and raises Changed. Writes through TryStore must present the revision
 * read earlier, and Forget replaces that revision so a token fetched before sign-out is refused.
 */
namespace QuickSet.Runtime;

using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

public static class AccessPass
{
    const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAkp2Pg20C7ZRNqCyqa91I
Pko7Ft8gUj+T9yjmAos2HXVYMjPTGRRuN+4pl+8c3TaDX0lGAlq3srbkHBtYZgR3
ET1EOjavhnPV2dI83NEZQ1JKwMjTr7XMivXe8S3A5i/ySlFO2jQ1iT5u0BEVNogQ
tHkZEhk3hpKh7jDuU3inFcDTCciDfTRlOb6mFB55m2Hs3OuAVHAK05IVrKv+E0bT
ZQ5+59mccqqZa33YwLz7NPDVXj9w19RMWdiQbeD9oLL265YrUid+2CpMmcGzlijm
UUDVso9mEB5J3va5fQ7MKiXHGZorQ/3gHDM4QFu/M9OvBBZaw8DdG5NtayzFsMeK
rQIDAQAB
-----END PUBLIC KEY-----";

    /// <summary>
    /// Created on first use of AccessPass; its constructor creates the directory, starts watching
    /// it and runs an initial check.
    /// </summary>
    static readonly SignedAccessStore Store = new(Path.Combine(Path.GetTempPath(), "QuickSet", "OnlineCache"), PublicKeyPem);

    public static event Action? Changed { add => Store.Changed += value; remove => Store.Changed -= value; }
    public static string Revision => Store.Revision;
    public static bool SignedOut => Store.SignedOut;
    public static string? UserId => Store.UserId;
    public static string? Tier => Store.Tier;

    /// <summary>
    /// Either tier may compute, while IsValid keeps the store's default of requiring the supporter
    /// tier.
    /// </summary>
    public static bool CanCompute(out string reason) => Store.IsValid(out reason, requireSupporter: false);
    public static bool IsValid(out string reason) => Store.IsValid(out reason);
    public static DateTime? ExpiresUtc() => Store.ExpiresUtc();
    public static bool TryStore(string token, string revision) => Store.TryStore(token, revision);
    public static void Forget() => Store.Forget();
    public static void SignOut() => Store.Forget();
}

sealed class SignedAccessStore : IDisposable
{
    const string SignInMessage = "Couldn’t check for component updates. Make sure you’re signed in to your QuickSet account, then try again. If the problem persists, contact support.";

    readonly object sync = new();
    readonly string root;
    readonly string publicKey;
    readonly FileSystemWatcher watcher;
    readonly System.Threading.Timer expiryTimer;
    readonly System.Threading.Timer changeTimer;
    string? verifiedToken;
    Claims? verifiedClaims;
    bool revoked;
    internal event Action? Changed;
    internal SignedAccessStore(string directory, string key)
    {
        root = directory;
        publicKey = key;
        Directory.CreateDirectory(root);
        // Both timers start disarmed, and the static lambdas get the store through the state
        // argument instead of capturing it.
        expiryTimer = new(static value => ((SignedAccessStore)value!).Notify(), this, Timeout.Infinite, Timeout.Infinite);
        changeTimer = new(static value => ((SignedAccessStore)value!).Notify(), this, Timeout.Infinite, Timeout.Infinite);
        watcher = new(root)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        watcher.Changed += OnFileChanged;
        watcher.Created += OnFileChanged;
        watcher.Deleted += OnFileChanged;
        watcher.Renamed += OnFileChanged;
        watcher.Error += (_, _) => Notify();
        watcher.EnableRaisingEvents = true;
        IsValid(out _, requireSupporter: false);
    }
    void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        // Each event pushes the due time back to 30 ms, so a burst such as a temp write followed
        // by a rename produces one Notify, 30 ms after the last event.
        if (e.Name == "pass" || e.Name == "signed-out") changeTimer.Change(30, Timeout.Infinite);
    }
    void Notify()
    {
        IsValid(out _, false);
        Changed?.Invoke();
    }
    internal bool IsValid(out string reason, bool requireSupporter = true)
    {
        lock (sync)
        {
            // Preset so that every failure without a more specific reason, exceptions included,
            // reports the sign-in message.
            reason = SignInMessage;
            try
            {
                // The in-memory flag covers this process; the marker file also covers sign-out
                // recorded in the shared directory.
                if (revoked || File.Exists(LogoutPath) || !File.Exists(PassPath))
                    return false;
                var claims = Verify(File.ReadAllText(PassPath).Trim());
                if (claims is null)
                    return false;
                var now = DateTimeOffset.UtcNow;
                var issued = DateTimeOffset.FromUnixTimeSeconds(claims.issuedAt);
                var expires = DateTimeOffset.FromUnixTimeSeconds(claims.expiresAt);
                // Allows an hour of clock skew on issue: a pass issued at 12:00 UTC is accepted
                // from 11:00. Expiry is exclusive.
                if (now < issued.AddHours(-1) || now >= expires)
                {
                    reason = SignInMessage;
                    return false;
                }
                if (requireSupporter && claims.tier != "patreon")
                {
                    reason = "A QuickSet supporter account is required.";
                    return false;
                }
                // Arms a single callback at the expiry instant so listeners hear that the pass
                // lapsed; Verify caps the lifetime at six days, which keeps this delay small.
                expiryTimer.Change(expires - now, Timeout.InfiniteTimeSpan);
                reason = "valid";
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    Claims? Verify(string token)
    {
        // Caches by exact token text, failures included, so an unchanged bad file returns null
        // without repeating the RSA check.
        if (token == verifiedToken) return verifiedClaims;
        verifiedToken = token;
        verifiedClaims = null;
        try
        {
            // Expects a base64url payload, a dot, then a base64url signature computed over the
            // payload's ASCII text.
            var parts = token.Split('.');
            if (parts.Length != 2)
                return null;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Decode(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var claims = JsonSerializer.Deserialize<Claims>(Decode(parts[0]));
            // A uid must be present, the tier must be one of two known values, and the lifetime
            // must be positive and at most 518,400 seconds.
            if (claims is null || string.IsNullOrWhiteSpace(claims.uid) ||
                claims.expiresAt <= claims.issuedAt || claims.tier is not ("free" or "patreon") ||
                claims.expiresAt - claims.issuedAt > 6 * 24 * 60 * 60L)
            {
                return null;
            }
            // These calls throw for timestamps outside the supported range, so such claims fail in
            // the catch before they are cached.
            _ = DateTimeOffset.FromUnixTimeSeconds(claims.issuedAt);
            _ = DateTimeOffset.FromUnixTimeSeconds(claims.expiresAt);
            return verifiedClaims = claims;
        }
        catch
        {
            return null;
        }
    }
    internal DateTime? ExpiresUtc()
    {
        lock (sync)
            return IsValid(out _, requireSupporter: false) && verifiedClaims is not null
                ? DateTimeOffset.FromUnixTimeSeconds(verifiedClaims.expiresAt).UtcDateTime
                : null;
    }
    internal string? UserId { get { lock (sync) return IsValid(out _, false) ? verifiedClaims?.uid : null; } }
    internal string? Tier { get { lock (sync) return IsValid(out _, false) ? verifiedClaims?.tier : null; } }
    internal bool TryStore(string token, string expectedRevision)
    {
        lock (sync)
        {
            // Optimistic check: if Forget ran after the caller read Revision, the token is
            // refused.
            if (revision != expectedRevision) return false;
            // An empty token counts as a sign-out and reports success.
            if (string.IsNullOrWhiteSpace(token)) { Forget(); return true; }
            // Only the signature and claims are checked here, not the time window, so a
            // well-formed expired pass is still written.
            if (Verify(token) is null) return false;
            try
            {
                // Writing to a temp file and then moving it means readers never see a half-written
                // pass.
                File.WriteAllText(PassPath + ".tmp", token);
                File.Move(PassPath + ".tmp", PassPath, overwrite: true);
                if (File.Exists(LogoutPath)) File.Delete(LogoutPath);
                revoked = false;
            }
            catch { return false; }
        }
        // Raised after the lock is released; the re-check also arms the expiry timer for the new
        // pass.
        Notify();
        return true;
    }
    internal void Forget()
    {
        lock (sync)
        {
            // Stays revoked until a later TryStore succeeds; the new revision makes pending
            // TryStore calls fail.
            revoked = true;
            revision = Guid.NewGuid().ToString("N");
            verifiedToken = null;
            verifiedClaims = null;
            expiryTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try { File.WriteAllText(LogoutPath, "1"); } catch { }
            try { File.Delete(PassPath); } catch { }
        }
        // Raised without a re-check because IsValid now fails on the revoked flag anyway.
        Changed?.Invoke();
    }
    string PassPath => Path.Combine(root, "pass");
    string LogoutPath => Path.Combine(root, "signed-out");
    /// <summary>
    /// A fresh random value on each start, so revisions never match across processes.
    /// </summary>
    string revision = Guid.NewGuid().ToString("N");
    internal string Revision { get { lock (sync) return revision; } }
    internal bool SignedOut { get { lock (sync) return revoked || File.Exists(LogoutPath); } }
    static byte[] Decode(string input)
    {
        input = input.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 6-character input gets (4 − 2) % 4 = 2 '=' characters, and an
        // 8-character input gets none.
        input += new string('=', (4 - input.Length % 4) % 4);
        return Convert.FromBase64String(input);
    }
    public void Dispose()
    {
        watcher.Dispose();
        expiryTimer.Dispose();
        changeTimer.Dispose();
    }

    /// <summary>
    /// Lower-case property names match the JSON keys, because System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    sealed class Claims { public string? uid { get; set; } public string? tier { get; set; } public long issuedAt { get; set; } public long expiresAt { get; set; } }
}
