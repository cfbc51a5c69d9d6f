/*
 * Checks that the ABI decoders refuse malformed RPC results and still decode a valid string, and
 * that MainHashPolicy accepts the built-in main hash without a policy file but refuses forged or
 * malformed signed policies. Hex inputs are built from whole words through Words, so each case
 * varies only the words' contents.
 */
using System.Text;
using SolneRen;

namespace QuaraRia.Tests;

public class AbiAndPolicyTests
{
    /// <summary>
    /// Joins the Abi.WordUInt encoding of each value behind one "0x", giving the word-aligned hex
    /// that the decoders expect.
    /// </summary>
    private static string Words(params ulong[] words) => "0x" + string.Concat(words.Select(Abi.WordUInt));

    [Fact]
    public void DecodersRejectMalformedResults()
    {
        Assert.Throws<InvalidDataException>(() => Abi.DecodeUInt("0x"));
        Assert.Throws<InvalidDataException>(() => Abi.DecodeUInt("0xabc"));
        // A full word with every bit set is refused as well as results that are empty or shorter
        // than a word.
        Assert.Throws<InvalidDataException>(() => Abi.DecodeUInt("0x" + new string('f', 64)));
        Assert.Throws<InvalidDataException>(() => Abi.DecodeUInt("0x1234"));
        // Offset past the data, an unaligned offset and a length past the data.
        Assert.Throws<InvalidDataException>(() => Abi.DecodeString(Words(64)));
        Assert.Throws<InvalidDataException>(() => Abi.DecodeString(Words(33, 0, 0)));
        Assert.Throws<InvalidDataException>(() => Abi.DecodeBytes(Words(32, 100)));
        // An array head claiming 100,001 elements, with no element data after it, is refused.
        Assert.Throws<InvalidDataException>(() => Abi.DecodeStringArray(Words(32, 100_001)));
        Assert.Throws<InvalidDataException>(() => Abi.DecodeStringArray(Words(32, 2, 64)));
        Assert.Throws<InvalidDataException>(() => Abi.DecodeFileInfo(Words(1, 2, 3, 4)));
        // Offset 32 points at the second word, which holds length 2, and the third word holds the
        // two bytes of "ab" padded with zeros to 64 hex digits.
        Assert.Equal("ab", Abi.DecodeString(Words(32, 2) + "6162" + new string('0', 60)));
    }

    [Fact]
    public async Task BuiltInHashRunsWithoutAListAndOthersDoNot()
    {
        AppPaths.Ensure();
        // Without the policy file only the built-in TrustKeys.ExpectedSha256 can pass.
        File.Delete(AppPaths.FilePath("main-policy.json"));
        Assert.True(await MainHashPolicy.IsAllowedAsync(TrustKeys.ExpectedSha256));
        Assert.False(await MainHashPolicy.IsAllowedAsync(new string('a', 64)));
        Assert.False(await MainHashPolicy.IsAllowedAsync("not-a-hash"));
    }

    [Fact]
    public void ForgedPolicyIsRefused()
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $$"""{"schema":1,"keyId":"pc-main-v1","product":"quararia-pc","channel":"release","chainId":196,"registry":"{{TrustKeys.Registry}}","container":"{{TrustKeys.Container}}","path":"index.html","serial":1,"issuedAt":1,"notAfter":2,"current":"{{new string('a', 64)}}","previous":[],"revoked":[]}"""));
        // Seventy zero bytes stand as the signature, so verification fails although the payload
        // names the real registry and container.
        var forged = Convert.ToBase64String(new byte[70]);
        Assert.False(MainHashPolicy.VerifyPolicyForTest($$"""{"payload":"{{payload}}","signature":"{{forged}}"}"""));
        Assert.False(MainHashPolicy.VerifyPolicyForTest($$"""{"payload":"{{payload}}","signature":"{{forged}}","extra":1}"""));
        Assert.False(MainHashPolicy.VerifyPolicyForTest("[]"));
    }
}
