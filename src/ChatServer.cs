using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Cablink.Shared;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cablink.Server;

public sealed partial class ChatServer : BackgroundService
{
    private ServerConfig config;
    private Database db;
    private ServerIdentity identity;
    private ILogger<ChatServer> log;
    private const int HistoryLimit = 5000;

    private readonly ConcurrentDictionary<long, ClientSession> _sessions = new();
    private readonly Lock _state = new();
    private readonly LoginThrottle _throttle = new();
    private long _sessionSeq;

    public ChatServer(ServerConfig config, Database db, ServerIdentity identity, ILogger<ChatServer> log)
    {
        this.config = config;
        this.db = db;
        this.identity = identity;
        this.log = log;
    }

    private TimeSpan SessionLifetime => TimeSpan.FromDays(config.SessionDays);

    private TimeSpan Retention => TimeSpan.FromDays(config.RetentionDays);

    [GeneratedRegex("^[\\p{L}\\p{N}._-]{2,32}$")]
    private static partial Regex UsernameRegex();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        TcpListener listener = new TcpListener(IPAddress.Any, config.TcpPort);
        listener.Start();
        log.LogInformation("Serveur « {Name} » à l'écoute sur le port TCP {Port} (TLS).", config.Name, config.TcpPort);
        log.LogInformation("Empreinte du certificat : {Fp}", CertFingerprint.Short(identity.Fingerprint));
        log.LogInformation("Code d'inscription : {Code} — conservation des messages : {Days} jours.", config.JoinCode, config.RetentionDays);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                TcpClient client = await listener.AcceptTcpClientAsync(stoppingToken);
                _ = HandleClientAsync(client, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Arrêt normal.
        }
        finally
        {
            listener.Stop();
            foreach (ClientSession session in _sessions.Values)
            {
                session.Abort();
            }
        }
    }

    private async Task HandleClientAsync(TcpClient tcp, CancellationToken stop)
    {
        IPAddress remote = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
        if (remote.IsIPv4MappedToIPv6)
        {
            remote = remote.MapToIPv4();
        }
        ClientSession session = null;
        using (tcp)
        {
            try
            {
                tcp.NoDelay = true;
                await using SslStream ssl = new SslStream(tcp.GetStream(), false);
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(10));
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = identity.Certificate,
                        ClientCertificateRequired = false,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                    }, cts.Token);
                }
                FrameConnection conn = new FrameConnection(ssl, 262144);
                (UserRecord User, string Token)? auth = await AuthenticateAsync(conn, remote, stop);
                if (auth.HasValue)
                {
                    var (user, token) = auth.Value;
                    session = new ClientSession(Interlocked.Increment(ref _sessionSeq), user.Id, token, conn, remote, stop);
                    using (_state.EnterScope())
                    {
                        bool firstSession = !_sessions.Values.Any(s => s.UserId == user.Id);
                        _sessions[session.Id] = session;
                        UserDto self = new UserDto(user.Id, user.Username, user.DisplayName, true);
                        session.Enqueue(FrameConnection.Encode("auth.ok", new AuthOk(config.Name, config.ServerId, config.RetentionDays, self, token, BuildUserList(), db.GetMessagesFor(user.Id, DateTimeOffset.UtcNow - Retention, HistoryLimit), db.GetTasks())));
                        if (firstSession)
                        {
                            BroadcastUsersLocked();
                        }
                    }
                    log.LogInformation("{User} connecté depuis {Ip}.", user.Username, remote);
                    Task writer = session.RunWriterAsync();
                    await ReadLoopAsync(session);
                    session.Abort();
                    await writer;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is AuthenticationException || ex is InvalidDataException || ex is System.Text.Json.JsonException || ex is OperationCanceledException || ex is SocketException || ex is ObjectDisposedException || ex is ChannelClosedException)
            {
                log.LogDebug("Connexion {Ip} terminée : {Msg}", remote, ex.Message);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Erreur avec le client {Ip}.", remote);
            }
            finally
            {
                if (session != null)
                {
                    session.Abort();
                    using (_state.EnterScope())
                    {
                        _sessions.TryRemove(session.Id, out _);
                        if (!_sessions.Values.Any(s => s.UserId == session.UserId))
                        {
                            BroadcastUsersLocked();
                        }
                    }
                    log.LogInformation("Utilisateur #{Id} déconnecté ({Ip}).", session.UserId, remote);
                }
            }
        }
    }

    private async Task<(UserRecord User, string Token)?> AuthenticateAsync(FrameConnection conn, IPAddress remote, CancellationToken stop)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        Envelope env = await conn.ReceiveAsync(cts.Token);
        if (env == null)
        {
            return null;
        }
        if (_throttle.IsBlocked(remote))
        {
            return await Reject("");
        }
        string type = env.Type;
        if (type != "auth.login")
        {
            if (type != "auth.register")
            {
                return await Reject("");
            }
            RegisterRequest req = env.Read<RegisterRequest>();
            if (req.ProtocolVersion != ProtocolInfo.Version)
            {
                return await Reject("");
            }
            if (!config.AllowRegistration)
            {
                return await Reject("");
            }
            if (ServerConfig.NormalizeJoinCode(req.JoinCode) != ServerConfig.NormalizeJoinCode(config.JoinCode))
            {
                return await Reject("", countsAsFailure: true);
            }
            string username = (req.Username ?? "").Trim();
            string displayName = (req.DisplayName ?? "").Trim();
            if (!UsernameRegex().IsMatch(username))
            {
                return await Reject("");
            }
            if (displayName.Length is >= 1 and <= 40)
            {
                if ((req.Password ?? "").Length < 8)
                {
                    return await Reject("");
                }
                if (db.FindUser(username) != null)
                {
                    return await Reject("");
                }
                UserRecord user;
                try
                {
                    user = await Task.Run(() => db.CreateUser(username, displayName, req.Password), stop);
                }
                catch (SqliteException)
                {
                    return await Reject("");
                }
                log.LogInformation("Nouveau compte : {User} ({Ip}).", username, remote);
                using (_state.EnterScope())
                {
                    BroadcastUsersLocked();
                }
                return (user, db.CreateSession(user.Id, SessionLifetime));
            }
        }
        else
        {
            LoginRequest login = env.Read<LoginRequest>();
            if (login.ProtocolVersion != ProtocolInfo.Version)
            {
                return await Reject("");
            }
            if (!string.IsNullOrEmpty(login.Token))
            {
                long? sessionUser = db.ValidateSession(login.Token, SessionLifetime);
                UserRecord tokenUser = sessionUser.HasValue ? db.GetUser(sessionUser.Value) : null;
                if (tokenUser == null || tokenUser.Disabled)
                {
                    return await Reject("", countsAsFailure: true);
                }
                _throttle.RegisterSuccess(remote);
                return (tokenUser, login.Token);
            }
            UserRecord user = string.IsNullOrWhiteSpace(login.Username) ? null : db.FindUser(login.Username.Trim());
            bool hashOk = user != null && !user.Disabled && !string.IsNullOrEmpty(login.Password);
            if (hashOk)
            {
                hashOk = await Task.Run(() => PasswordHasher.Verify(login.Password, user.Hash, user.Salt, user.Iterations), stop);
            }
            if (!hashOk)
            {
                return await Reject("", countsAsFailure: true);
            }
            _throttle.RegisterSuccess(remote);
            return (user, db.CreateSession(user.Id, SessionLifetime));
        }
        return await Reject("");
        async Task<(UserRecord, string)?> Reject(string reason, bool countsAsFailure = false)
        {
            if (countsAsFailure)
            {
                _throttle.RegisterFailure(remote);
                await Task.Delay(Random.Shared.Next(400, 900), stop);
            }
            await conn.SendAsync("auth.error", new AuthError(reason), stop);
            return null;
        }
    }

    private async Task ReadLoopAsync(ClientSession session)
    {
        while (true)
        {
            Envelope env;
            using (CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(session.Token))
            {
                idle.CancelAfter(ProtocolInfo.IdleTimeout);
                env = await session.Connection.ReceiveAsync(idle.Token);
            }
            if (env == null)
            {
                break;
            }
            try
            {
                if (!Dispatch(session, env))
                {
                    break;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is System.Text.Json.JsonException)
            {
                session.Enqueue(FrameConnection.Encode("error", new ErrorDto("Requête invalide.")));
            }
        }
    }

    private bool Dispatch(ClientSession s, Envelope env)
    {
        switch (env.Type)
        {
            case "ping":
                s.Enqueue(FrameConnection.Encode("pong", null));
                return true;
            case "auth.logout":
                db.DeleteSession(s.AuthToken);
                return false;
            case "chat.send":
                HandleChat(s, env.Read<ChatSendDto>());
                return true;
            case "task.create":
                HandleTaskCreate(s, env.Read<TaskCreateDto>());
                return true;
            case "task.update":
                HandleTaskUpdate(s, env.Read<TaskUpdateDto>());
                return true;
            case "task.move":
                HandleTaskMove(s, env.Read<TaskMoveDto>());
                return true;
            case "task.delete":
                HandleTaskDelete(env.Read<TaskIdDto>());
                return true;
            default:
                SendError(s, "Commande inconnue : " + env.Type);
                return true;
        }
    }

    private void HandleChat(ClientSession s, ChatSendDto dto)
    {
        string text = (dto.Text ?? "").Trim();
        if (text.Length == 0)
        {
            return;
        }
        if (text.Length > 8000)
        {
            SendError(s, "Message trop long (max 8000 caractères).");
            return;
        }
        if (dto.To.HasValue && db.GetUser(dto.To.Value) == null)
        {
            SendError(s, "Destinataire inconnu.");
            return;
        }
        using (_state.EnterScope())
        {
            ChatMessageDto msg = db.InsertMessage(s.UserId, dto.To, text, DateTimeOffset.UtcNow);
            byte[] frame = FrameConnection.Encode("chat.msg", msg);
            foreach (ClientSession other in _sessions.Values)
            {
                if (dto.To.HasValue && other.UserId != s.UserId && other.UserId != dto.To.Value)
                {
                    continue;
                }
                other.Enqueue(frame);
            }
        }
    }

    public int PurgeExpired()
    {
        DateTimeOffset cutoff = DateTimeOffset.UtcNow - Retention;
        int purged;
        using (_state.EnterScope())
        {
            purged = db.PurgeMessages(cutoff);
            if (purged > 0)
            {
                BroadcastLocked("chat.purge", new ChatPurgeDto(cutoff));
            }
        }
        int expiredSessions = db.PurgeExpiredSessions();
        if (purged > 0 || expiredSessions > 0)
        {
            log.LogInformation("Purge : {Count} message(s) de plus de {Days} jours supprimé(s), {S} session(s) expirée(s).", purged, config.RetentionDays, expiredSessions);
        }
        return purged;
    }

    private bool ValidateTaskFields(ClientSession s, ref string title, ref string notes, long? assignee)
    {
        title = (title ?? "").Trim();
        notes = (notes ?? "").Trim();
        if (title.Length is 0 or > 200)
        {
            SendError(s, "Le titre doit faire entre 1 et 200 caractères.");
            return false;
        }
        if (notes.Length > 4000)
        {
            SendError(s, "Notes trop longues (max 4000 caractères).");
            return false;
        }
        if (assignee.HasValue && db.GetUser(assignee.Value) == null)
        {
            SendError(s, "Personne assignée inconnue.");
            return false;
        }
        return true;
    }

    private void HandleTaskCreate(ClientSession s, TaskCreateDto dto)
    {
        string title = dto.Title;
        string notes = dto.Notes;
        if (!ValidateTaskFields(s, ref title, ref notes, dto.AssigneeId))
        {
            return;
        }
        string status = TaskStatuses.IsValid(dto.Status) ? dto.Status : "todo";
        using (_state.EnterScope())
        {
            TaskDto task = db.CreateTask(title, notes, status, dto.AssigneeId, dto.Due, s.UserId);
            BroadcastLocked("task.upsert", task);
        }
    }

    private void HandleTaskUpdate(ClientSession s, TaskUpdateDto dto)
    {
        string title = dto.Title;
        string notes = dto.Notes;
        if (!ValidateTaskFields(s, ref title, ref notes, dto.AssigneeId))
        {
            return;
        }
        using (_state.EnterScope())
        {
            TaskDto task = db.UpdateTask(dto.Id, title, notes, dto.AssigneeId, dto.Due);
            if (task == null)
            {
                SendError(s, "Cette tâche n'existe plus.");
            }
            else
            {
                BroadcastLocked("task.upsert", task);
            }
        }
    }

    private void HandleTaskMove(ClientSession s, TaskMoveDto dto)
    {
        if (!TaskStatuses.IsValid(dto.Status) || !double.IsFinite(dto.Position))
        {
            SendError(s, "Déplacement invalide.");
            return;
        }
        using (_state.EnterScope())
        {
            TaskDto task = db.MoveTask(dto.Id, dto.Status, dto.Position);
            if (task == null)
            {
                SendError(s, "Cette tâche n'existe plus.");
            }
            else
            {
                BroadcastLocked("task.upsert", task);
            }
        }
    }

    private void HandleTaskDelete(TaskIdDto dto)
    {
        using (_state.EnterScope())
        {
            if (db.DeleteTask(dto.Id))
            {
                BroadcastLocked("task.deleted", dto);
            }
        }
    }

    private List<UserDto> BuildUserList()
    {
        HashSet<long> online = _sessions.Values.Select(s => s.UserId).ToHashSet();
        return (from u in db.ListUsers()
                where !u.Disabled
                select new UserDto(u.Id, u.Username, u.DisplayName, online.Contains(u.Id))).ToList();
    }

    private void BroadcastUsersLocked()
    {
        BroadcastLocked("users", new UserListDto(BuildUserList()));
        PresenceChanged?.Invoke();
    }

    public event Action PresenceChanged;

    public int OnlineCount => (from s in _sessions.Values
            select s.UserId).Distinct().Count();

    public bool IsOnline(long userId)
    {
        return _sessions.Values.Any(s => s.UserId == userId);
    }

    public List<(string User, string RemoteIps)> OnlineSnapshot()
    {
        Dictionary<long, UserRecord> users = db.ListUsers().ToDictionary(u => u.Id);
        return _sessions.Values.GroupBy(s => s.UserId)
            .Select(g => (User: users.TryGetValue(g.Key, out UserRecord saved) ? saved.DisplayName + " (" + saved.Username + ")" : $"#{g.Key}", RemoteIps: string.Join(", ", (from s in g
                        select s.Remote.ToString()).Distinct())))
            .OrderBy(x => x.User, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public void DisconnectUser(long userId)
    {
        foreach (ClientSession session in _sessions.Values.Where(s => s.UserId == userId))
        {
            session.Abort();
        }
    }

    public void ResetPassword(long userId, string newPassword)
    {
        db.SetPassword(userId, newPassword);
        DisconnectUser(userId);
        log.LogInformation("Mot de passe réinitialisé pour l'utilisateur #{Id}.", userId);
    }

    public void DeleteUser(long userId)
    {
        DisconnectUser(userId);
        db.DeleteUser(userId);
        using (_state.EnterScope())
        {
            BroadcastUsersLocked();
        }
        log.LogInformation("Utilisateur #{Id} supprimé.", userId);
    }

    private void BroadcastLocked(string type, object data)
    {
        byte[] frame = FrameConnection.Encode(type, data);
        foreach (ClientSession session in _sessions.Values)
        {
            session.Enqueue(frame);
        }
    }

    private static void SendError(ClientSession s, string message)
    {
        s.Enqueue(FrameConnection.Encode("error", new ErrorDto(message)));
    }
}
