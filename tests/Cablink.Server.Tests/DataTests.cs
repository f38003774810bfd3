/*
 * What the data folder keeps across a restart, and what the at-rest encryption refuses.
 */
using System.Security.Cryptography;
using Cablink.Server.Data;
using Microsoft.Data.Sqlite;
using Polyfills;
using Xunit;

namespace Cablink.Server.Tests;

/// <summary>
/// Reopens a temporary data folder through ServerRuntime.Open, ServerIdentity and Database to check
/// that config, certificate, accounts and messages survive a restart. It also checks that stored
/// message text reads back only under the key and sender it was written with. Each test gets its
/// own folder under the system temp path, which the constructor creates and Dispose removes with
/// all its contents.
/// </summary>
public sealed class DataTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cablink-test-" + Guid.NewGuid().ToString("N"));

    public DataTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void RestartKeepsConfigIdentityUsersAndMessages()
    {
        var first = ServerRuntime.Open(_dir);
        first.Config.Name = "Bureau";
        first.Config.Save();
        string fingerprint = ServerIdentity.LoadOrCreate(_dir, "Bureau").Fingerprint;
        long alice = first.Database.CreateUser("alice", "Alice", "motdepasse").Id;
        first.Database.InsertMessage(alice, null, "Réunion à 10 h", DateTimeOffset.UtcNow);
        // Closes the first database before the same folder is opened again, so the second Open
        // sees what a restart would.
        first.Database.Dispose();

        var second = ServerRuntime.Open(_dir);
        using (second.Database)
        {
            Assert.Equal(("Bureau", first.Config.JoinCode, first.Config.ServerId),
                (second.Config.Name, second.Config.JoinCode, second.Config.ServerId));
            var identity = ServerIdentity.LoadOrCreate(_dir, "Bureau");
            Assert.Equal(fingerprint, identity.Fingerprint);
            Assert.True(identity.Certificate.HasPrivateKey);
            // The account was created in lower case and is looked up in capitals, so the test
            // expects usernames to match regardless of case.
            UserRecord user = second.Database.FindUser("ALICE")!;
            Assert.True(PasswordHasher.Verify("motdepasse", user.Hash, user.Salt, user.Iterations));
            Assert.False(PasswordHasher.Verify("motdepassf", user.Hash, user.Salt, user.Iterations));
            Assert.Equal("Réunion à 10 h", second.Database.GetMessagesFor(alice, DateTimeOffset.MinValue, 10).Single().Text);
        }
    }

    [Fact]
    public void MessageDoesNotReadUnderAnotherKeyOrContext()
    {
        string path = Path.Combine(_dir, "cablink.db");
        using (var db = new Database(path, AtRestCrypto.LoadOrCreate(_dir)))
        {
            db.InsertMessage(1, null, "secret", DateTimeOffset.UtcNow);
        }
        // A fresh random 32-byte key stands for another installation: the row still loads, but its
        // text comes back as the placeholder instead of throwing.
        using (var other = new Database(path, new AtRestCrypto(RandomNumberGenerator.GetBytes(32))))
        {
            Assert.Equal("[message illisible]", other.GetMessagesFor(1, DateTimeOffset.MinValue, 10).Single().Text);
        }

        // Pooling=False releases the file when this connection is disposed, before Database opens
        // it again.
        using (var raw = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            raw.Open();
            using var cmd = raw.CreateCommand();
            // Moves the message to another sender without touching its stored text; the test
            // expects the sender to be part of the encryption context, so even the right key gives
            // the placeholder.
            cmd.CommandText = "UPDATE messages SET sender_id = 2";
            cmd.ExecuteNonQuery();
        }
        using (var db = new Database(path, AtRestCrypto.LoadOrCreate(_dir)))
        {
            Assert.Equal("[message illisible]", db.GetMessagesFor(2, DateTimeOffset.MinValue, 10).Single().Text);
        }
    }

    [Fact]
    public void JoinCodeMatchesWhateverCaseSpacesOrDashes()
    {
        // Spaces, case and the dash are ignored, while one changed character still gives a
        // different code.
        Assert.Equal(ServerConfig.NormalizeJoinCode("C6YV-Q7XK"), ServerConfig.NormalizeJoinCode(" c6yv q7xk "));
        Assert.NotEqual(ServerConfig.NormalizeJoinCode("C6YV-Q7XK"), ServerConfig.NormalizeJoinCode("C6YV-Q7XL"));
    }
}
