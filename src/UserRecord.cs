/*
 * Holds one account as a positional record; equality compares Hash and Salt by array reference,
 * not contents.
 */
namespace Cablink.Server;

public sealed record UserRecord(
    long Id, string Username, string DisplayName,
    byte[] Hash, byte[] Salt, int Iterations, bool Disabled);
