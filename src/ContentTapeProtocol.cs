using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace SolneRen;

/// <summary>
/// Fallback is kept apart from the listed Paths.
/// </summary>
internal sealed record TapeManifest(string Fallback, IReadOnlyList<string> Paths);

/// <summary>
/// Holds one fetched file's bytes with its hash, sizes and type.
/// </summary>
internal sealed record TapeFileResult(
    string Path,
    byte[] Bytes,
    string Sha256,
    ulong ChainSize,
    ulong ChunkCount,
    string ContentType);
