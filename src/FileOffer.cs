/*
 * Record describing an offered file by id, name, byte length and SHA-256 hash.
 */
namespace Hive.Core;

public sealed record FileOffer(string Id, string Name, long Length, string Sha256);
