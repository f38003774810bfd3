/*
 * The client protocol as ChatServer speaks it over TLS: accounts, chat, tasks, presence, and the
 * error answers that its rules give.
 */
using System.Diagnostics;
using Cablink.Shared;
using Xunit;

namespace Cablink.Server.Tests;

/// <summary>
/// Drives a live ChatServer through TestServer and TestClient, sending protocol frames and
/// asserting on what each account receives back. Every test builds its own TestServer over a fresh
/// data folder and port, so accounts and history never carry over between tests. NextAsync and
/// ExpectAsync skip presence lists, so the assertions see only the frames under test; UsersAsync
/// reads those lists when presence itself is checked.
/// </summary>
public sealed class ProtocolTests : IDisposable
{
    private readonly TestServer _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task AccountsLogInByPasswordAndTokenUntilLogout()
    {
        var (client, ok) = await _server.RegisterAsync("alice");
        // RegisterAsync sends the upper-cased username as the display name, and auth.ok echoes it
        // back.
        Assert.Equal("ALICE", ok.Self.DisplayName);
        client.Dispose();

        Envelope byPassword = await _server.LoginAsync("alice", "motdepasse");
        Assert.Equal("auth.ok", byPassword.Type);
        string token = byPassword.Read<AuthOk>().Token;

        using var session = await _server.ConnectAsync();
        // Logs in with only the token from the password login, leaving username and password null.
        await session.SendAsync("auth.login", new LoginRequest(1, token, null, null));
        await session.ExpectAsync("auth.ok");
        await session.SendAsync("auth.logout", null);
        Assert.True(await session.IsClosedAsync());

        // After logout the same token is refused, and so is a wrong password for an existing
        // account.
        Assert.Equal("auth.error", (await _server.LoginAsync(null, null, token)).Type);
        Assert.Equal("auth.error", (await _server.LoginAsync("alice", "mauvaismotdepasse")).Type);
    }

    [Fact]
    public async Task ChatReachesEveryoneOrOnlyTheRecipientAndStaysInHistory()
    {
        var (alice, _) = await _server.RegisterAsync("alice");
        var (bob, bobOk) = await _server.RegisterAsync("bob");
        var (carol, _) = await _server.RegisterAsync("carol");
        using (alice)
        using (bob)
        using (carol)
        {
            // A direct message goes to the recipient and is echoed to the sender; the third
            // account gets nothing.
            await alice.SendAsync("chat.send", new ChatSendDto("Bonjour Bob", bobOk.Self.Id));
            Assert.Equal("Bonjour Bob", (await bob.ExpectAsync("chat.msg")).Read<ChatMessageDto>().Text);
            Assert.Equal("Bonjour Bob", (await alice.ExpectAsync("chat.msg")).Read<ChatMessageDto>().Text);

            await alice.SendAsync("chat.send", new ChatSendDto("Bonjour à tous", null));
            // Carol's first message is the broadcast: the direct one never reached her.
            Assert.Equal("Bonjour à tous", (await carol.ExpectAsync("chat.msg")).Read<ChatMessageDto>().Text);
            Assert.Equal("Bonjour à tous", (await bob.ExpectAsync("chat.msg")).Read<ChatMessageDto>().Text);
        }

        Envelope login = await _server.LoginAsync("bob", "motdepasse");
        // The history sent with auth.ok holds the direct message only for its recipient and the
        // broadcast for everyone, in the order they were sent.
        Assert.Equal(["Bonjour Bob", "Bonjour à tous"], login.Read<AuthOk>().Messages.Select(m => m.Text));
        login = await _server.LoginAsync("carol", "motdepasse");
        Assert.Equal(["Bonjour à tous"], login.Read<AuthOk>().Messages.Select(m => m.Text));
    }

    [Fact]
    public async Task TaskChangesReachTheOtherClient()
    {
        var (alice, _) = await _server.RegisterAsync("alice");
        var (bob, bobOk) = await _server.RegisterAsync("bob");
        using (alice)
        using (bob)
        {
            // The task is assigned to the second account, and its creation is pushed to that
            // client as task.upsert.
            await alice.SendAsync("task.create", new TaskCreateDto("Commander du papier", "A4", "todo", bobOk.Self.Id, DateOnly.ParseExact("2027-01-15", "yyyy-MM-dd")));
            TaskDto created = (await bob.ExpectAsync("task.upsert")).Read<TaskDto>();
            Assert.Equal(("Commander du papier", "todo", bobOk.Self.Id, DateOnly.ParseExact("2027-01-15", "yyyy-MM-dd")),
                (created.Title, created.Status, created.AssigneeId, created.Due));

            await alice.SendAsync("task.update", new TaskUpdateDto(created.Id, "Commander du papier A3", "", null, null));
            Assert.Equal("Commander du papier A3", (await bob.ExpectAsync("task.upsert")).Read<TaskDto>().Title);

            // Moving a task to done must also set DoneAt, which is checked on the copy pushed to
            // the other client.
            await alice.SendAsync("task.move", new TaskMoveDto(created.Id, "done", 1));
            TaskDto moved = (await bob.ExpectAsync("task.upsert")).Read<TaskDto>();
            Assert.Equal("done", moved.Status);
            Assert.NotNull(moved.DoneAt);

            await alice.SendAsync("task.delete", new TaskIdDto(created.Id));
            Assert.Equal(created.Id, (await bob.ExpectAsync("task.deleted")).Read<TaskIdDto>().Id);
        }
    }

    [Fact]
    public async Task PresencePingAndUnknownCommand()
    {
        var (alice, _) = await _server.RegisterAsync("alice");
        using (alice)
        {
            var (bob, _) = await _server.RegisterAsync("bob");
            using (bob)
            {
                UserListDto users;
                // A presence list can arrive before the second account is marked online, so the
                // loop keeps reading lists until one shows it online.
                do users = await alice.UsersAsync();
                while (!users.Users.Any(u => u.Username == "bob" && u.Online));
                Assert.Contains(users.Users, u => u.Username == "alice" && u.Online);
            }

            await alice.SendAsync("ping", null);
            await alice.ExpectAsync("pong");
            // An unknown command type gets an error whose message names that type.
            await alice.SendAsync("chat.effacer", null);
            Assert.Contains("chat.effacer", (await alice.ExpectAsync("error")).Read<ErrorDto>().Message);
        }
    }

    [Fact]
    public async Task BadChatAndTaskRequestsGetErrors()
    {
        var (alice, _) = await _server.RegisterAsync("alice");
        using (alice)
        {
            // The ping after this works as a marker: if the blank message had drawn any reply,
            // ExpectAsync("pong") would see that reply first and fail.
            await alice.SendAsync("chat.send", new ChatSendDto("   ", null));
            await alice.SendAsync("ping", null);
            await alice.ExpectAsync("pong"); // the empty message got no answer at all

            // 8001 characters is refused, with an error that mentions the length.
            await alice.SendAsync("chat.send", new ChatSendDto(new string('a', 8001), null));
            Assert.Contains("trop long", (await alice.ExpectAsync("error")).Read<ErrorDto>().Message);
            // No account has id 999 in a fresh database.
            await alice.SendAsync("chat.send", new ChatSendDto("Allô ?", 999));
            Assert.Equal("Destinataire inconnu.", (await alice.ExpectAsync("error")).Read<ErrorDto>().Message);
            // A title of a single space counts as missing.
            await alice.SendAsync("task.create", new TaskCreateDto(" ", "", "todo", null, null));
            Assert.Contains("titre", (await alice.ExpectAsync("error")).Read<ErrorDto>().Message);
        }
    }

    [Fact]
    public async Task RegistrationAndLoginRulesRefuse()
    {
        using (var client = await _server.ConnectAsync())
        {
            // A join code that isn't the server's own is refused, before any account exists.
            await client.SendAsync("auth.register", new RegisterRequest(1, "ZZZZ-ZZZZ", "alice", "Alice", "motdepasse"));
            await client.ExpectAsync("auth.error");
        }
        using (var client = await _server.ConnectAsync())
        {
            // The right join code with a five-character password is refused too.
            await client.SendAsync("auth.register", new RegisterRequest(1, _server.Runtime.Config.JoinCode, "alice", "Alice", "court"));
            await client.ExpectAsync("auth.error");
        }
        (await _server.RegisterAsync("alice")).Client.Dispose();
        Assert.Equal("auth.ok", (await _server.LoginAsync("alice", "motdepasse")).Type); // clears the failure above

        // Eight wrong passwords in a row from the loopback address set off the block checked
        // below.
        for (int i = 0; i < 8; i++)
            Assert.Equal("auth.error", (await _server.LoginAsync("alice", "mauvais" + i)).Type);
        // The address is now blocked: even the right password is refused, and at once.
        var watch = Stopwatch.StartNew();
        Assert.Equal("auth.error", (await _server.LoginAsync("alice", "motdepasse")).Type);
        Assert.True(watch.ElapsedMilliseconds < 400);
    }
}
