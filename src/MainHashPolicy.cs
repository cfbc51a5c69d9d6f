/*
 * Decides whether a 64-character hex SHA-256 hash is allowed to run, using a signed JSON policy
 * fetched over HTTP, cached on disk and mirrored in a static in-memory snapshot. Both remote and
 * disk text pass through TryParse, which checks the outer envelope, verifies an ECDSA signature
 * over a fixed prefix plus the payload, then validates every inner field. GetPolicyAsync picks the
 * higher-serial policy, drops anything below a persisted floor serial, and SavePolicy writes the
 * floor and the policy through temp files. RefreshGate serializes refreshes while Gate guards the
 * shared static fields.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolneRen;

internal static class MainHashPolicy
{
    /// <summary>
    /// Redirects are disabled on the client, so a 3xx answer from this location is not a success
    /// status and yields no remote policy.
    /// </summary>
    private const string PolicyUrl = "https://download.updates.example/pc-main-policy.json";
    private const string AllowedHost = "download.updates.example";
    /// <summary>
    /// The signature covers these UTF-8 bytes, including the trailing newline, followed by the
    /// payload, so a signature over the bare payload bytes does not verify; changing any byte here
    /// invalidates every existing signed policy.
    /// </summary>
    private const string Domain = "QuaraRia-PC-MAIN-POLICY/v1\n";
    /// <summary>
    /// Size cap on the outer JSON, applied to Content-Length, bytes streamed, cached file length
    /// and string length in TryParse.
    /// </summary>
    private const int MaxOuterBytes = 65536;
    private const int MaxPayloadBytes = 16384;
    /// <summary>
    /// A "previous" array with more entries than this, or a "revoked" array over MaxRevoked, makes
    /// the whole policy invalid.
    /// </summary>
    private const int MaxPrevious = 4;
    private const int MaxRevoked = 64;
    /// <summary>
    /// 90 days is 7,776,000 seconds, the longest allowed span from issuedAt to notAfter.
    /// </summary>
    private const long MaxPolicySeconds = 90L * 24 * 60 * 60;
    /// <summary>
    /// Hash accepted before any policy has been cached; compared ignoring case.
    /// </summary>
    private const string BuiltInMainSha256 = "9123409a8dfdbb15a126d8c22f530d0447ac349f6785c6c8552f42c4294859ce";
    private const string PolicyKeyId = "pc-main-v1";
    private const string PolicyPublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYLitDBq82OSphjRcgEQnXjFdsXiN44uMifRi//jcXnMwyXkfQoZnrrX4mwli57ADBIPSF1EKmVTBiUhURnH/bw==";
    /// <summary>
    /// The payload's registry and container fields must equal these two values, ignoring case.
    /// </summary>
    private const string RegistryAddress = "0xd6EFb7adCc9c83dC4924Ad56f6a8E4e969b9ADB6";
    private const string ContainerAddress = "0x685f01613654070D8974c1786F090Cee9343bEfF";
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        // A timeout throws, which GetPolicyAsync catches and treats as no remote policy.
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Lets only one GetPolicyAsync run at a time, network fetch included.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);
    /// <summary>
    /// Guards snapshot, snapshotAt and floorSerial.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Reused without disk or network access for five minutes, but only when refreshRemote is
    /// false.
    /// </summary>
    private static Policy? snapshot;
    private static DateTimeOffset snapshotAt;
    /// <summary>
    /// Highest serial this process has written to the floor file; it is only ever raised.
    /// </summary>
    private static long floorSerial;

    /// <summary>
    /// Swallows every exception, cancellation included, so callers can start it without awaiting.
    /// </summary>
    public static async Task PrefetchAsync(CancellationToken ct = default)
    {
        try { await GetPolicyAsync(ct, true).ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Reads the disk cache directly and ignores the in-memory snapshot.
    /// </summary>
    internal static bool HasCachedPolicy()
    {
        var policy = LoadCachedPolicy();
        return policy is not null && policy.IsCurrent(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns a fresh set each call, empty when no current cached policy exists; Accepted never
    /// holds a revoked hash because TryParse rejects that overlap.
    /// </summary>
    internal static HashSet<string> CachedAcceptedHashes()
    {
        var policy = LoadCachedPolicy();
        return policy is not null && policy.IsCurrent(DateTimeOffset.UtcNow)
            ? new HashSet<string>(policy.Accepted, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public static async Task<bool> IsAllowedAsync(string? actualHash, CancellationToken ct = default)
    {
        // Malformed input is rejected before any file or network access.
        if (!IsHex64(actualHash)) return false;
        var cached = LoadCachedPolicy();
        if (string.Equals(actualHash, BuiltInMainSha256, StringComparison.OrdinalIgnoreCase))
        {
            // With no cache on disk the built-in hash is accepted at once and a refresh starts in
            // the background.
            if (cached is null)
            {
                _ = PrefetchAsync();
                return true;
            }
            _ = PrefetchAsync();
            // Once a cache exists, the built-in hash also needs a current cached policy that lists
            // it; an expired cache gives false even while the background refresh runs.
            return cached.IsCurrent(DateTimeOffset.UtcNow) && cached.Accepts(actualHash);
        }
        // Every other hash waits for a remote refresh, which falls back to a current cached copy
        // when the fetch fails.
        var policy = await GetPolicyAsync(ct, true).ConfigureAwait(false);
        return policy is not null && policy.Accepts(actualHash);
    }

    private static async Task<Policy?> GetPolicyAsync(CancellationToken ct, bool refreshRemote = false)
    {
        // Cancellation throws here, before the try, so Release is never called without a matching
        // wait.
        await RefreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;
            lock (Gate)
            {
                if (!refreshRemote && snapshot is not null && now - snapshotAt < TimeSpan.FromMinutes(5))
                    return snapshot;
            }
            var cached = LoadCachedPolicy();
            if (!refreshRemote && cached is not null && cached.IsCurrent(now))
            {
                lock (Gate)
                {
                    snapshot = cached;
                    snapshotAt = now;
                }
                return cached;
            }

            Policy? remote = null;
            // Network errors, timeouts, cancellation and parse failures all leave remote null.
            try { remote = await FetchRemoteAsync(ct).ConfigureAwait(false); }
            catch { }
            var floor = LoadFloor();
            if (remote is not null && remote.Serial < floor) remote = null;
            // The remote copy wins on equal serials: cached 7 and remote 7 gives remote.
            var best = BestPolicy(cached, remote);
            if (best is not null && best.Serial < floor) best = null;
            // The chosen policy may be expired: with remote serial 9 expired and cached serial 8
            // current, this branch is skipped and the cached copy is returned below without
            // saving.
            if (best is not null && best.IsCurrent(now))
            {
                // Saved before being published to the snapshot.
                SavePolicy(best);
                lock (Gate)
                {
                    snapshot = best;
                    snapshotAt = now;
                }
                return best;
            }
            if (cached is not null && cached.IsCurrent(now))
            {
                lock (Gate)
                {
                    snapshot = cached;
                    snapshotAt = now;
                }
                return cached;
            }
            // No current valid policy; IsAllowedAsync then rejects the hash.
            return null;
        }
        finally
        {
            RefreshGate.Release();
        }
    }

    private static Policy? BestPolicy(Policy? cached, Policy? remote)
    {
        if (cached is null) return remote;
        if (remote is null) return cached;
        if (remote.Serial < cached.Serial) return cached;
        return remote;
    }

    private static async Task<Policy?> FetchRemoteAsync(CancellationToken ct)
    {
        // Reading headers first lets the body be streamed under the size cap instead of buffered
        // whole.
        using var response = await Http.GetAsync(PolicyUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        // A missing Content-Length passes here and is bounded by the read loop.
        if (response.Content.Headers.ContentLength is > MaxOuterBytes) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);
            if (read == 0) break;
            // After 65,000 bytes, a further 8,192-byte read would pass 65,536, so the response is
            // dropped.
            if (buffer.Length + read > MaxOuterBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        // TryParse then checks the decoded string's character count as well.
        var raw = Encoding.UTF8.GetString(buffer.ToArray());
        return TryParse(raw, out var policy) ? policy : null;
    }

    private static Policy? LoadCachedPolicy()
    {
        try
        {
            var path = AppPaths.FilePath("main-policy.json");
            // Cached text is reparsed and its signature reverified on every load.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxOuterBytes) return null;
            if (!TryParse(File.ReadAllText(path), out var policy) || policy is null) return null;
            var floor = LoadFloor();
            return policy.Serial < floor ? null : policy;
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing, unreadable or malformed floor file yields 0, which lets any serial of 1 or more
    /// through.
    /// </summary>
    private static long LoadFloor()
    {
        try
        {
            var path = AppPaths.FilePath("main-policy-floor.json");
            if (!File.Exists(path)) return 0;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("serial", out var serial) && serial.TryGetInt64(out var value) ? value : 0;
        }
        catch { return 0; }
    }

    private static void SavePolicy(Policy policy)
    {
        try
        {
            AppPaths.Ensure();
            lock (Gate)
            {
                // Taking the larger of memory and disk means a lowered or deleted floor file
                // cannot drop below what this process has already written.
                floorSerial = Math.Max(floorSerial, LoadFloor());
                // An older policy leaves both files untouched.
                if (policy.Serial < floorSerial) return;
                floorSerial = policy.Serial;
                var floorPath = AppPaths.FilePath("main-policy-floor.json");
                var floorTemp = floorPath + ".tmp";
                File.WriteAllText(floorTemp, JsonSerializer.Serialize(new { serial = policy.Serial }), new UTF8Encoding(false));
                // Writing a temp file and moving it over the target means readers see either the
                // old or the new content whole.
                File.Move(floorTemp, floorPath, true);
            }
            // The floor is written first, so if the policy write fails the older policy file falls
            // below the floor and LoadCachedPolicy rejects it.
            var path = AppPaths.FilePath("main-policy.json");
            var temp = path + ".tmp";
            // The raw signed envelope is stored verbatim so it reverifies on load.
            File.WriteAllText(temp, policy.RawOuter, new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        catch { }
    }

    /// <summary>
    /// Runs the full validation and signature check but discards the parsed policy.
    /// </summary>
    internal static bool VerifyPolicyForTest(string rawOuter)
    {
        return TryParse(rawOuter, out _);
    }

    private static bool TryParse(string rawOuter, out Policy? policy)
    {
        policy = null;
        try
        {
            // This compares characters, not bytes.
            if (rawOuter.Length > MaxOuterBytes) return false;
            using var outer = JsonDocument.Parse(rawOuter);
            var root = outer.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("payload", out var payloadElement) || payloadElement.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("signature", out var signatureElement) || signatureElement.ValueKind != JsonValueKind.String)
                return false;
            // Any key besides payload and signature rejects the envelope.
            foreach (var property in root.EnumerateObject())
                if (property.Name is not ("payload" or "signature")) return false;

            // Invalid base64 throws and ends in false through the catch below.
            var payload = Convert.FromBase64String(payloadElement.GetString() ?? "");
            if (payload.Length == 0 || payload.Length > MaxPayloadBytes) return false;
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PolicyPublicKeySpki), out _);
            // The signature is DER-encoded ECDSA over SHA-256, checked before the payload is
            // parsed, so unsigned content is never interpreted.
            if (!ecdsa.VerifyData(Combine(Domain, payload), Convert.FromBase64String(signatureElement.GetString() ?? ""),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return false;

            using var inner = JsonDocument.Parse(payload);
            var e = inner.RootElement;
            if (e.ValueKind != JsonValueKind.Object) return false;
            var allowed = new HashSet<string>(StringComparer.Ordinal)
            {
                "schema", "keyId", "product", "channel", "chainId", "registry", "container", "path",
                "serial", "issuedAt", "notAfter", "current", "previous", "revoked", "notes"
            };
            // Any key outside this allow-list rejects the policy.
            foreach (var property in e.EnumerateObject())
                if (!allowed.Contains(property.Name)) return false;

            // Missing or non-integer numbers become 0 and fail the checks below; GetString on a
            // non-string value throws and also ends in false.
            var schema = e.TryGetProperty("schema", out var schemaElement) && schemaElement.TryGetInt32(out var schemaValue) ? schemaValue : 0;
            var keyId = e.TryGetProperty("keyId", out var keyIdElement) ? keyIdElement.GetString() ?? "" : "";
            var product = e.TryGetProperty("product", out var productElement) ? productElement.GetString() ?? "" : "";
            var channel = e.TryGetProperty("channel", out var channelElement) ? channelElement.GetString() ?? "" : "";
            var chainId = e.TryGetProperty("chainId", out var chainElement) && chainElement.TryGetInt64(out var chainValue) ? chainValue : 0;
            var registry = e.TryGetProperty("registry", out var registryElement) ? registryElement.GetString() ?? "" : "";
            var container = e.TryGetProperty("container", out var containerElement) ? containerElement.GetString() ?? "" : "";
            var file = e.TryGetProperty("path", out var pathElement) ? pathElement.GetString() ?? "" : "";
            var serial = e.TryGetProperty("serial", out var serialElement) && serialElement.TryGetInt64(out var serialValue) ? serialValue : 0;
            var issuedAt = e.TryGetProperty("issuedAt", out var issuedElement) && issuedElement.TryGetInt64(out var issuedValue) ? issuedValue : 0;
            var notAfter = e.TryGetProperty("notAfter", out var expiryElement) && expiryElement.TryGetInt64(out var expiryValue) ? expiryValue : 0;
            // Lowercased so it matches the lowercased previous and revoked entries.
            var current = (e.TryGetProperty("current", out var currentElement) ? currentElement.GetString() ?? "" : "").ToLowerInvariant();
            var notes = e.TryGetProperty("notes", out var notesElement) ? notesElement.GetString() ?? "" : "";
            // Example: issuedAt 1,000,000 and notAfter 8,776,000 spans exactly 7,776,000 seconds
            // and passes; one second more fails. chainId must equal 196.
            if (schema != 1 || !string.Equals(keyId, PolicyKeyId, StringComparison.Ordinal) ||
                !string.Equals(product, "quararia-pc", StringComparison.Ordinal) || !string.Equals(channel, "release", StringComparison.Ordinal) ||
                chainId != 196 || !string.Equals(registry, RegistryAddress, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(container, ContainerAddress, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(file, "index.html", StringComparison.Ordinal) ||
                serial < 1 || issuedAt < 1 || notAfter <= issuedAt || notAfter - issuedAt > MaxPolicySeconds || notes.Length > 2000 || !IsHex64(current)) return false;

            // Both arrays must be present, though either may be empty.
            var previous = ReadHashes(e, "previous", MaxPrevious);
            var revoked = ReadHashes(e, "revoked", MaxRevoked);
            if (previous is null || revoked is null) return false;
            // Current and previous hashes must not appear in revoked.
            if (revoked.Contains(current) || previous.Any(revoked.Contains)) return false;
            var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { current };
            foreach (var value in previous) accepted.Add(value);
            if (accepted.Count == 0) return false;

            policy = new Policy(serial, issuedAt, notAfter, current, previous, revoked, accepted, rawOuter);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null for a missing or non-array property, a non-hex entry, a duplicate, or too many
    /// entries: with max 4, a fifth distinct hash makes Count 5 and rejects the list.
    /// </summary>
    private static HashSet<string>? ReadHashes(JsonElement root, string name, int max)
    {
        if (!root.TryGetProperty(name, out var array) || array.ValueKind != JsonValueKind.Array) return null;
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in array.EnumerateArray())
        {
            // Lowercasing first makes case-only duplicates fail the Add.
            var value = (item.GetString() ?? "").ToLowerInvariant();
            if (!IsHex64(value) || !values.Add(value) || values.Count > max) return null;
        }
        return values;
    }

    private static byte[] Combine(string domain, byte[] payload)
    {
        // Produces the exact byte sequence the signature was made over: prefix bytes, then payload
        // bytes.
        var prefix = Encoding.UTF8.GetBytes(domain);
        var data = new byte[prefix.Length + payload.Length];
        Buffer.BlockCopy(prefix, 0, data, 0, prefix.Length);
        Buffer.BlockCopy(payload, 0, data, prefix.Length, payload.Length);
        return data;
    }

    private static bool IsHex64(string? value)
    {
        // Accepts upper- and lower-case hex digits.
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Accepted holds current plus previous; every set ignores case.
    /// </summary>
    private sealed record Policy(long Serial, long IssuedAt, long NotAfter, string Current, HashSet<string> Previous,
        HashSet<string> Revoked, HashSet<string> Accepted, string RawOuter)
    {
        public bool IsCurrent(DateTimeOffset now)
        {
            var unix = now.ToUnixTimeSeconds();
            // Allows 300 seconds of clock skew on issuedAt: issued 299 seconds ahead of now is
            // current, 301 is not. NotAfter itself is already expired.
            return IssuedAt <= unix + 300 && NotAfter > unix;
        }

        public bool Accepts(string hash) => Accepted.Contains(hash) && !Revoked.Contains(hash);
    }
}
