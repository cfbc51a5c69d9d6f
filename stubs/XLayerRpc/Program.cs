// Stand-in for X Layer's JSON-RPC node and the registry contract, which can't be reached here.
// It serves one folder as the main container: POST eth_call with the six registry selectors the
// app's Abi.cs builds (pathCount, pathsRange, fallbackPath, fileInfo, read, readRange) is decoded
// and answered ABI-encoded from the folder's files. A path the folder lacks gets a JSON-RPC error,
// as a reverted call would. Usage: dotnet run --project stubs/XLayerRpc -- FOLDER PORT
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace XLayerRpc;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length != 2 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("usage: XLayerRpc FOLDER PORT");
            Environment.Exit(2);
            return;
        }
        using var server = XLayerRpcServer.Start(args[0], port);
        Console.WriteLine($"X Layer RPC stand-in on {server.Url} serving {Path.GetFullPath(args[0])}");
        Thread.Sleep(Timeout.Infinite);
    }
}

public sealed class XLayerRpcServer : IDisposable
{
    /// <summary>
    /// The registry stores content in chunks of this many bytes; fileInfo reports the count.
    /// </summary>
    public const int ChunkSize = 24_576;

    private readonly HttpListener listener = new();
    private readonly string folder;

    private XLayerRpcServer(string folder, int port)
    {
        this.folder = Path.GetFullPath(folder);
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
    }

    public string Url { get; }

    public static XLayerRpcServer Start(string folder, int port)
    {
        var server = new XLayerRpcServer(folder, port);
        server.listener.Start();
        _ = Task.Run(server.AcceptLoopAsync);
        return server;
    }

    public void Dispose() => listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        using var response = context.Response;
        // One request a connection, so no client reuses a connection of a server already stopped.
        response.KeepAlive = false;
        if (context.Request.HttpMethod != "POST")
        {
            response.StatusCode = 405;
            return;
        }
        object? id = null;
        string answer;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            using var doc = JsonDocument.Parse(reader.ReadToEnd());
            id = doc.RootElement.GetProperty("id").Clone();
            var method = doc.RootElement.GetProperty("method").GetString();
            if (method != "eth_call")
            {
                answer = Error(id, -32601, "method not found: " + method);
            }
            else
            {
                var data = doc.RootElement.GetProperty("params")[0].GetProperty("data").GetString() ?? "";
                answer = Result(id, "0x" + Convert.ToHexString(Call(Convert.FromHexString(data[2..]))).ToLowerInvariant());
            }
        }
        catch (RevertException ex)
        {
            answer = Error(id, 3, "execution reverted: " + ex.Message);
        }
        catch (Exception ex)
        {
            answer = Error(id, -32602, "invalid request: " + ex.Message);
        }
        var bytes = Encoding.UTF8.GetBytes(answer);
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes);
    }

    private byte[] Call(byte[] data)
    {
        var selector = Convert.ToHexString(data, 0, 4).ToLowerInvariant();
        var args = data[4..];
        var paths = ListPaths();
        switch (selector)
        {
            case "b554782b": // pathCount(address)
                return Word((ulong)paths.Count);
            case "b056072c": // pathsRange(address, start, count)
            {
                var start = (int)Math.Min(ReadWord(args, 1), (ulong)paths.Count);
                var count = (int)Math.Min(ReadWord(args, 2), (ulong)(paths.Count - start));
                return EncodeStringArray(paths.GetRange(start, count));
            }
            case "a76c7713": // fallbackPath(address)
                return EncodeDynamic(Encoding.UTF8.GetBytes(paths.Contains("index.html") ? "index.html" : ""));
            case "6c609107": // fileInfo(address, string)
            {
                var file = Resolve(paths, ReadString(args, 1));
                var content = File.ReadAllBytes(file);
                var chunks = (content.Length + ChunkSize - 1) / ChunkSize;
                var updated = (ulong)new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToUnixTimeSeconds();
                return [.. Word((ulong)content.Length), .. Word(5 * 32), .. SHA256.HashData(content),
                    .. Word(updated), .. Word((ulong)chunks), .. EncodeTail(Encoding.UTF8.GetBytes(ContentType(file)))];
            }
            case "ccaa7afb": // read(address, string)
                return EncodeDynamic(File.ReadAllBytes(Resolve(paths, ReadString(args, 1))));
            case "15a4cae2": // readRange(address, string, start, length)
            {
                var content = File.ReadAllBytes(Resolve(paths, ReadString(args, 1)));
                var start = (int)Math.Min(ReadWord(args, 2), (ulong)content.Length);
                var length = (int)Math.Min(ReadWord(args, 3), (ulong)(content.Length - start));
                return EncodeDynamic(content.AsSpan(start, length).ToArray());
            }
            default:
                throw new RevertException("unknown selector 0x" + selector);
        }
    }

    private List<string> ListPaths()
    {
        var paths = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(folder, p).Replace(Path.DirectorySeparatorChar, '/'))
            .ToList();
        paths.Sort(StringComparer.Ordinal);
        return paths;
    }

    private string Resolve(List<string> paths, string path)
    {
        // Only a path from the listing is opened, so nothing outside the folder is reachable.
        if (!paths.Contains(path, StringComparer.Ordinal)) throw new RevertException("path not found: " + path);
        return Path.Combine(folder, path.Replace('/', Path.DirectorySeparatorChar));
    }

    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html",
        ".js" or ".mjs" => "application/javascript",
        ".css" => "text/css",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".txt" => "text/plain",
        _ => "application/octet-stream"
    };

    private static ulong ReadWord(byte[] args, int index)
    {
        var word = args.AsSpan(index * 32, 32);
        if (word[..24].IndexOfAnyExcept((byte)0) >= 0) throw new RevertException("uint exceeds uint64");
        return (ulong)new BigInteger(word, isUnsigned: true, isBigEndian: true);
    }

    /// <summary>
    /// Reads the string whose offset, counted from the start of the arguments, is in word
    /// offsetWord.
    /// </summary>
    private static string ReadString(byte[] args, int offsetWord)
    {
        var offset = (int)ReadWord(args, offsetWord);
        var length = (int)ReadWord(args, offset / 32);
        return Encoding.UTF8.GetString(args, offset + 32, length);
    }

    private static byte[] Word(ulong value)
    {
        var word = new byte[32];
        for (var i = 0; i < 8; i++) word[31 - i] = (byte)(value >> (8 * i));
        return word;
    }

    /// <summary>
    /// Length word, then the bytes padded to whole words.
    /// </summary>
    private static byte[] EncodeTail(byte[] value) =>
        [.. Word((ulong)value.Length), .. value, .. new byte[(32 - value.Length % 32) % 32]];

    private static byte[] EncodeDynamic(byte[] value) => [.. Word(32), .. EncodeTail(value)];

    private static byte[] EncodeStringArray(List<string> values)
    {
        // Element offsets count from the word after the array length.
        var heads = new List<byte>();
        var tails = new List<byte>();
        foreach (var value in values)
        {
            heads.AddRange(Word((ulong)(values.Count * 32 + tails.Count)));
            tails.AddRange(EncodeTail(Encoding.UTF8.GetBytes(value)));
        }
        return [.. Word(32), .. Word((ulong)values.Count), .. heads, .. tails];
    }

    private static string Result(object? id, string result) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result });

    private static string Error(object? id, int code, string message) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message } });

    private sealed class RevertException(string message) : Exception(message);
}
