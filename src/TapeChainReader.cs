/*
 * Loads files from an on-chain registry through JSON-RPC eth_call requests and returns their bytes
 * only after they match the size and SHA-256 the registry declares. ReadFileAsync first gets the
 * path listing from ReadManifestAsync, which keeps it in memory. ReadListedAsync then fetches the
 * file's info and tries the disk cache keyed by the declared hash. Otherwise it pulls the content
 * in one call or in ranges through ReadContentAsync. Every request goes through CallAsync, which
 * builds the JSON-RPC body and unwraps the hex result for the Abi decoders.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolneRen;

/// <summary>
/// Fallback is the path served for unlisted paths when document fallback is requested;
/// ReadFileAsync treats an empty string as no fallback.
/// </summary>
internal sealed record TapeManifest(string Fallback, IReadOnlyList<string> Paths);

/// <summary>
/// Sha256 is the registry's declared hex hash that the bytes were checked against, and ChainSize is
/// the declared size in bytes.
/// </summary>
internal sealed record TapeFileResult(
    string Path,
    byte[] Bytes,
    string Sha256,
    ulong ChainSize,
    ulong ChunkCount,
    string ContentType);

/// <summary>
/// Reads the main container from the registry contract on X Layer (chain 196) by JSON-RPC
/// eth_call. Every file's bytes are checked against the size and SHA-256 the registry declares;
/// verified content is kept in chain-cache by its SHA-256 and reused only while it still hashes
/// right.
/// </summary>
internal sealed class TapeChainReader
{
    private const string MainnetRpcUrl = "https://rpc.xlayer.tech";
    /// <summary>
    /// Paths requested per registry call; 450 listed paths are read as pages of 200, 200 and 50.
    /// </summary>
    private const ulong PathsPageSize = 200;
    /// <summary>
    /// Shared by every reader instance; the 20-second timeout applies to each single RPC request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string rpcUrl;
    /// <summary>
    /// One file per declared content hash, written by SaveToCache.
    /// </summary>
    private readonly string cacheDir = AppPaths.DirPath("chain-cache");
    /// <summary>
    /// Serializes manifest reads so concurrent callers don't fetch the listing twice; a waiting
    /// caller gets the copy the first one stored.
    /// </summary>
    private readonly SemaphoreSlim manifestGate = new(1, 1);
    private TapeManifest? manifest;
    /// <summary>
    /// Incremented atomically per request so concurrent calls carry distinct JSON-RPC ids.
    /// </summary>
    private long rpcId;

    public TapeChainReader()
    {
        // QUARARIA_XLAYER_RPC points the reader at another node, such as the stand-in in stubs/.
        var configured = Environment.GetEnvironmentVariable("QUARARIA_XLAYER_RPC");
        // An unset or whitespace-only value selects the mainnet endpoint; a set value is trimmed.
        rpcUrl = string.IsNullOrWhiteSpace(configured) ? MainnetRpcUrl : configured.Trim();
    }

    public async Task<TapeManifest> ReadManifestAsync(bool bypassCache = false)
    {
        await manifestGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // bypassCache still refetches and replaces the stored manifest, so later callers see
            // the fresh listing. If any call throws, the previous manifest stays and the gate is
            // released in finally.
            if (!bypassCache && manifest is not null) return manifest;
            var count = Abi.DecodeUInt(await CallAsync(Abi.PathCountCall(TrustKeys.Registry, TrustKeys.Container)).ConfigureAwait(false));
            var paths = new List<string>();
            // The list is read in pages so one call never asks the node for an unbounded array.
            for (ulong start = 0; start < count; start += PathsPageSize)
            {
                var page = Abi.DecodeStringArray(await CallAsync(Abi.PathsRangeCall(
                    TrustKeys.Registry, TrustKeys.Container, start, Math.Min(PathsPageSize, count - start))).ConfigureAwait(false));
                // An empty page ends the loop early, so Paths can hold fewer entries than the
                // declared count.
                if (page.Count == 0) break;
                paths.AddRange(page);
            }
            var fallback = Abi.DecodeString(await CallAsync(Abi.FallbackPathCall(TrustKeys.Registry, TrustKeys.Container)).ConfigureAwait(false));
            manifest = new TapeManifest(fallback, paths);
            Log.Write($"chain: manifest paths={paths.Count} fallback={(fallback.Length == 0 ? "(none)" : fallback)}");
            return manifest;
        }
        finally
        {
            manifestGate.Release();
        }
    }

    /// <summary>
    /// Null when the path is not in the container. With documentFallback, a path the container
    /// lacks is served from the manifest's Fallback path instead, when it has one.
    /// </summary>
    public async Task<TapeFileResult?> ReadFileAsync(string path, bool bypassCache = false, bool documentFallback = false)
    {
        // Percent-escapes are decoded and leading slashes dropped, so "/docs%2Fa.txt" is looked up
        // as "docs/a.txt"; the match is exact and case-sensitive.
        var relative = Uri.UnescapeDataString(path).TrimStart('/');
        var listing = await ReadManifestAsync(bypassCache).ConfigureAwait(false);
        if (!listing.Paths.Contains(relative, StringComparer.Ordinal))
        {
            if (!documentFallback || listing.Fallback.Length == 0) return null;
            // The fallback path is passed on as is and is not itself looked up in Paths.
            relative = listing.Fallback;
        }
        // result.Path is the path actually read, so after a fallback the strict check below
        // applies to the fallback path, not the requested one.
        var result = await ReadListedAsync(relative, bypassCache).ConfigureAwait(false);
        // Strict mode gives out the main document only when the signed policy allows its hash.
        if (string.Equals(result.Path, TrustKeys.MainPath, StringComparison.Ordinal) && ProfileSettings.StrictMainHash
            && !await MainHashPolicy.IsAllowedAsync(result.Sha256).ConfigureAwait(false))
        {
            Log.Write($"chain: main hash not allowed {result.Sha256[..12]}…");
            throw new InvalidOperationException("main document hash is not allowed by the signed policy: " + result.Sha256);
        }
        return result;
    }

    public async Task<TapeFileResult> ReadMainAsync(bool bypassCache = false)
    {
        // documentFallback stays off, so null here means the main path is not listed.
        return await ReadFileAsync(TrustKeys.MainPath, bypassCache).ConfigureAwait(false)
            ?? throw new InvalidOperationException("main document missing from container: " + TrustKeys.MainPath);
    }

    private async Task<TapeFileResult> ReadListedAsync(string path, bool bypassCache)
    {
        // Declared size, hash, chunk count and content type come from the registry on every read,
        // even when the bytes then come from cache.
        var info = Abi.DecodeFileInfo(await CallAsync(Abi.FileInfoCall(TrustKeys.Registry, TrustKeys.Container, path)).ConfigureAwait(false));
        // The cache is keyed by content hash, so paths with the same declared hash share one
        // entry.
        var cachePath = Path.Combine(cacheDir, info.Sha256);
        byte[]? bytes = null;
        // bypassCache skips reading the cache, but a fresh read is still written back below.
        if (!bypassCache && File.Exists(cachePath))
        {
            var cached = await File.ReadAllBytesAsync(cachePath).ConfigureAwait(false);
            // A cached file failing the size or hash check falls through to a fresh read, whose
            // result then overwrites it.
            if (Matches(cached, info)) bytes = cached;
            else Log.Write($"chain: cache entry corrupt, re-reading {path}");
        }
        if (bytes is null)
        {
            bytes = await ReadContentAsync(path, info).ConfigureAwait(false);
            if (!Matches(bytes, info))
            {
                // Bytes that fail the check are neither cached nor returned.
                throw new InvalidDataException($"on-chain content of {path} does not match its declared size and SHA-256");
            }
            SaveToCache(cachePath, bytes);
        }
        return new TapeFileResult(path, bytes, info.Sha256, info.Size, info.ChunkCount, info.ContentType);
    }

    private async Task<byte[]> ReadContentAsync(string path, Abi.FileInfo info)
    {
        // Zero or one chunk is read with a single call for the whole file.
        if (info.ChunkCount <= 1)
        {
            return Abi.DecodeBytes(await CallAsync(Abi.ReadCall(TrustKeys.Registry, TrustKeys.Container, path)).ConfigureAwait(false));
        }
        // The declared size is split into ChunkCount consecutive byte ranges.
        var rangeLength = (info.Size + info.ChunkCount - 1) / info.ChunkCount;
        using var content = new MemoryStream();
        // Ranges use ceiling division: Size 10 with 3 chunks gives length 4, read as 0–4, 4–8 and
        // 8–10, the last capped by Math.Min.
        for (ulong start = 0; start < info.Size; start += rangeLength)
        {
            var part = Abi.DecodeBytes(await CallAsync(Abi.ReadRangeCall(
                TrustKeys.Registry, TrustKeys.Container, path, start, Math.Min(rangeLength, info.Size - start))).ConfigureAwait(false));
            // Parts are appended in order without a length check; the caller's Matches check
            // covers the joined result.
            content.Write(part);
        }
        return content.ToArray();
    }

    /// <summary>
    /// Size is compared before hashing; ToHexString gives upper case, so the hash comparison
    /// ignores case.
    /// </summary>
    private static bool Matches(byte[] bytes, Abi.FileInfo info) =>
        (ulong)bytes.LongLength == info.Size
        && string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), info.Sha256, StringComparison.OrdinalIgnoreCase);

    private static void SaveToCache(string cachePath, byte[] bytes)
    {
        try
        {
            // Creates the cache directory on first write.
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            // A unique temp name lets two readers of the same file write at once.
            var tmp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // The rename replaces any existing entry, corrupt or not, only after the whole file is
            // written, so the hash-named file does not appear half-written.
            File.Move(tmp, cachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Cache failures are logged and swallowed; the caller still returns the verified
            // bytes.
            Log.Write($"chain: cache write failed: {ex.Message}");
        }
    }

    private async Task<string> CallAsync(string data)
    {
        var id = Interlocked.Increment(ref rpcId);
        // Each request is an eth_call to the registry at the latest block, with data being the hex
        // calldata built by the Abi helpers.
        var body = JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            id,
            method = "eth_call",
            @params = new object[] { new { to = TrustKeys.Registry, data }, "latest" }
        });
        using var response = await Http.PostAsync(rpcUrl, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Only the status code and reason reach the exception; the body text read above is not
        // included.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"X Layer RPC HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // An error member that is present but null is ignored; an object error contributes its
        // message, and any other shape contributes its raw JSON.
        if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null)
        {
            var message = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var m)
                ? m.GetString() ?? "" : error.ToString();
            throw new InvalidOperationException("X Layer RPC error: " + message);
        }
        // A missing or non-string result throws, so callers always receive the hex string the Abi
        // decoders expect.
        if (!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("X Layer RPC answer has no result");
        }
        return result.GetString()!;
    }
}
