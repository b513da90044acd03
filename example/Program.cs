// A gateway (host) and a technician's viewer in one process: they agree session keys, and the
// viewer sends a file to the host, every file message sealed by one cipher and opened by the other.
using System.Security.Cryptography;
using System.Text.Json;
using Hive.Core;

if (args.Length != 2) { Console.Error.WriteLine("Usage: dotnet run --project example -- FILE FOLDER"); return 2; }
var sessionId = Guid.NewGuid().ToString("N");
using SessionCipher hostCipher = new(), viewerCipher = new();
hostCipher.Establish(viewerCipher.PublicKey, sessionId, host: true);
viewerCipher.Establish(hostCipher.PublicKey, sessionId, host: false);

FileTransferAgent host = null!, viewer = null!;
Task Deliver(FileWire wire, SessionCipher sender, SessionCipher receiver, FileTransferAgent agent) =>
    agent.Handle(JsonSerializer.Deserialize<FileWire>(receiver.Decrypt(sender.Encrypt(JsonSerializer.SerializeToUtf8Bytes(wire, Json.Options))), Json.Options)!);
string? received = null;
var partials = Path.Combine(Path.GetTempPath(), "hive-example");
host = new(Path.Combine(partials, "host"), (wire, _) => Deliver(wire, hostCipher, viewerCipher, viewer),
    (offer, _) => Task.FromResult<string?>(received = Path.Combine(Path.GetFullPath(args[1]), offer.Name)));
viewer = new(Path.Combine(partials, "viewer"), (wire, _) => Deliver(wire, viewerCipher, hostCipher, host), (_, _) => Task.FromResult<string?>(null));
try
{
    await viewer.Send(args[0]);
    await using var file = File.OpenRead(received!);
    Console.WriteLine($"{received}\n{file.Length} bytes\nSHA-256 {Convert.ToHexString(await SHA256.HashDataAsync(file)).ToLowerInvariant()}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
finally { await viewer.DisposeAsync(); await host.DisposeAsync(); }
