using System.Security.Cryptography;
using System.Text;
using Hive.Core;

namespace Hive.Core.Tests;

public class FileTransferAgentTests
{
    static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    static FileOffer Offer(string name, byte[] content)
    {
        var sha = Hex(content);
        return new(Hex(Encoding.UTF8.GetBytes($"{name}\n{content.Length}\n{sha}")), name, content.Length, sha);
    }

    [Fact]
    public void ValidateAcceptsTheCanonicalIdAndRefusesUnsafeOffers()
    {
        var offer = Offer("report.txt", [1, 2, 3]);
        FileTransferAgent.Validate(offer);
        foreach (var bad in new[] { Offer("a/b.txt", [1]), Offer("CON.txt", [1]), Offer("report.", [1]), offer with { Length = 4 } })
            Assert.Throws<InvalidDataException>(() => FileTransferAgent.Validate(bad));
    }
}
