/*
 * Moves files one at a time in each direction between two peers: outgoing messages go through the
 * send callback, and incoming ones must be passed to Handle. The sender hashes the file and sends
 * an offer. It then sends base64 chunks one by one, waiting for each reply in a single reply slot
 * before sending the next. The receiver validates the offer and asks the destination callback for
 * a path. It appends chunks to a partial file named by the transfer id. On finish it checks the
 * SHA-256 and installs the file through a staging copy. After a cancel, the partial file and its
 * JSON metadata stay behind, so a later offer with the same id resumes at the partial length.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.IO;
using System.Text.RegularExpressions;

namespace Hive.Core;

/// <summary>
/// Kind selects the message's meaning. Offset is the resume point on accept, the chunk start on
/// chunk, and the bytes held so far on ack, finish and complete. Data is used only by chunks, Offer
/// only by offers and Error only by rejects.
/// </summary>
public sealed record FileWire(string Kind, string Id, long Offset = 0, string? Data = null, FileOffer? Offer = null, string? Error = null);
public sealed record FileProgress(string Id, string Name, long Length, long Transferred, string State, bool Receiving);

/// <summary>
/// One-to-one file transfer. This layer verifies content integrity, bounds
/// sizes, rejects unsafe names, and resumes from durable partial files.
/// </summary>
public sealed class FileTransferAgent : IAsyncDisposable
{
    /// <summary>
    /// Base64 of a full 32,768-byte chunk is 43,692 characters, which stays under the
    /// 44,000-character limit that Receive checks before decoding.
    /// </summary>
    public const int ChunkSize = 32 * 1024;
    public const long MaximumFileSize = 10L * 1024 * 1024 * 1024;
    /// <summary>
    /// Absolute folder that holds "&lt;id&gt;.part" and "&lt;id&gt;.part.json" for incoming
    /// transfers.
    /// </summary>
    private readonly string _folder;
    private readonly Func<FileWire, CancellationToken, Task> _send;
    /// <summary>
    /// Returns the chosen destination path, or null to decline the offer.
    /// </summary>
    private readonly Func<FileOffer, CancellationToken, Task<string?>> _destination;
    /// <summary>
    /// Cancelled only by DisposeAsync. Every outgoing and incoming token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Allows only one Send at a time, which keeps the single _reply slot from being shared.
    /// </summary>
    private readonly SemaphoreSlim _outgoingGate = new(1);
    /// <summary>
    /// Serialises access to the incoming stream across Offer, Receive and CloseIncoming.
    /// </summary>
    private readonly SemaphoreSlim _incomingGate = new(1);
    /// <summary>
    /// Guards _reply, _outgoingId and _outgoingStop, which Send writes and Handle reads from
    /// another thread.
    /// </summary>
    private readonly object _replyGate = new();
    private TaskCompletionSource<FileWire>? _reply;
    private string? _outgoingId;
    private CancellationTokenSource? _outgoingStop;
    private Incoming? _incoming;
    private Task? _offerTask;
    public event Action<FileProgress>? Progress;
    public event Action<string, long>? Completed;

    public FileTransferAgent(string partialFolder, Func<FileWire, CancellationToken, Task> send, Func<FileOffer, CancellationToken, Task<string?>> destination)
    {
        // A relative folder is resolved once here, against the working directory at construction.
        _folder = Path.GetFullPath(partialFolder);
        _send = send;
        _destination = destination;
    }

    public static void Validate(FileOffer offer)
    {
        // The id and hash must be 64 lowercase hex characters. The name may not contain separators
        // or reserved characters, end in a dot or space, or be a device name. The device check
        // looks at the text before the first dot, so "con.txt" is rejected too.
        if (!Regex.IsMatch(offer.Id ?? "", "^[a-f0-9]{64}$") || !Regex.IsMatch(offer.Sha256 ?? "", "^[a-f0-9]{64}$") || offer.Length < 0 || offer.Length > MaximumFileSize
            || string.IsNullOrWhiteSpace(offer.Name) || offer.Name.Length > 180 || offer.Name.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c)) || offer.Name.EndsWith('.') || offer.Name.EndsWith(' ') || offer.Name == "." || offer.Name == ".." || Regex.IsMatch(offer.Name.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$", RegexOptions.IgnoreCase))
            throw new InvalidDataException("Invalid incoming filename, size or transfer identity.");
        // Recomputing the id from the name, length and hash stops an offer from claiming another
        // file's id and partial file.
        if (Identity(offer.Name, offer.Length, offer.Sha256!) != offer.Id)
            throw new InvalidDataException("File identity does not match its metadata.");
    }

    private static string Identity(string name, long length, string sha256)
    {
        // For example, "a.txt" with length 5 hashes the text "a.txt\n5\n" followed by the file
        // hash. Lowercase hex output matches the format Validate expects.
        var canonical = name + "\n" + length + "\n" + sha256;
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    private async Task<FileWire> Exchange(FileWire message, TimeSpan timeout, CancellationToken stop)
    {
        // The continuation option stops Handle's TrySetResult, which runs under the lock, from
        // resuming the send loop inline.
        var reply = new TaskCompletionSource<FileWire>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The slot is installed before sending, so a reply that arrives immediately still has
        // somewhere to land.
        lock (_replyGate) _reply = reply;
        await _send(message, stop);
        // If no reply arrives in time, WaitAsync throws TimeoutException and Send ends without
        // sending cancel.
        return await reply.Task.WaitAsync(timeout, stop);
    }

    /// <summary>
    /// Offers the file to the peer and sends it from the offset the peer accepts, so a transfer
    /// cancelled earlier resumes from its retained partial file.
    /// </summary>
    public async Task Send(string path, CancellationToken cancellationToken = default)
    {
        await _outgoingGate.WaitAsync(cancellationToken);
        try
        {
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, FileOptions.Asynchronous);
            // Hashing reads to the end of the stream. The position is reset to the resume offset
            // before chunks are read.
            var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken)).ToLowerInvariant();
            var name = Path.GetFileName(path);
            var id = Identity(name, input.Length, sha256);
            var offer = new FileOffer(id, name, input.Length, sha256);
            Validate(offer);
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, cancellationToken);
            // Publishing the id lets Handle route replies and a peer cancel to this Send.
            lock (_replyGate) { _outgoingId = id; _outgoingStop = stop; }
            try
            {
                // The peer's reply to the offer waits for a person there to choose a destination.
                var accepted = Expect(await Exchange(new("offer", id, 0, null, offer), TimeSpan.FromMinutes(10), stop.Token), "accept");
                // The offset is the length of the receiver's partial file. For example, a
                // 100,000-byte file accepted at 65,536 sends one 32,768-byte chunk and then one
                // 1,696-byte chunk.
                if (accepted.Offset < 0 || accepted.Offset > offer.Length) throw new InvalidDataException("Invalid resume offset.");
                input.Position = accepted.Offset;
                var buffer = new byte[ChunkSize];
                for (int read; (read = await input.ReadAsync(buffer, stop.Token)) > 0;)
                {
                    // The chunk offset is its start position, and the ack must report the new end.
                    // For example, a chunk starting at 0 with 32,768 bytes needs an ack of 32,768.
                    // An empty file skips this loop and goes straight to finish at offset 0.
                    if (Expect(await Exchange(new("chunk", id, input.Position - read, Convert.ToBase64String(buffer, 0, read)), TimeSpan.FromMinutes(1), stop.Token), "ack").Offset != input.Position)
                        throw new InvalidDataException("File chunk acknowledgement is out of order.");
                    Progress?.Invoke(new(id, name, offer.Length, input.Position, "Sending", false));
                }
                Expect(await Exchange(new("finish", id, offer.Length), TimeSpan.FromMinutes(10), stop.Token), "complete");
                Progress?.Invoke(new(id, name, offer.Length, offer.Length, "Completed", false));
                Completed?.Invoke("sent", offer.Length);
            }
            catch (OperationCanceledException)
            {
                // The peer closes its side and keeps the partial file for resume.
                try { await _send(new("cancel", id), CancellationToken.None); } catch (Exception) { }
                // Other failures, such as timeouts, rejects or bad acks, propagate without sending
                // a cancel.
                throw;
            }
            finally { lock (_replyGate) { _outgoingId = null; _outgoingStop = null; } }
        }
        finally { _outgoingGate.Release(); }
    }

    /// <summary>
    /// A reject becomes an exception that carries the peer's error text.
    /// </summary>
    private static FileWire Expect(FileWire reply, string kind) =>
        reply.Kind == "reject" ? throw new InvalidDataException(reply.Error ?? "The recipient rejected this file.")
        : reply.Kind == kind ? reply : throw new InvalidDataException("Unexpected file transfer reply.");

    public Task Handle(FileWire message)
    {
        if (_stop.IsCancellationRequested) return Task.CompletedTask;
        // A cancel stops a matching outgoing Send and then still falls through to Receive, which
        // closes a matching incoming transfer.
        if (message.Kind == "cancel") lock (_replyGate) if (_outgoingId == message.Id) _outgoingStop?.Cancel();
        if (message.Kind is "accept" or "ack" or "complete" or "reject")
        {
            // Replies for any id other than the current outgoing one are dropped.
            lock (_replyGate) if (_outgoingId == message.Id) _reply?.TrySetResult(message);
            return Task.CompletedTask;
        }
        if (message.Kind == "offer")
        {
            var offer = message.Offer ?? throw new InvalidDataException("Missing file offer.");
            // An invalid offer throws back to whoever called Handle, and no reject is sent.
            Validate(offer);
            if (message.Id != offer.Id) throw new InvalidDataException("Mismatched file offer.");
            if (_incoming is not null) return _send(new("reject", message.Id, 0, null, null, "Finish or cancel the current incoming transfer first."), _stop.Token);
            _incoming = new(offer, _stop.Token);
            // Not awaited here, so Handle returns while the destination callback waits for a
            // choice.
            _offerTask = Offer(_incoming);
            return Task.CompletedTask;
        }
        return Receive(message);
    }

    private async Task Offer(Incoming incoming)
    {
        try
        {
            var selected = await _destination(incoming.Offer, incoming.Stop.Token);
            // A cancel or dispose during the choice ends the offer here, and the catch below sends
            // a reject.
            incoming.Stop.Token.ThrowIfCancellationRequested();
            if (selected is null) { await _send(new("reject", incoming.Offer.Id, 0, null, null, "Recipient declined this file."), _stop.Token); await CloseIncoming(incoming); return; }
            incoming.Destination = Path.GetFullPath(selected); if (File.Exists(incoming.Destination)) throw new IOException("Choose a new destination filename; existing files are never overwritten.");
            Directory.CreateDirectory(_folder);
            var part = Path.Combine(_folder, incoming.Offer.Id + ".part"); var metadataPath = part + ".json";
            FileOffer? existing = null; if (File.Exists(metadataPath)) existing = JsonSerializer.Deserialize<FileOffer>(await File.ReadAllTextAsync(metadataPath, incoming.Stop.Token), Json.Options);
            // A partial file is reused only when its stored metadata matches this offer.
            if (existing != incoming.Offer && File.Exists(part)) throw new InvalidDataException("A conflicting partial file exists.");
            // The metadata is written before the partial file is opened, so a later resume can be
            // checked against it.
            await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(incoming.Offer, Json.Options), incoming.Stop.Token);
            await _incomingGate.WaitAsync(incoming.Stop.Token);
            try
            {
                // OpenOrCreate keeps existing bytes. Moving to the end makes the partial length
                // the resume offset.
                incoming.Stream = new(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, ChunkSize, FileOptions.Asynchronous);
                if (incoming.Stream.Length > incoming.Offer.Length) throw new InvalidDataException("Partial file exceeds the offered size.");
                incoming.Stream.Position = incoming.Stream.Length;
            }
            finally { _incomingGate.Release(); }
            Progress?.Invoke(new(incoming.Offer.Id, incoming.Offer.Name, incoming.Offer.Length, incoming.Stream.Position, "Receiving", true));
            // The accept offset is the number of bytes already held, which is 0 for a new
            // transfer.
            await _send(new("accept", incoming.Offer.Id, incoming.Stream.Position), incoming.Stop.Token);
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        { try { await _send(new("reject", incoming.Offer.Id, 0, null, null, "File could not be accepted. Choose a writable destination with enough free space."), _stop.Token); } catch (Exception) { } await CloseIncoming(incoming); }
    }

    private async Task Receive(FileWire message)
    {
        // Messages for any id other than the current incoming one are ignored.
        var incoming = _incoming; if (incoming?.Offer.Id != message.Id) return;
        if (message.Kind == "cancel") { incoming.Stop.Cancel(); await CloseIncoming(incoming); return; }
        await _incomingGate.WaitAsync(_stop.Token);
        try
        {
            try
        {
            var stream = incoming.Stream ?? throw new InvalidOperationException("The recipient has not accepted this file.");
            if (message.Kind == "chunk")
            {
                if (message.Data is null || message.Data.Length > 44_000) throw new InvalidDataException("Invalid file chunk.");
                // Each chunk must start exactly at the current end and must not pass the offered
                // length, so there are no gaps, overlaps or growth.
                byte[] bytes = Convert.FromBase64String(message.Data); if (bytes.Length < 1 || bytes.Length > ChunkSize || message.Offset != stream.Position || stream.Position + bytes.Length > incoming.Offer.Length) throw new InvalidDataException("File chunk is out of order or exceeds its size.");
                await stream.WriteAsync(bytes, incoming.Stop.Token);
                // Flushing before the ack means acknowledged bytes have reached the partial file
                // for a later resume.
                await stream.FlushAsync(incoming.Stop.Token);
                Progress?.Invoke(new(message.Id, incoming.Offer.Name, incoming.Offer.Length, stream.Position, "Receiving", true));
                await _send(new("ack", message.Id, stream.Position), incoming.Stop.Token);
            }
            else if (message.Kind == "finish")
            {
                if (stream.Length != incoming.Offer.Length || message.Offset != stream.Length) throw new InvalidDataException("Incomplete file.");
                // The whole partial file is rehashed from the start rather than trusting the
                // chunks as they arrived.
                stream.Position = 0;
                string actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, incoming.Stop.Token)).ToLowerInvariant();
                if (actual != incoming.Offer.Sha256) throw new InvalidDataException("File integrity verification failed. The partial file was not installed.");
                await stream.DisposeAsync(); incoming.Stream = null;
                var part = Path.Combine(_folder, message.Id + ".part");
                var destination = incoming.Destination!;
                // The staging file sits next to the destination and gets a random name, so the
                // move below is a rename within the same folder.
                var staging = destination + ".hive-" + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await using (var source = File.OpenRead(part))
                    await using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkSize, true))
                    { await source.CopyToAsync(output, incoming.Stop.Token); output.Flush(flushToDisk: true); }
                    // Overwrite is false. If the destination appeared in the meantime, this
                    // throws, the staging copy is deleted, and the partial file is kept.
                    File.Move(staging, destination, false);
                }
                finally { if (File.Exists(staging)) File.Delete(staging); }
                // Partial files are removed only after the file is in place.
                File.Delete(part); File.Delete(part + ".json");
                Progress?.Invoke(new(message.Id, incoming.Offer.Name, incoming.Offer.Length, incoming.Offer.Length, "Completed", true));
                Completed?.Invoke("received", incoming.Offer.Length);
                await _send(new("complete", message.Id, incoming.Offer.Length), incoming.Stop.Token);
                _incoming = null; incoming.Stop.Dispose();
            }
            else throw new InvalidDataException("Unsupported file message.");
        }
        catch (Exception ex) when (ex is not StackOverflowException and not OutOfMemoryException)
        {
            // InvalidDataException messages pass through to the peer. Any other failure is
            // reported with a generic resume message.
            try { await _send(new("reject", message.Id, 0, null, null, ex is InvalidDataException ? ex.Message : "File transfer interrupted. Partial data was retained for resume."), _stop.Token); } catch (Exception) { }
            if (incoming.Stream is not null) { await incoming.Stream.DisposeAsync(); incoming.Stream = null; }
            // After an integrity failure, the data is moved aside and the metadata deleted, so the
            // next offer starts from zero.
            if (ex is InvalidDataException && ex.Message.StartsWith("File integrity", StringComparison.Ordinal))
            {
                var partialPath = Path.Combine(_folder, incoming.Offer.Id + ".part");
                if (File.Exists(partialPath)) File.Move(partialPath, partialPath + ".corrupt-" + Guid.NewGuid().ToString("N"));
                if (File.Exists(partialPath + ".json")) File.Delete(partialPath + ".json");
            }
            incoming.Stop.Cancel(); _incoming = null; incoming.Stop.Dispose();
        }

        }
        finally { _incomingGate.Release(); }
    }

    private async Task CloseIncoming(Incoming incoming)
    {
        // Cancelling first releases any Offer or Receive blocked on this transfer's token before
        // the gate is taken.
        incoming.Stop.Cancel(); await _incomingGate.WaitAsync();
        try
        {
            // The partial file is kept on disk, and its length is reported as the retained
            // progress.
            long retained = incoming.Stream?.Length ?? 0;
            if (incoming.Stream is not null) { await incoming.Stream.DisposeAsync(); incoming.Stream = null; }
            // Clears the slot only if a newer transfer has not already replaced it.
            if (ReferenceEquals(_incoming, incoming)) _incoming = null;
            Progress?.Invoke(new(incoming.Offer.Id, incoming.Offer.Name, incoming.Offer.Length, retained, "Stopped — partial data kept for resume", true));
        }
        finally { _incomingGate.Release(); }
    }

    public async Task Cancel()
    {
        // Send reacts to this cancellation by sending its own cancel to the peer.
        _outgoingStop?.Cancel();
        if (_incoming is { } incoming)
            try { await _send(new("cancel", incoming.Offer.Id), _stop.Token); }
            finally { await CloseIncoming(incoming); }
    }

    public async ValueTask DisposeAsync()
    {
        // _stop is cancelled first, so Handle ignores new messages while teardown runs.
        _stop.Cancel(); _outgoingStop?.Cancel(); var incoming = _incoming; if (incoming is not null) await CloseIncoming(incoming);
        // Waits for the pending offer so its cleanup finishes before _stop is disposed.
        if (_offerTask is { } pending) { try { await pending; } catch (OperationCanceledException) { } }
        _stop.Dispose();
    }
    /// <summary>
    /// Per-transfer receive state. Stream stays null until the offer is accepted, and Stop is
    /// linked to the agent's _stop.
    /// </summary>
    private sealed class Incoming
    {
        public FileStream? Stream;
        public string? Destination;
        public Incoming(FileOffer offer, CancellationToken token) { Offer = offer; Stop = CancellationTokenSource.CreateLinkedTokenSource(token); }
        public FileOffer Offer { get; }
        public CancellationTokenSource Stop { get; }
    }
}

public sealed record DesktopBindingRequest(string PeerId);
