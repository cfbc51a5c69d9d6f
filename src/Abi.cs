/*
 * Builds hex call data for contract calls and decodes their hex results, using the ABI layout of
 * 32-byte big-endian words, where dynamic values sit in a tail reached by byte offsets. Each *Call
 * method puts a fixed four-byte selector in front of its head words and any string tail. Each
 * Decode* method turns the result into bytes with HexToBytes and checks the minimum word count. It
 * then follows offsets through ReadOffset, ReadLength and ReadStringAt, which bounds-check every
 * step and throw InvalidDataException on malformed input. No state is shared between calls.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SolneRen;

internal static class Abi
{
    /// <summary>
    /// Caps any single string or byte payload at 16 MiB, both when encoding a path and when
    /// decoding a result, so a large length word in a result cannot request a huge allocation.
    /// </summary>
    private const int MaxDynamicBytes = 16 * 1024 * 1024;

    public static string FileInfoCall(string registryAddress, string container, string path)
    {
        // The head is the padded address and then the byte offset of the path's tail; 64 is right
        // because the head holds two 32-byte words, so the tail starts at byte 64.
        var args = new[] { WordAddress(container), WordUInt(64), EncodeStringTail(path) };
        return "0x6c609107" + EncodeArgs(args);
    }

    public static string ReadRangeCall(string registryAddress, string container, string path, ulong start, ulong length)
    {
        // Four head words (address, offset, start, length) make 128 bytes, so the path tail begins
        // at offset 128; adding or removing a head argument means changing this offset.
        var args = new[] { WordAddress(container), WordUInt(128), WordUInt(start), WordUInt(length), EncodeStringTail(path) };
        return "0x15a4cae2" + EncodeArgs(args);
    }

    public static string ReadCall(string registryAddress, string container, string path)
    {
        var args = new[] { WordAddress(container), WordUInt(64), EncodeStringTail(path) };
        return "0xccaa7afb" + EncodeArgs(args);
    }

    /// <summary>
    /// Takes only the address, so the call data is the selector plus one 32-byte word and no tail.
    /// </summary>
    public static string PathCountCall(string registryAddress, string container)
        => "0xb554782b" + WordAddress(container);

    public static string PathsRangeCall(string registryAddress, string container, ulong start, ulong count)
    {
        // All three arguments are static words, so no offset or tail is needed.
        var args = new[] { WordAddress(container), WordUInt(start), WordUInt(count) };
        return "0xb056072c" + EncodeArgs(args);
    }

    public static string FallbackPathCall(string registryAddress, string container)
        => "0xa76c7713" + WordAddress(container);

    public static ulong DecodeUInt(string hex)
    {
        var data = HexToBytes(hex);
        RequireWords(data, 1);
        return ReadUInt64(data, 0, "uint");
    }

    public static string DecodeString(string hex)
    {
        var data = HexToBytes(hex);
        RequireWords(data, 1);
        // The first word holds the byte offset of the string's length word, not the string itself.
        var offset = ReadOffset(data, 0, "string offset");
        return ReadStringAt(data, offset);
    }

    public static IReadOnlyList<string> DecodeStringArray(string hex)
    {
        var data = HexToBytes(hex);
        RequireWords(data, 1);
        var offset = ReadOffset(data, 0, "array offset");
        // Checked here as well as in ReadLength so the array case fails with its own message
        // before the length is read.
        if (offset < 0 || offset + 32L > data.Length)
        {
            throw new InvalidDataException("array offset out of bounds");
        }

        var count = ReadLength(data, offset, "array length");
        // The limit on element count keeps count * 32 small and bounds the list allocation.
        if (count > 100_000)
        {
            throw new InvalidDataException("array too long");
        }

        if (offset + 32L + count * 32L > data.Length)
        {
            throw new InvalidDataException("array offsets out of bounds");
        }

        // Element offsets are measured from the word just after the length, not from the start of
        // the data. Example: an array at offset 32 gives headBase 64; element 0's offset word sits
        // at byte 64 (word index 2), and an element offset of 64 points to byte 128.
        var headBase = offset + 32;
        var result = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            // headBase is a multiple of 32 because ReadLength rejected unaligned array offsets, so
            // the division yields an exact word index.
            var elementOffset = ReadOffset(data, (headBase + i * 32) / 32, "array element offset");
            var absolute = headBase + elementOffset;
            result.Add(ReadStringAt(data, absolute));
        }

        return result;
    }

    public static FileInfo DecodeFileInfo(string hex)
    {
        var data = HexToBytes(hex);
        // Expects a fixed head of five words: size, content-type offset, raw SHA-256 digest,
        // update time and chunk count.
        RequireWords(data, 5);
        var size = ReadUInt64(data, 0, "file size");
        var contentType = ReadStringAt(data, ReadOffset(data, 1, "content type offset"));
        // Word 2 (bytes 64 to 95) is the 32-byte digest itself, copied as 64 lowercase hex digits
        // rather than read as a number.
        var sha256 = Convert.ToHexString(data.AsSpan(64, 32)).ToLowerInvariant();
        var updatedAt = ReadUInt64(data, 3, "updatedAt");
        var chunkCount = ReadUInt64(data, 4, "chunkCount");
        return new FileInfo(size, contentType, sha256, updatedAt, chunkCount);
    }

    public static byte[] DecodeBytes(string hex)
    {
        var data = HexToBytes(hex);
        RequireWords(data, 1);
        var offset = ReadOffset(data, 0, "bytes offset");
        // ReadLength also checks that the offset is 32-aligned and leaves room for the length
        // word.
        var length = ReadLength(data, offset, "bytes length");
        if (length > MaxDynamicBytes)
        {
            throw new InvalidDataException("ABI bytes too large: " + length);
        }

        if (offset + 32L + length > data.Length)
        {
            throw new InvalidDataException("ABI bytes out of bounds");
        }

        // The payload starts right after the length word; trailing padding is ignored.
        return data.AsSpan(offset + 32, length).ToArray();
    }

    /// <summary>
    /// "x64" writes 64 lowercase hex digits, zero-padded, which is one 32-byte word; for example 64
    /// becomes 62 zeros followed by "40".
    /// </summary>
    public static string WordUInt(ulong value) => value.ToString("x64", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts 40 hex digits (20 bytes) with or without the 0x prefix, lowercases them and
    /// left-pads with zeros to one 64-digit word.
    /// </summary>
    public static string WordAddress(string address)
    {
        var raw = address.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? address[2..] : address;
        if (raw.Length != 40 || !IsHex(raw))
        {
            throw new ArgumentException("bad address", nameof(address));
        }
        return raw.ToLowerInvariant().PadLeft(64, '0');
    }

    public static byte[] HexToBytes(string hex)
    {
        // Results with or without a 0x prefix are accepted; "0x" alone counts as empty and throws,
        // as do odd digit counts and non-hex characters.
        var raw = hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? hex[2..] : hex;
        if (raw.Length == 0)
        {
            throw new InvalidDataException("empty ABI result");
        }
        if ((raw.Length & 1) != 0 || !IsHex(raw))
        {
            throw new InvalidDataException("bad ABI hex");
        }
        return Convert.FromHexString(raw);
    }

    internal sealed record FileInfo(
        ulong Size,
        string ContentType,
        string Sha256,
        ulong UpdatedAt,
        ulong ChunkCount);

    /// <summary>
    /// The arguments are already hex words or tails in order, so encoding is plain concatenation.
    /// </summary>
    private static string EncodeArgs(params string[] parts) => string.Concat(parts);

    /// <summary>
    /// Produces a length word followed by the UTF-8 bytes in hex, zero-padded to a 32-byte
    /// boundary. Example: a 3-byte path pads to 32 bytes, giving 64 length digits, 6 data digits
    /// and 58 zero digits.
    /// </summary>
    private static string EncodeStringTail(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > MaxDynamicBytes)
        {
            throw new ArgumentException("string too long", nameof(value));
        }
        var paddedLength = (bytes.Length + 31) / 32 * 32;
        var builder = new StringBuilder(64 + paddedLength * 2);
        builder.Append(WordUInt((ulong)bytes.Length));
        builder.Append(Convert.ToHexString(bytes).ToLowerInvariant());
        builder.Append('0', paddedLength * 2 - bytes.Length * 2);
        return builder.ToString();
    }

    /// <summary>
    /// Ensures the fixed head words can be read; reads beyond the head are bounds-checked
    /// separately.
    /// </summary>
    private static void RequireWords(byte[] data, int words)
    {
        if (data.Length < words * 32)
        {
            throw new InvalidDataException("ABI result too short");
        }
    }

    private static ulong ReadUInt64(byte[] data, int wordIndex, string what)
    {
        // The value is big-endian, so the first 24 bytes must be zero for it to fit in the last 8;
        // any nonzero high byte throws instead of truncating.
        var word = data.AsSpan(wordIndex * 32, 32);
        if (word[..24].IndexOfAnyExcept((byte)0) >= 0)
        {
            throw new InvalidDataException(what + " exceeds uint64");
        }
        return (ulong)new BigInteger(word, isUnsigned: true, isBigEndian: true);
    }

    private static int ReadOffset(byte[] data, int wordIndex, string what)
    {
        var value = ReadUInt64(data, wordIndex, what);
        // Offsets are later used as int byte positions, so values above int.MaxValue are rejected.
        if (value > int.MaxValue)
        {
            throw new InvalidDataException(what + " too large");
        }
        return (int)value;
    }

    private static int ReadLength(byte[] data, int offset, string what)
    {
        // Lengths sit at word boundaries, so the offset must be non-negative, 32-aligned and leave
        // a full word before the end.
        if (offset < 0 || (offset & 31) != 0 || offset + 32L > data.Length)
        {
            throw new InvalidDataException(what + " out of bounds");
        }
        var value = ReadUInt64(data, offset / 32, what);
        if (value > int.MaxValue)
        {
            throw new InvalidDataException(what + " too large");
        }
        return (int)value;
    }

    private static string ReadStringAt(byte[] data, int offset)
    {
        if (offset < 0 || (offset & 31) != 0 || offset + 32L > data.Length)
        {
            throw new InvalidDataException("string offset out of bounds");
        }
        var length = ReadLength(data, offset, "string length");
        // The length must be at most 16 MiB and the bytes must fit in the data; padding after the
        // string is not checked.
        if (length > MaxDynamicBytes)
        {
            throw new InvalidDataException("string too large");
        }
        if (offset + 32L + length > data.Length)
        {
            throw new InvalidDataException("string out of bounds");
        }
        return Encoding.UTF8.GetString(data, offset + 32, length);
    }

    /// <summary>
    /// Uri.IsHexDigit accepts 0 to 9, a to f and A to F; an empty string returns true, so callers
    /// check length separately.
    /// </summary>
    private static bool IsHex(string s)
    {
        foreach (var c in s)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }
        return true;
    }
}
