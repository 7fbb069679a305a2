/*
 * Keeps cards, accounts, nodes, CIDR list versions, payment orders and client versions as rows
 * read back into immutable records. All SQL goes through Exec, Scalar or Query, which bind values
 * positionally and hold the same lock, so many threads share the one connection in turn. Expiries
 * are Unix seconds and money is in fen. Orders move from pending to paid through MarkPaid, then
 * gain days on an account or a newly issued card.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace GarlaTix.ControlPlane;

/// <summary>
/// 控制面存储（SQLite 单文件）：设置、卡密、账号、节点、分流表版本、订单、客户端版本。
/// 一条连接，按锁串行访问；新库首次打开时建表。
/// </summary>
public sealed class Store : IDisposable
{
    /// <summary>
    /// UsedAt is 0 until the card is spent; an empty MachineId means the card is unbound.
    /// </summary>
    public sealed record CardRow(string Card, long Expire, int MaxConc, string NodeId, string TunIp, bool Enabled,
        string Note, string BanReason, string MachineId, long UsedAt);

    /// <summary>
    /// Salt and Hash are lowercase hex produced by HashPassword.
    /// </summary>
    public sealed record UserRow(string Username, string Salt, string Hash, long Expire, string NodeId, string TunIp,
        string Note, bool Enabled, string MachineId, string BanReason);

    public sealed record NodeRow(string Id, string Endpoint, string PubKey, string Region, bool Online, long LastSeen,
        int Sessions, int LanOnline, int TotalMachines, int MaxSessions)
    {
        /// <summary>
        /// Accounts the node can still take: idle machines (total less those busy on the LAN), capped by
        /// max sessions. 0 when no limit is set.
        /// </summary>
        public int Capacity
        {
            get
            {
                // Example: with 10 machines, 3 busy on the LAN and a cap of 5, cap = 7, then
                // min(7, 5) = 5. With no machine count, MaxSessions alone is the capacity.
                var cap = TotalMachines > 0 ? Math.Max(0, TotalMachines - LanOnline) : MaxSessions;
                return MaxSessions > 0 ? Math.Min(cap, MaxSessions) : cap;
            }
        }

        /// <summary>
        /// False when neither limit is set. With 10 machines all busy on the LAN, Capacity is 0, so
        /// any session count makes the node full.
        /// </summary>
        public bool IsFull => (TotalMachines > 0 || MaxSessions > 0) && Sessions >= Capacity;
    }

    public sealed record OrderRow(string OrderNo, string Product, long AmountFen, int Days, string Channel, string Username,
        string Status, string CodeUrl, string TxnId, string Card, long Created);

    private readonly SqliteConnection _db;
    /// <summary>
    /// Guards _db for every command; C# lock is reentrant, so PublishCidr can hold it across two
    /// helper calls.
    /// </summary>
    private readonly object _gate = new();

    public Store(string path)
    {
        // Creates the parent folder for the database file when the full path has one.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
        _db.Open();
        // IF NOT EXISTS leaves tables and data already in the file as they are.
        Exec("""
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS settings (k TEXT PRIMARY KEY, v TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS cards (card TEXT PRIMARY KEY, expire INTEGER NOT NULL, max_conc INTEGER NOT NULL DEFAULT 1,
                node_id TEXT NOT NULL DEFAULT '', tun_ip TEXT NOT NULL DEFAULT '', enabled INTEGER NOT NULL DEFAULT 1,
                note TEXT NOT NULL DEFAULT '', ban_reason TEXT NOT NULL DEFAULT '', machine_id TEXT NOT NULL DEFAULT '',
                used_at INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS users (username TEXT PRIMARY KEY, salt TEXT NOT NULL, hash TEXT NOT NULL,
                expire INTEGER NOT NULL, node_id TEXT NOT NULL DEFAULT '', tun_ip TEXT NOT NULL DEFAULT '',
                note TEXT NOT NULL DEFAULT '', enabled INTEGER NOT NULL DEFAULT 1, machine_id TEXT NOT NULL DEFAULT '',
                ban_reason TEXT NOT NULL DEFAULT '');
            CREATE TABLE IF NOT EXISTS nodes (id TEXT PRIMARY KEY, endpoint TEXT NOT NULL DEFAULT '', pub_key TEXT NOT NULL DEFAULT '',
                region TEXT NOT NULL DEFAULT '', online INTEGER NOT NULL DEFAULT 0, last_seen INTEGER NOT NULL DEFAULT 0,
                sessions INTEGER NOT NULL DEFAULT 0, lan_online INTEGER NOT NULL DEFAULT 0,
                total_machines INTEGER NOT NULL DEFAULT 0, max_sessions INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS cidr_versions (ver INTEGER PRIMARY KEY AUTOINCREMENT, cidrs TEXT NOT NULL, md5 TEXT NOT NULL,
                created INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS orders (order_no TEXT PRIMARY KEY, product TEXT NOT NULL, amount_fen INTEGER NOT NULL,
                days INTEGER NOT NULL, channel TEXT NOT NULL, username TEXT NOT NULL DEFAULT '', status TEXT NOT NULL,
                code_url TEXT NOT NULL DEFAULT '', txn_id TEXT NOT NULL DEFAULT '', card TEXT NOT NULL DEFAULT '',
                created INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS client_versions (account TEXT PRIMARY KEY, version TEXT NOT NULL, seen INTEGER NOT NULL);
            """);
    }

    /// <summary>
    /// Takes the lock so disposal waits for any running command.
    /// </summary>
    public void Dispose() { lock (_gate) _db.Dispose(); }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // ---- SQL helpers: values always go in as parameters ----

    private SqliteCommand Cmd(string sql, object?[] args)
    {
        var c = _db.CreateCommand();
        c.CommandText = sql;
        // Arguments bind by position as $0, $1, and so on; null becomes SQL NULL.
        for (var i = 0; i < args.Length; i++) c.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
        return c;
    }

    private int Exec(string sql, params object?[] args)
    {
        lock (_gate) { using var c = Cmd(sql, args); return c.ExecuteNonQuery(); }
    }

    private object? Scalar(string sql, params object?[] args)
    {
        // DBNull becomes null, so callers can use ?? for a missing row and a NULL column alike.
        lock (_gate) { using var c = Cmd(sql, args); var v = c.ExecuteScalar(); return v is DBNull ? null : v; }
    }

    /// <summary>
    /// The reader is drained and map runs while the lock is held.
    /// </summary>
    private List<T> Query<T>(Func<SqliteDataReader, T> map, string sql, params object?[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(map(r));
            return list;
        }
    }

    // ---- passwords ----

    public static (string Salt, string Hash) HashPassword(string password)
    {
        // 16 random bytes written as 32 lowercase hex characters.
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        return (salt, Hash(password, salt));
    }

    /// <summary>
    /// PBKDF2 with SHA-256, 100000 iterations and a 32-byte result, in lowercase hex; the salt is
    /// used as its UTF-8 text, not as the bytes it encodes.
    /// </summary>
    private static string Hash(string password, string salt) =>
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), Encoding.UTF8.GetBytes(salt),
            100_000, HashAlgorithmName.SHA256, 32)).ToLowerInvariant();

    public static bool VerifyPassword(string password, string salt, string hash)
    {
        // Rows with no salt or hash never verify; the hex strings are compared in fixed time.
        if (string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash)) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(password, salt)), Encoding.ASCII.GetBytes(hash));
    }

    // ---- settings ----

    public string GetSetting(string key, string fallback) =>
        Scalar("SELECT v FROM settings WHERE k=$0", key) as string ?? fallback;

    public void SetSetting(string key, string value) =>
        Exec("INSERT INTO settings(k,v) VALUES($0,$1) ON CONFLICT(k) DO UPDATE SET v=excluded.v", key, value);

    /// <summary>First free host address under prefix (cards and accounts alike), searching from host start.</summary>
    public string NextTunIp(string prefix, int start)
    {
        // Collects addresses from both cards and accounts, then tries hosts from start (at least
        // 1) up to 254. With start 2 and hosts 2 and 3 taken, it returns prefix + "4"; when none
        // is free it falls back to prefix + start.
        var used = new HashSet<string>(Query(r => r.GetString(0), "SELECT tun_ip FROM cards UNION SELECT tun_ip FROM users"));
        for (var h = Math.Max(start, 1); h <= 254; h++)
            if (!used.Contains(prefix + h)) return prefix + h;
        return prefix + start;
    }

    // ---- cards ----

    private static CardRow ReadCard(SqliteDataReader r) => new(r.GetString(0), r.GetInt64(1), r.GetInt32(2), r.GetString(3),
        r.GetString(4), r.GetInt64(5) != 0, r.GetString(6), r.GetString(7), r.GetString(8), r.GetInt64(9));

    private const string CardCols = "card, expire, max_conc, node_id, tun_ip, enabled, note, ban_reason, machine_id, used_at";

    /// <summary>
    /// On conflict, machine_id and used_at are kept, so saving a card again neither unbinds nor
    /// unspends it; saving it enabled clears the ban reason, saving it disabled keeps it.
    /// </summary>
    public void UpsertCard(string card, long expire, int maxConc, string nodeId, string tunIp, bool enabled, string note) =>
        Exec("""
            INSERT INTO cards(card, expire, max_conc, node_id, tun_ip, enabled, note) VALUES($0,$1,$2,$3,$4,$5,$6)
            ON CONFLICT(card) DO UPDATE SET expire=excluded.expire, max_conc=excluded.max_conc, node_id=excluded.node_id,
                tun_ip=excluded.tun_ip, enabled=excluded.enabled, note=excluded.note,
                ban_reason=CASE WHEN excluded.enabled=1 THEN '' ELSE ban_reason END
            """, card, expire, maxConc, nodeId ?? "", tunIp ?? "", enabled ? 1 : 0, note ?? "");

    public void SetCardBanReason(string card, string reason) => Exec("UPDATE cards SET ban_reason=$1 WHERE card=$0", card, reason);

    /// <summary>
    /// Newest first by insertion order.
    /// </summary>
    public List<CardRow> ListCards(int limit) => Query(ReadCard, $"SELECT {CardCols} FROM cards ORDER BY rowid DESC LIMIT $0", limit);

    public CardRow? GetCard(string card) => Query(ReadCard, $"SELECT {CardCols} FROM cards WHERE card=$0", card).FirstOrDefault();

    /// <summary>
    /// A missing card counts as unused.
    /// </summary>
    public bool IsCardUsed(string card) => Convert.ToInt64(Scalar("SELECT used_at FROM cards WHERE card=$0", card) ?? 0L) > 0;

    public void BindCardMachine(string card, string machineId) => Exec("UPDATE cards SET machine_id=$1 WHERE card=$0", card, machineId);

    public void MarkCardUsed(string card) => Exec("UPDATE cards SET used_at=$1 WHERE card=$0", card, Now);

    public bool DeleteCard(string card) => Exec("DELETE FROM cards WHERE card=$0", card) > 0;

    // ---- users ----

    private static UserRow ReadUser(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3),
        r.GetString(4), r.GetString(5), r.GetString(6), r.GetInt64(7) != 0, r.GetString(8), r.GetString(9));

    private const string UserCols = "username, salt, hash, expire, node_id, tun_ip, note, enabled, machine_id, ban_reason";

    /// <summary>
    /// Hashes again with a fresh salt on every call; on conflict the machine binding is kept and
    /// the ban reason cleared.
    /// </summary>
    public void UpsertUser(string username, string password, long expire, string nodeId, string tunIp, string note, bool enabled)
    {
        var (salt, hash) = HashPassword(password);
        Exec("""
            INSERT INTO users(username, salt, hash, expire, node_id, tun_ip, note, enabled) VALUES($0,$1,$2,$3,$4,$5,$6,$7)
            ON CONFLICT(username) DO UPDATE SET salt=excluded.salt, hash=excluded.hash, expire=excluded.expire,
                node_id=excluded.node_id, tun_ip=excluded.tun_ip, note=excluded.note, enabled=excluded.enabled, ban_reason=''
            """, username, salt, hash, expire, nodeId ?? "", tunIp ?? "", note ?? "", enabled ? 1 : 0);
    }

    public UserRow? GetUser(string username) => Query(ReadUser, $"SELECT {UserCols} FROM users WHERE username=$0", username).FirstOrDefault();

    public List<UserRow> ListUsers(int limit) => Query(ReadUser, $"SELECT {UserCols} FROM users ORDER BY rowid DESC LIMIT $0", limit);

    /// <summary>Adds days from the later of now and the current expiry; returns the rows changed.</summary>
    public int AddUserDays(string username, int days) =>
        Exec("UPDATE users SET expire=MAX(expire,$1)+$2 WHERE username=$0", username, Now, days * 86400L);

    public void BindUserMachine(string username, string machineId) => Exec("UPDATE users SET machine_id=$1 WHERE username=$0", username, machineId);

    public void SetPassword(string username, string password)
    {
        var (salt, hash) = HashPassword(password);
        Exec("UPDATE users SET salt=$1, hash=$2 WHERE username=$0", username, salt, hash);
    }

    /// <summary>Unbinds the machine of an account ("user:name") or card and takes days off its expiry; returns the new expiry.</summary>
    public long ResetMachine(string subject, int days)
    {
        var user = subject.StartsWith("user:", StringComparison.Ordinal);
        // Table and column names come only from these fixed literals, which is why they can be
        // written into the SQL text.
        var (table, key, id) = user ? ("users", "username", subject[5..]) : ("cards", "card", subject);
        // The expiry can drop below now, which leaves the subject expired at once.
        Exec($"UPDATE {table} SET machine_id='', expire=expire-$1 WHERE {key}=$0", id, days * 86400L);
        // Returns 0 when the row does not exist.
        return Convert.ToInt64(Scalar($"SELECT expire FROM {table} WHERE {key}=$0", id) ?? 0L);
    }

    /// <summary>
    /// True when a row changed; the reason is stored as ban_reason.
    /// </summary>
    public bool DisableUser(string username, string reason) =>
        Exec("UPDATE users SET enabled=0, ban_reason=$1 WHERE username=$0", username, reason ?? "") > 0;

    public void UnbindMachine(string username) => Exec("UPDATE users SET machine_id='' WHERE username=$0", username);

    public bool DeleteUser(string username) => Exec("DELETE FROM users WHERE username=$0", username) > 0;

    // ---- nodes ----

    private static NodeRow ReadNode(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
        r.GetInt64(4) != 0, r.GetInt64(5), r.GetInt32(6), r.GetInt32(7), r.GetInt32(8), r.GetInt32(9));

    private const string NodeCols = "id, endpoint, pub_key, region, online, last_seen, sessions, lan_online, total_machines, max_sessions";

    /// <summary>
    /// On conflict, the online flag, session counts and limits are left unchanged.
    /// </summary>
    public void UpsertNode(string id, string endpoint, string pubKey, string region) =>
        Exec("""
            INSERT INTO nodes(id, endpoint, pub_key, region) VALUES($0,$1,$2,$3)
            ON CONFLICT(id) DO UPDATE SET endpoint=excluded.endpoint, pub_key=excluded.pub_key, region=excluded.region
            """, id, endpoint ?? "", pubKey ?? "", region ?? "");

    public void DeleteNode(string id) => Exec("DELETE FROM nodes WHERE id=$0", id);

    /// <summary>
    /// Sorted by id, which makes PickNode's fallback the lowest usable id.
    /// </summary>
    public List<NodeRow> ListNodes() => Query(ReadNode, $"SELECT {NodeCols} FROM nodes ORDER BY id");

    public NodeRow? GetNode(string id) => Query(ReadNode, $"SELECT {NodeCols} FROM nodes WHERE id=$0", id).FirstOrDefault();

    public bool UpdateNodeEndpoint(string id, string endpoint) => Exec("UPDATE nodes SET endpoint=$1 WHERE id=$0", id, endpoint) > 0;

    /// <summary>A node's heartbeat: online now, with its session and LAN counts; false for an unknown node.</summary>
    public bool NodeHeartbeat(string id, int sessions, int lanOnline) =>
        Exec("UPDATE nodes SET online=1, last_seen=$1, sessions=$2, lan_online=$3 WHERE id=$0", id, Now, sessions, lanOnline) > 0;

    /// <summary>
    /// A 0 for either value leaves that limit off; see Capacity.
    /// </summary>
    public void SetNodeLimit(string id, int totalMachines, int maxSessions) =>
        Exec("UPDATE nodes SET total_machines=$1, max_sessions=$2 WHERE id=$0", id, totalMachines, maxSessions);

    // ---- CIDR versions ----

    /// <summary>Stores a new version of the list and returns its number.</summary>
    public int PublishCidr(string[] cidrs)
    {
        // Entries are trimmed and blanks dropped before joining with newlines; md5 is the
        // lowercase hex hash of that text's UTF-8 bytes.
        var text = string.Join("\n", cidrs.Select(c => c.Trim()).Where(c => c.Length > 0));
        var md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        // The lock spans the insert and last_insert_rowid so no other insert on the connection can
        // run between them.
        lock (_gate)
        {
            Exec("INSERT INTO cidr_versions(cidrs, md5, created) VALUES($0,$1,$2)", text, md5, Now);
            return Convert.ToInt32(Scalar("SELECT last_insert_rowid()"));
        }
    }

    /// <summary>
    /// Splitting drops empty lines, so a list published empty comes back with no entries.
    /// </summary>
    private static (int Ver, string[] Cidrs, string Md5) ReadCidr(SqliteDataReader r) =>
        (r.GetInt32(0), r.GetString(1).Split('\n', StringSplitOptions.RemoveEmptyEntries), r.GetString(2));

    public (int Ver, string[] Cidrs, string Md5)? GetCidr(int version)
    {
        var rows = Query(ReadCidr, "SELECT ver, cidrs, md5 FROM cidr_versions WHERE ver=$0", version);
        return rows.Count > 0 ? rows[0] : null;
    }

    public (int Ver, string[] Cidrs, string Md5)? LatestCidr()
    {
        var rows = Query(ReadCidr, "SELECT ver, cidrs, md5 FROM cidr_versions ORDER BY ver DESC LIMIT 1");
        return rows.Count > 0 ? rows[0] : null;
    }

    // ---- orders ----

    private static OrderRow ReadOrder(SqliteDataReader r) => new(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetInt32(3),
        r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetInt64(10));

    public OrderRow CreateOrder(string product, long amountFen, int days, string channel, string username)
    {
        // A UTC timestamp to the second plus six random digits (100000 to 999999); the primary key
        // rejects a duplicate number.
        var no = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + RandomNumberGenerator.GetInt32(100000, 1000000);
        Exec("INSERT INTO orders(order_no, product, amount_fen, days, channel, username, status, created) VALUES($0,$1,$2,$3,$4,$5,'pending',$6)",
            no, product, amountFen, days, channel, username ?? "", Now);
        // Reads the row back so the caller gets the stored values, defaults included.
        return GetOrder(no)!;
    }

    public OrderRow? GetOrder(string orderNo) => Query(ReadOrder,
        "SELECT order_no, product, amount_fen, days, channel, username, status, code_url, txn_id, card, created FROM orders WHERE order_no=$0",
        orderNo).FirstOrDefault();

    public void SetOrderCodeUrl(string orderNo, string codeUrl) => Exec("UPDATE orders SET code_url=$1 WHERE order_no=$0", orderNo, codeUrl);

    /// <summary>pending → paid; true only for the call that made the change, so an order is delivered once.</summary>
    public bool MarkPaid(string orderNo, string txnId, string channel) =>
        Exec("UPDATE orders SET status='paid', txn_id=$1, channel=$2 WHERE order_no=$0 AND status='pending'", orderNo, txnId ?? "", channel) > 0;

    /// <summary>
    /// Adds the order's days to the account through AddUserDays, the same rule Redeem uses.
    /// </summary>
    public void DeliverDays(string orderNo, string username, int days) => AddUserDays(username, days);

    /// <summary>An order with no account gets a new card carrying its days.</summary>
    public void DeliverCard(string orderNo, int days)
    {
        // The code is "P-", the UTC year and month, then two random four-digit groups.
        var card = "P-" + DateTime.UtcNow.ToString("yyMM") + "-" + RandomNumberGenerator.GetInt32(1000, 10000) + "-" + RandomNumberGenerator.GetInt32(1000, 10000);
        // The expiry counts from now, and the tunnel address is the next free host from 2 under
        // the tun_prefix setting.
        UpsertCard(card, Now + days * 86400L, 1, "", NextTunIp(GetSetting("tun_prefix", "10.66.0."), 2), true, "order " + orderNo);
        Exec("UPDATE orders SET card=$1 WHERE order_no=$0", orderNo, card);
    }

    // ---- client versions ----

    public void RecordClientVersion(string account, string version) =>
        Exec("INSERT INTO client_versions(account, version, seen) VALUES($0,$1,$2) ON CONFLICT(account) DO UPDATE SET version=excluded.version, seen=excluded.seen",
            account, version, Now);

    /// <summary>
    /// Counts accounts by their last reported version, most common first.
    /// </summary>
    public object ClientVersionStats() => Query(r => new { version = r.GetString(0), count = r.GetInt32(1) },
        "SELECT version, COUNT(*) FROM client_versions GROUP BY version ORDER BY COUNT(*) DESC");
}
