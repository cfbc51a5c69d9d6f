using System.Security.Cryptography;
using SolneRen;

namespace QuaraRia.Tests;

public class ChainReaderTests
{
    [Fact]
    public async Task MainDocumentIsReadAndVerified()
    {
        using var c = new StandInContainer();
        var main = await c.Reader.ReadMainAsync();
        Assert.Equal("index.html", main.Path);
        Assert.Equal(c.Bytes("index.html"), main.Bytes);
        // The reported hash is the lowercase hex SHA-256 of the returned bytes, which is also the
        // cache file's name below.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(main.Bytes)).ToLowerInvariant(), main.Sha256);
        Assert.Equal("text/html", main.ContentType);
    }

    [Fact]
    public async Task SubresourceIsServedByItsRequestPath()
    {
        using var c = new StandInContainer();
        var script = await c.Reader.ReadFileAsync("/app.js");
        Assert.NotNull(script);
        Assert.Equal(c.Bytes("app.js"), script.Bytes);
        Assert.Equal("application/javascript", script.ContentType);
    }

    [Fact]
    public async Task MissingPathIsNullAndDocumentPathTakesTheFallback()
    {
        using var c = new StandInContainer();
        Assert.Null(await c.Reader.ReadFileAsync("/missing.js"));
        // With the third argument true, an unknown path resolves to index.html instead of null.
        var page = await c.Reader.ReadFileAsync("/some/page", false, true);
        Assert.NotNull(page);
        Assert.Equal("index.html", page.Path);
    }

    [Fact]
    public async Task FileOfSeveralChunksIsJoinedInOrder()
    {
        using var c = new StandInContainer();
        // Two full chunks plus 1000 bytes, so the reader must fetch three chunks and join them in
        // order.
        var big = RandomNumberGenerator.GetBytes(XLayerRpc.XLayerRpcServer.ChunkSize * 2 + 1000);
        File.WriteAllBytes(Path.Combine(c.Folder, "big.bin"), big);
        var result = await c.Reader.ReadFileAsync("/big.bin");
        Assert.NotNull(result);
        Assert.Equal(3UL, result.ChunkCount);
        Assert.Equal(big, result.Bytes);
    }

    [Fact]
    public async Task CorruptCacheEntryIsNotServed()
    {
        using var c = new StandInContainer();
        var first = await c.Reader.ReadFileAsync("/app.js");
        // The first read leaves a cache entry named by the file's hash under the chain-cache
        // folder.
        var cacheFile = Path.Combine(AppPaths.DirPath("chain-cache"), first!.Sha256);
        Assert.True(File.Exists(cacheFile));
        File.WriteAllText(cacheFile, "tampered");
        // A new reader, still reaching the same server through the environment variable, must not
        // serve the tampered bytes; it returns the original content and rewrites the cache file
        // with it.
        var second = await new TapeChainReader().ReadFileAsync("/app.js");
        Assert.Equal(c.Bytes("app.js"), second!.Bytes);
        Assert.Equal(c.Bytes("app.js"), File.ReadAllBytes(cacheFile));
    }

    [Fact]
    public async Task RpcErrorThrowsWithItsMessage()
    {
        using var c = new StandInContainer();
        // The manifest is read while app.js still exists; after the file is deleted the server's
        // "path not found" error has to come back in the exception message.
        await c.Reader.ReadManifestAsync();
        File.Delete(Path.Combine(c.Folder, "app.js"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => c.Reader.ReadFileAsync("/app.js"));
        Assert.Contains("path not found", error.Message);
    }

    [Fact]
    public async Task StrictGateRefusesAnUnlistedMainHashAndServesWhenOff()
    {
        using var c = new StandInContainer();
        // The strict setting is process-wide, so the finally block turns it off again for the
        // tests that follow.
        ProfileSettings.SetStrictMainHash(true);
        try
        {
            // The signed policy can't be fetched here, and the stand-in's page is not the built-in hash.
            await Assert.ThrowsAsync<InvalidOperationException>(() => c.Reader.ReadMainAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => c.Reader.ReadFileAsync("/", false, true));
            // Subresources are read even while the main page is refused.
            Assert.NotNull(await c.Reader.ReadFileAsync("/app.js"));
        }
        finally
        {
            ProfileSettings.SetStrictMainHash(false);
        }
        Assert.Equal(c.Bytes("index.html"), (await c.Reader.ReadMainAsync()).Bytes);
    }
}
