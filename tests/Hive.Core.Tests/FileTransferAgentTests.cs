/*
 * Wires two transfer agents back to back in memory: each one's send callback hands messages
 * straight to the other's Handle. The receiver's offer callback returns the shared _destination
 * path, while the sender's returns null. The tests cover a full send, a declined offer, a refusal
 * to overwrite, a cancelled send that resumes, and a damaged partial that is set aside before a
 * clean restart. Partials lists the receiver's working folder, where unfinished data stays.
 */
using System.Security.Cryptography;
using System.Text;
using Hive.Core;

namespace Hive.Core.Tests;

public class FileTransferAgentTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("hive-files-").FullName;
    /// <summary>
    /// Three whole chunks plus 100 bytes, so a send spans four chunks and the last one is short.
    /// </summary>
    readonly byte[] _content = RandomNumberGenerator.GetBytes(FileTransferAgent.ChunkSize * 3 + 100);
    readonly List<string> _completed = [];
    /// <summary>
    /// The lambdas read _receiver only when a message is sent, after the constructor has assigned
    /// it, so the null! start value is never used.
    /// </summary>
    readonly FileTransferAgent _sender, _receiver = null!;
    readonly string _source, _received;
    string? _destination;

    public FileTransferAgentTests()
    {
        _source = Path.Combine(_root, "plc-backup.bin"); File.WriteAllBytes(_source, _content);
        _destination = _received = Path.Combine(_root, "received.bin");
        _sender = new(Path.Combine(_root, "sender"), (m, _) => _receiver.Handle(m), (_, _) => Task.FromResult<string?>(null));
        _receiver = new(Path.Combine(_root, "receiver"), (m, _) => _sender.Handle(m), (_, _) => Task.FromResult<string?>(_destination));
        _sender.Completed += (kind, _) => _completed.Add(kind);
        _receiver.Completed += (kind, _) => _completed.Add(kind);
    }

    public void Dispose() => Directory.Delete(_root, true);

    string[] Partials() => Directory.GetFiles(Path.Combine(_root, "receiver"));

    async Task SendFirstChunkOnly()
    {
        using var cancel = new CancellationTokenSource();
        // Cancels as soon as progress reports exactly one chunk done, which leaves one
        // acknowledged chunk in the .part file. The handler is removed afterwards so later sends
        // are not cancelled.
        Action<FileProgress> afterFirstAck = p => { if (p.Transferred == FileTransferAgent.ChunkSize) cancel.Cancel(); };
        _sender.Progress += afterFirstAck;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _sender.Send(_source, cancel.Token));
        _sender.Progress -= afterFirstAck;
        Assert.Equal(FileTransferAgent.ChunkSize, new FileInfo(Partials().Single(f => f.EndsWith(".part"))).Length);
    }

    [Fact]
    public async Task SendDeliversTheFileByteForByte()
    {
        await _sender.Send(_source);
        Assert.Equal(_content, File.ReadAllBytes(_received));
        Assert.Equal(["received", "sent"], _completed);
        Assert.Empty(Partials());
    }

    [Fact]
    public async Task DeclinedOfferFailsTheSendWithTheReason()
    {
        _destination = null;
        Assert.Equal("Recipient declined this file.", (await Assert.ThrowsAsync<InvalidDataException>(() => _sender.Send(_source))).Message);
    }

    [Fact]
    public async Task ExistingDestinationIsNeverOverwritten()
    {
        File.WriteAllText(_received, "keep");
        await Assert.ThrowsAsync<InvalidDataException>(() => _sender.Send(_source));
        Assert.Equal("keep", File.ReadAllText(_received));
    }

    [Fact]
    public async Task CancelledSendResumesFromTheAcknowledgedChunk()
    {
        await SendFirstChunkOnly();
        long resumedAt = -1;
        _receiver.Progress += p => { if (resumedAt < 0) resumedAt = p.Transferred; };
        await _sender.Send(_source);
        Assert.Equal(FileTransferAgent.ChunkSize, resumedAt);
        Assert.Equal(_content, File.ReadAllBytes(_received));
    }

    [Fact]
    public async Task CorruptPartialIsSetAsideAndTheNextSendStartsOver()
    {
        await SendFirstChunkOnly();
        var part = Partials().Single(f => f.EndsWith(".part"));
        // The zeros have the same length as the real partial, so only a content check can tell the
        // two apart.
        File.WriteAllBytes(part, new byte[FileTransferAgent.ChunkSize]);
        var failure = await Assert.ThrowsAsync<InvalidDataException>(() => _sender.Send(_source));
        Assert.StartsWith("File integrity", failure.Message);
        Assert.Contains(Partials(), f => f.StartsWith(part + ".corrupt-"));
        await _sender.Send(_source);
        Assert.Equal(_content, File.ReadAllBytes(_received));
    }

    static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    static FileOffer Offer(string name, byte[] content)
    {
        var sha = Hex(content);
        // The id is the SHA-256 hex of name, length and content hash, joined by line feeds. The
        // copy below with Length = 4 keeps the id made for length 3, so its fields no longer
        // agree.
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
