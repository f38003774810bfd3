/*
 * Keeps users, login sessions, chat messages and task-board rows in one SQLite connection, which
 * the constructor opens before creating the schema. Public methods take the shared lock and send
 * SQL through the Cmd and Exec helpers, so statements run one at a time on that connection.
 * Passwords go through PasswordHasher, and session tokens are stored only as SHA-256 hashes.
 * Message and task text pass through AtRestCrypto on the way in and out, while ids, statuses,
 * positions and timestamps stay in plain columns so SQL can filter and sort on them. Every time
 * value is stored as UTC Unix milliseconds.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cablink.Shared;
using Microsoft.Data.Sqlite;

namespace Cablink.Server;

/// <summary>SQLite store. All access is behind one lock — the workload is one admin talking to a
/// handful of clients, not a high-concurrency server. The journal is kept in DELETE mode rather
/// than WAL so no -wal/-shm file with plaintext page residue is left next to the database.</summary>
public sealed class Database : IDisposable
{
    /// <summary>
    /// Every method uses this one connection, so each use has to hold _lock.
    /// </summary>
    private readonly SqliteConnection _db;
    private readonly AtRestCrypto _crypto;
    /// <summary>
    /// EnterScope returns a scope that releases the lock when disposed. Methods whose names end in
    /// Unlocked expect the caller to hold it already.
    /// </summary>
    private readonly Lock _lock = new();

    public Database(string path, AtRestCrypto crypto)
    {
        _crypto = crypto;
        // With pooling off, Dispose closes the file instead of leaving the connection parked in a
        // pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
                  { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        // secure_delete overwrites freed content, and foreign_keys has to be on for this
        // connection before the sessions cascade fires. busy_timeout waits up to 5000 ms on a lock
        // held elsewhere. A NULL recipient_id marks a broadcast, and every *_at column holds Unix
        // milliseconds.
        Exec("""
            PRAGMA journal_mode = DELETE;
            PRAGMA secure_delete = ON;
            PRAGMA foreign_keys = ON;
            PRAGMA busy_timeout = 5000;

            CREATE TABLE IF NOT EXISTS users(
                id INTEGER PRIMARY KEY,
                username TEXT NOT NULL UNIQUE COLLATE NOCASE,
                display_name TEXT NOT NULL,
                pwd_hash BLOB NOT NULL,
                pwd_salt BLOB NOT NULL,
                pwd_iter INTEGER NOT NULL,
                created_at INTEGER NOT NULL,
                disabled INTEGER NOT NULL DEFAULT 0);

            CREATE TABLE IF NOT EXISTS sessions(
                token_hash BLOB PRIMARY KEY,
                user_id INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
                expires_at INTEGER NOT NULL);

            CREATE TABLE IF NOT EXISTS messages(
                id INTEGER PRIMARY KEY,
                sender_id INTEGER NOT NULL,
                recipient_id INTEGER NULL,
                sent_at INTEGER NOT NULL,
                payload BLOB NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_messages_sent ON messages(sent_at);

            CREATE TABLE IF NOT EXISTS tasks(
                id INTEGER PRIMARY KEY,
                status TEXT NOT NULL,
                position REAL NOT NULL,
                assignee_id INTEGER NULL,
                due TEXT NULL,
                created_by INTEGER NOT NULL,
                created_at INTEGER NOT NULL,
                updated_at INTEGER NOT NULL,
                done_at INTEGER NULL,
                payload BLOB NOT NULL);
            """);
    }

    public void Dispose() => _db.Dispose();

    // ───────── Users ─────────

    public UserRecord? FindUser(string username) =>
        QueryUsers("WHERE username = $u", ("$u", username)).FirstOrDefault();

    public UserRecord? GetUser(long id) =>
        QueryUsers("WHERE id = $id", ("$id", id)).FirstOrDefault();

    public List<UserRecord> ListUsers() =>
        QueryUsers("ORDER BY display_name COLLATE NOCASE");

    /// <summary>
    /// username is UNIQUE with NOCASE, so creating "Alice" when "alice" exists fails the insert
    /// with a constraint error. The hash is computed before the lock is taken, so hashing runs
    /// without blocking other callers.
    /// </summary>
    public UserRecord CreateUser(string username, string displayName, string password)
    {
        var (hash, salt, iter) = PasswordHasher.Hash(password);
        using var _ = _lock.EnterScope();
        using var cmd = Cmd("""
            INSERT INTO users(username, display_name, pwd_hash, pwd_salt, pwd_iter, created_at)
            VALUES($u, $d, $h, $s, $i, $t) RETURNING id
            """, ("$u", username), ("$d", displayName), ("$h", hash), ("$s", salt), ("$i", iter),
            ("$t", Now()));
        // RETURNING id yields the new rowid as a long. The returned record's disabled flag is
        // false, matching the column default of 0.
        return new UserRecord((long)cmd.ExecuteScalar()!, username, displayName, hash, salt, iter,
                              false);
    }

    public void SetPassword(long userId, string password)
    {
        // The hash is computed outside the lock, as in CreateUser. Only the password columns
        // change, so username, display name and the disabled flag stay as they were.
        var (hash, salt, iter) = PasswordHasher.Hash(password);
        using var _ = _lock.EnterScope();
        Exec("UPDATE users SET pwd_hash=$h, pwd_salt=$s, pwd_iter=$i WHERE id=$id",
            ("$h", hash), ("$s", salt), ("$i", iter), ("$id", userId));
        Exec("DELETE FROM sessions WHERE user_id=$id", ("$id", userId)); // force re-login
    }

    public void DeleteUser(long userId)
    {
        // Keep broadcast history, drop every direct message sent to or by the deleted account.
        using var _ = _lock.EnterScope();
        // BEGIN and COMMIT inside one command make the three statements a single transaction.
        // Sessions go with the user through ON DELETE CASCADE. sender_id and created_by carry no
        // reference, so kept broadcasts and tasks still hold the removed id.
        Exec("""
            BEGIN;
            UPDATE tasks SET assignee_id = NULL WHERE assignee_id = $id;
            DELETE FROM messages WHERE recipient_id = $id OR (sender_id = $id AND recipient_id IS NOT NULL);
            DELETE FROM users WHERE id = $id;
            COMMIT;
            """, ("$id", userId));
    }

    /// <summary>
    /// The fragment is appended after the fixed column list, so callers pass a whole WHERE or ORDER
    /// BY clause. Reader ordinals follow that list, and disabled reads as true for any nonzero
    /// value.
    /// </summary>
    private List<UserRecord> QueryUsers(string where, params (string, object)[] args)
    {
        using var _ = _lock.EnterScope();
        using var cmd = Cmd(
            "SELECT id, username, display_name, pwd_hash, pwd_salt, pwd_iter, disabled FROM users "
            + where, args);
        using var r = cmd.ExecuteReader();
        var list = new List<UserRecord>();
        while (r.Read())
            list.Add(new UserRecord(r.GetInt64(0), r.GetString(1), r.GetString(2),
                                    (byte[])r[3], (byte[])r[4], r.GetInt32(5), r.GetInt64(6) != 0));
        return list;
    }

    // ───────── Sessions ─────────

    public string CreateSession(long userId, TimeSpan lifetime)
    {
        // 32 random bytes give 44 Base64 characters ending in one '='. Trimming that leaves a
        // 43-character URL-safe token, which goes to the caller while the table gets only its
        // hash.
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        using var _ = _lock.EnterScope();
        // lifetime becomes milliseconds added to now, so 30 minutes adds 1,800,000.
        Exec("INSERT INTO sessions(token_hash, user_id, expires_at) VALUES($h, $u, $e)",
            ("$h", HashToken(token)), ("$u", userId), ("$e", Now() + (long)lifetime.TotalMilliseconds));
        return token;
    }

    /// <summary>The user id the token belongs to, extending the expiry; null when unknown/expired.</summary>
    public long? ValidateSession(string token, TimeSpan lifetime)
    {
        var hash = HashToken(token);
        using var _ = _lock.EnterScope();
        using var cmd = Cmd("SELECT user_id FROM sessions WHERE token_hash=$h AND expires_at > $now",
            ("$h", hash), ("$now", Now()));
        // An unknown or expired token makes ExecuteScalar return null, which fails the long
        // pattern.
        if (cmd.ExecuteScalar() is not long id)
            return null;
        // This is the sliding expiry. Each successful check moves the expiry to now plus lifetime,
        // so a token used every 10 minutes with a 30-minute lifetime never lapses.
        Exec("UPDATE sessions SET expires_at=$e WHERE token_hash=$h",
            ("$e", Now() + (long)lifetime.TotalMilliseconds), ("$h", hash));
        return id;
    }

    public void DeleteSession(string token)
    {
        using var _ = _lock.EnterScope();
        Exec("DELETE FROM sessions WHERE token_hash=$h", ("$h", HashToken(token)));
    }

    public int PurgeExpiredSessions()
    {
        using var _ = _lock.EnterScope();
        // Using <= makes this the exact complement of ValidateSession's > test. A row whose
        // expires_at equals now is rejected there and removed here.
        return Exec("DELETE FROM sessions WHERE expires_at <= $now", ("$now", Now()));
    }

    /// <summary>Only a hash is stored, so a database leak yields nothing replayable.</summary>
    private static byte[] HashToken(string token) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(token));

    // ───────── Chat ─────────

    public ChatMessageDto InsertMessage(long from, long? to, string text, DateTimeOffset sentAt)
    {
        // The time is cut to milliseconds before encrypting, so the context rebuilt from the
        // stored sent_at on read matches byte for byte.
        var ms = sentAt.ToUnixTimeMilliseconds();
        // For sender 3 at 1000 ms, a broadcast's context is "msg|3||1000", because the null
        // recipient interpolates as empty. A direct message to user 7 gets "msg|3|7|1000".
        var blob = _crypto.Encrypt(text, MessageContext(from, to, ms));
        using var _ = _lock.EnterScope();
        using var cmd = Cmd("""
            INSERT INTO messages(sender_id, recipient_id, sent_at, payload) VALUES($f, $t, $a, $p)
            RETURNING id
            """, ("$f", from), ("$t", (object?)to ?? DBNull.Value), ("$a", ms), ("$p", blob));
        // The returned time is the truncated value, the same one later reads will produce.
        return new ChatMessageDto((long)cmd.ExecuteScalar()!, from, to, text,
                                  DateTimeOffset.FromUnixTimeMilliseconds(ms));
    }

    /// <summary>The most recent messages visible to <paramref name="userId"/> (broadcasts plus their
    /// own direct messages) since <paramref name="since"/>, newest <paramref name="limit"/> kept.</summary>
    public List<ChatMessageDto> GetMessagesFor(long userId, DateTimeOffset since, int limit)
    {
        var rows = new List<(long id, long from, long? to, long at, byte[] blob)>();
        using (var _ = _lock.EnterScope())
        {
            // The inner query keeps the newest rows by id and the outer one puts them back in
            // ascending order. With 120 matches and limit 50, the last 50 ids come back oldest
            // first.
            using var cmd = Cmd("""
                SELECT id, sender_id, recipient_id, sent_at, payload FROM (
                    SELECT * FROM messages
                    WHERE sent_at >= $since AND (recipient_id IS NULL OR recipient_id = $u OR sender_id = $u)
                    ORDER BY id DESC LIMIT $lim)
                ORDER BY id
                """, ("$since", since.ToUnixTimeMilliseconds()), ("$u", userId), ("$lim", limit));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                rows.Add((r.GetInt64(0), r.GetInt64(1),
                          r.IsDBNull(2) ? null : r.GetInt64(2), r.GetInt64(3), (byte[])r[4]));
        }
        // Decryption runs after the lock scope has ended, working only on the copied rows.
        var result = new List<ChatMessageDto>(rows.Count);
        foreach (var (id, from, to, at, blob) in rows)
        {
            string text;
            // A row that fails to decrypt gets placeholder text instead of aborting the whole
            // list.
            try
            {
                text = _crypto.Decrypt(blob, MessageContext(from, to, at));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                text = "[message illisible]"; // AEAD mismatch: wrong key, or row tampered
            }
            result.Add(new ChatMessageDto(id, from, to, text, DateTimeOffset.FromUnixTimeMilliseconds(at)));
        }
        return result;
    }

    public int PurgeMessages(DateTimeOffset before)
    {
        using var _ = _lock.EnterScope();
        // The strict < keeps messages sent exactly at before.
        return Exec("DELETE FROM messages WHERE sent_at < $b", ("$b", before.ToUnixTimeMilliseconds()));
    }

    /// <summary>AAD binding: a ciphertext can't be cut, swapped between rows, or re-labelled as a
    /// direct message without breaking the GCM tag.</summary>
    private static string MessageContext(long from, long? to, long at) => $"msg|{from}|{to}|{at}";

    // ───────── Tasks ─────────

    public List<TaskDto> GetTasks() => QueryTasks("ORDER BY status, position");

    public TaskDto? GetTask(long id) => QueryTasks("WHERE id = $id", ("$id", id)).FirstOrDefault();

    public TaskDto CreateTask(string title, string notes, string status, long? assignee, DateOnly? due,
                              long createdBy)
    {
        // now is read once, so created_at, updated_at and, for a done task, done_at are equal.
        var now = Now();
        using var _ = _lock.EnterScope();
        using var maxCmd = Cmd("SELECT COALESCE(MAX(position), 0) FROM tasks WHERE status = $s",
                               ("$s", status));
        // The new task goes to the end of its column. An empty column gives COALESCE 0 and
        // position 1, and a column whose highest position is 2.5 gives 3.5.
        var position = Convert.ToDouble(maxCmd.ExecuteScalar()) + 1;
        using var cmd = Cmd("""
            INSERT INTO tasks(status, position, assignee_id, due, created_by, created_at, updated_at, done_at, payload)
            VALUES($s, $p, $a, $d, $c, $n, $n, $done, $pl) RETURNING id
            """, ("$s", status), ("$p", position), ("$a", (object?)assignee ?? DBNull.Value),
            ("$d", (object?)due?.ToString("yyyy-MM-dd") ?? DBNull.Value), ("$c", createdBy), ("$n", now),
            ("$done", status == "done" ? (object)now : DBNull.Value), ("$pl", EncryptTask(title, notes)));
        // The lock is still held, so the read uses the Unlocked variant and returns the row as
        // stored.
        return GetTaskUnlocked((long)cmd.ExecuteScalar()!)!;
    }

    /// <summary>
    /// Status, position and done_at are left alone. An unknown id affects zero rows and returns
    /// null.
    /// </summary>
    public TaskDto? UpdateTask(long id, string title, string notes, long? assignee, DateOnly? due)
    {
        using var _ = _lock.EnterScope();
        var rows = Exec(
            "UPDATE tasks SET payload=$pl, assignee_id=$a, due=$d, updated_at=$n WHERE id=$id",
            ("$pl", EncryptTask(title, notes)), ("$a", (object?)assignee ?? DBNull.Value),
            ("$d", (object?)due?.ToString("yyyy-MM-dd") ?? DBNull.Value), ("$n", Now()), ("$id", id));
        return rows == 0 ? null : GetTaskUnlocked(id);
    }

    /// <summary>
    /// position is any double chosen by the caller. A value like 1.5 sorts between rows at 1 and 2
    /// in GetTasks.
    /// </summary>
    public TaskDto? MoveTask(long id, string status, double position)
    {
        using var _ = _lock.EnterScope();
        // SET expressions see the row's values from before the update. Moving into done from
        // another column stamps now, and moving within done keeps the existing done_at (or now if
        // it was null). Moving to any other status clears done_at.
        var rows = Exec("""
            UPDATE tasks SET
                done_at = CASE WHEN $s = 'done' THEN COALESCE(CASE WHEN status = 'done' THEN done_at END, $n) ELSE NULL END,
                status = $s, position = $p, updated_at = $n
            WHERE id = $id
            """, ("$s", status), ("$p", position), ("$n", Now()), ("$id", id));
        return rows == 0 ? null : GetTaskUnlocked(id);
    }

    public bool DeleteTask(long id)
    {
        using var _ = _lock.EnterScope();
        // Returns true only when a row with that id existed and was deleted.
        return Exec("DELETE FROM tasks WHERE id=$id", ("$id", id)) > 0;
    }

    private TaskDto? GetTaskUnlocked(long id) =>
        QueryTasksUnlocked("WHERE id = $id", ("$id", id)).FirstOrDefault();

    private List<TaskDto> QueryTasks(string where, params (string, object)[] args)
    {
        using var _ = _lock.EnterScope();
        return QueryTasksUnlocked(where, args);
    }

    /// <summary>
    /// Unlike messages, task payloads are decrypted here while the caller's lock is held.
    /// </summary>
    private List<TaskDto> QueryTasksUnlocked(string where, params (string, object)[] args)
    {
        using var cmd = Cmd(
            "SELECT id, status, position, assignee_id, due, created_by, created_at, updated_at, done_at, payload FROM tasks "
            + where, args);
        using var r = cmd.ExecuteReader();
        var list = new List<TaskDto>();
        while (r.Read())
        {
            TaskPayload payload;
            try
            {
                payload = JsonSerializer.Deserialize<TaskPayload>(_crypto.Decrypt((byte[])r[9], "task"),
                                                                  Json.Options)!;
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                          or JsonException)
            {
                // A payload that fails decryption or JSON parsing shows a placeholder title with
                // empty notes, so one bad row does not break the board.
                payload = new TaskPayload("[tâche illisible]", "");
            }
            // due is stored as yyyy-MM-dd text and parsed with that exact pattern. NULL columns
            // map to null.
            list.Add(new TaskDto(
                r.GetInt64(0), payload.Title, payload.Notes, r.GetString(1), r.GetDouble(2),
                r.IsDBNull(3) ? null : r.GetInt64(3),
                r.IsDBNull(4) ? null : DateOnly.ParseExact(r.GetString(4), "yyyy-MM-dd"),
                r.GetInt64(5), DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(6)),
                DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(7)),
                r.IsDBNull(8) ? null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(8))));
        }
        return list;
    }

    /// <summary>
    /// Only title and notes are encrypted, and every task uses the same context "task".
    /// </summary>
    private byte[] EncryptTask(string title, string notes) =>
        _crypto.Encrypt(JsonSerializer.Serialize(new TaskPayload(title, notes), Json.Options), "task");

    private sealed record TaskPayload(string Title, string Notes);

    // ───────── Helpers ─────────

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Switching to the URL-safe alphabet and dropping padding lets the token go into URLs and
    /// headers without escaping.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The caller owns the returned command and has to dispose it. Arguments are bound as
    /// parameters, never spliced into the SQL.
    /// </summary>
    private SqliteCommand Cmd(string sql, params (string, object)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    /// <summary>
    /// Returns ExecuteNonQuery's count of affected rows, which the purge, update and delete methods
    /// pass back.
    /// </summary>
    private int Exec(string sql, params (string, object)[] args)
    {
        using var cmd = Cmd(sql, args);
        return cmd.ExecuteNonQuery();
    }
}
