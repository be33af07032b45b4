/*
 * Keeps a local SQLite copy of the branch catalog, active visits, cash register and a queue of
 * operations, so the cashier can keep working without a network connection. ReplaceCatalog
 * overwrites the catalog tables from a server snapshot. The entry, recharge, daycare, exit, sale
 * and cash methods check their input against local tables, then write in one transaction their
 * local rows, a pending_operations entry, any money row in local_transactions and a printable
 * receipt. Callers read the queue with PendingOperations, flag rows with MarkSending and report
 * each outcome with MarkOperation, which copies server ids back onto local visits and cash rows.
 * CashExpected adds the server's cash figure to the local money rows the server has not yet
 * counted.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Ludoteca.Cashier.Data;

/// <summary>Almacenamiento local SQLite para trabajar sin internet.</summary>
public sealed partial class LocalStore : IDisposable
{
    /// <summary>
    /// The single connection every command and transaction in the class runs on. It is opened once
    /// in the constructor and closed by Dispose.
    /// </summary>
    private readonly SqliteConnection _connection;
    public string DatabasePath { get; }
    /// <summary>
    /// Web defaults give camelCase naming, which leaves the snake_case names of the anonymous
    /// payload objects unchanged, so queued JSON keys match the property names as written.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The order matters: the old-file copy and the version check must run before the connection
    /// opens, because the check may delete the file. Schema creation comes next, then the column
    /// patches for tables that already existed.
    /// </summary>
    public LocalStore(string? databasePath = null)
    {
        DatabasePath = databasePath ?? DefaultDatabasePath();
        // SQLite creates the file but not its folder, so the folder is created first; this does
        // nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        MigrateLegacyDatabase(DatabasePath);
        // Runs before _connection opens, because it may delete the file and its WAL sidecars.
        ResetPrototypeDatabaseIfNeeded(DatabasePath);
        // Foreign Keys=True turns on foreign key enforcement for this connection.
        _connection = new SqliteConnection($"Data Source={DatabasePath};Foreign Keys=True");
        _connection.Open();
        using var command = _connection.CreateCommand();
        // WAL journaling plus a 5000 ms busy timeout lets a reader and a writer share the file,
        // with waits on locks. Every statement is IF NOT EXISTS, so it runs on each start.
        // user_version is set to 3, which ResetPrototypeDatabaseIfNeeded reads on later starts.
        command.CommandText = """
        PRAGMA journal_mode=WAL;
        PRAGMA busy_timeout=5000;
        CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS branch_config (id INTEGER PRIMARY KEY, name TEXT NOT NULL, timezone TEXT NOT NULL, price_minute REAL NOT NULL, tolerance_minutes INTEGER NOT NULL, daycare_enabled INTEGER NOT NULL, daycare_price REAL NOT NULL, ticket_width INTEGER NOT NULL DEFAULT 80, ticket_font_adjust INTEGER NOT NULL DEFAULT 0, ticket_margin_mm REAL NOT NULL DEFAULT 3, ticket_border_px INTEGER NOT NULL DEFAULT 1, updated_at_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS tariff_tiers (after_minute INTEGER PRIMARY KEY, price_minute REAL NOT NULL);
        CREATE TABLE IF NOT EXISTS catalog_products (id INTEGER PRIMARY KEY, code TEXT, name TEXT NOT NULL, price REAL NOT NULL, stock REAL NOT NULL);
        CREATE TABLE IF NOT EXISTS catalog_packages (id INTEGER PRIMARY KEY, name TEXT NOT NULL, minutes INTEGER NOT NULL, price REAL NOT NULL, roulette_spins INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS clients (id INTEGER PRIMARY KEY, name TEXT NOT NULL, phone TEXT, available_minutes INTEGER NOT NULL DEFAULT 0, loyalty_progress INTEGER NOT NULL DEFAULT 0, loyalty_rewards INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS children (id INTEGER PRIMARY KEY, client_id INTEGER NOT NULL, name TEXT NOT NULL, allergies TEXT, notes TEXT);
        CREATE TABLE IF NOT EXISTS visits (
            local_id TEXT PRIMARY KEY, server_id INTEGER UNIQUE, branch_id INTEGER NOT NULL, branch_name TEXT NOT NULL,
            client_id INTEGER, child_id INTEGER, child_name TEXT NOT NULL, guardian_name TEXT NOT NULL, phone TEXT,
            entered_at_utc TEXT NOT NULL, assigned_minutes INTEGER NOT NULL, tolerance_minutes INTEGER NOT NULL,
            charge_mode TEXT NOT NULL, tariff_json TEXT NOT NULL, quick_entry INTEGER NOT NULL DEFAULT 0,
            daycare INTEGER NOT NULL DEFAULT 0, group_id TEXT NOT NULL, status TEXT NOT NULL DEFAULT 'active',
            exit_at_utc TEXT, charged_minutes INTEGER, charge_amount REAL, source TEXT NOT NULL DEFAULT 'local',
            sync_status TEXT NOT NULL DEFAULT 'pending');
        CREATE INDEX IF NOT EXISTS idx_visits_status ON visits(status,branch_id);
        CREATE TABLE IF NOT EXISTS pending_operations (
            id TEXT PRIMARY KEY, type TEXT NOT NULL, payload TEXT NOT NULL, status TEXT NOT NULL DEFAULT 'pending',
            attempts INTEGER NOT NULL DEFAULT 0, last_error TEXT, result_json TEXT, created_at_utc TEXT NOT NULL,
            updated_at_utc TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS idx_pending_status ON pending_operations(status,created_at_utc);
        CREATE TABLE IF NOT EXISTS cash_register (
            local_id TEXT PRIMARY KEY, server_id INTEGER, opened_at_utc TEXT NOT NULL, opening_amount REAL NOT NULL,
            closed_at_utc TEXT, closing_amount REAL, expected_amount REAL, difference REAL,
            status TEXT NOT NULL DEFAULT 'open', sync_status TEXT NOT NULL DEFAULT 'pending');
        CREATE TABLE IF NOT EXISTS local_transactions (
            id TEXT PRIMARY KEY, operation_id TEXT NOT NULL, type TEXT NOT NULL, amount REAL NOT NULL,
            payment_method TEXT NOT NULL, description TEXT NOT NULL, created_at_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS cash_expenses (
            id TEXT PRIMARY KEY, operation_id TEXT NOT NULL, category TEXT NOT NULL, concept TEXT NOT NULL,
            amount REAL NOT NULL, reference TEXT, created_at_utc TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS receipts (
            id INTEGER PRIMARY KEY AUTOINCREMENT, operation_id TEXT NOT NULL, type TEXT NOT NULL,
            folio TEXT NOT NULL, body TEXT NOT NULL, created_at_utc TEXT NOT NULL);
        PRAGMA user_version=3;
        """;
        command.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched. These calls add columns
        // that an existing branch_config or clients table lacks. Each one is a no-op once the
        // column is present.
        EnsureColumn("branch_config", "ticket_width", "INTEGER NOT NULL DEFAULT 80");
        EnsureColumn("branch_config", "ticket_font_adjust", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("branch_config", "ticket_margin_mm", "REAL NOT NULL DEFAULT 3");
        EnsureColumn("branch_config", "ticket_border_px", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn("clients", "loyalty_progress", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("clients", "loyalty_rewards", "INTEGER NOT NULL DEFAULT 0");
    }

    /// <summary>
    /// The database lives in the user's local application data folder, under
    /// Ludoteca\Cashier\cashier.sqlite.
    /// </summary>
    private static string DefaultDatabasePath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ludoteca", "Cashier", "cashier.sqlite");
    private void EnsureColumn(string table, string column, string definition)
    {
        using var reader = Command($"PRAGMA table_info({table})").ExecuteReader();
        while (reader.Read())
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        // The reader is closed before ALTER TABLE runs on the same connection.
        reader.Close();
        using var alter = Command($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        alter.ExecuteNonQuery();
    }
    /// <summary>
    /// If the target file does not exist yet and a cashier.sqlite sits in the application folder at
    /// a different path, that file is copied beside the target with a .prototype-backup suffix. The
    /// target itself is not created here. A second run overwrites the backup.
    /// </summary>
    private static void MigrateLegacyDatabase(string target)
    {
        var legacy = Path.Combine(AppContext.BaseDirectory, "cashier.sqlite");
        if (!File.Exists(target) && File.Exists(legacy) && !Path.GetFullPath(target).Equals(Path.GetFullPath(legacy), StringComparison.OrdinalIgnoreCase))
            File.Copy(legacy, target + ".prototype-backup", true);
    }

    /// <summary>
    /// Opens an existing file read-only without pooling, so no pooled handle keeps it locked. It
    /// then reads user_version. A file below version 2 is copied to a timestamped .bak and deleted
    /// with its -wal and -shm files, and the constructor builds a fresh schema.
    /// </summary>
    private static void ResetPrototypeDatabaseIfNeeded(string target)
    {
        if (!File.Exists(target)) return;
        using var probe = new SqliteConnection($"Data Source={target};Mode=ReadOnly;Pooling=False");
        probe.Open();
        using var command = probe.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        // A file that never set user_version reports 0, so it falls below the threshold and is
        // reset.
        var version = Convert.ToInt32(command.ExecuteScalar());
        probe.Close();
        if (version >= 2) return;
        // The timestamp is local time to the second. The third argument lets a second reset within
        // that same second overwrite the earlier backup.
        File.Copy(target, target + $".prototype-{DateTime.Now:yyyyMMddHHmmss}.bak", true);
        File.Delete(target);
        // The WAL sidecars are removed too, so the fresh database is not paired with journal pages
        // from the deleted file.
        if (File.Exists(target + "-wal")) File.Delete(target + "-wal");
        if (File.Exists(target + "-shm")) File.Delete(target + "-shm");
    }

    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    public string? GetSetting(string key) { using var cmd = Command("SELECT value FROM settings WHERE key=$key", ("$key", key)); return cmd.ExecuteScalar()?.ToString(); }
    /// <summary>
    /// Upserts by key. When a transaction is open on the connection, Microsoft.Data.Sqlite requires
    /// each command to carry it, so callers inside a transaction must pass it here.
    /// </summary>
    public void SetSetting(string key, string value, SqliteTransaction? transaction = null) { using var cmd = Command("INSERT INTO settings(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("$key", key), ("$value", value)); cmd.Transaction = transaction; cmd.ExecuteNonQuery(); }
    /// <summary>
    /// Stores the trimmed URL without trailing slashes and the encrypted key in one transaction, so
    /// the pair is saved together or not at all.
    /// </summary>
    public void SaveConnection(string url, string apiKey) { using var tx = _connection.BeginTransaction(); SetSetting("api_url", url.Trim().TrimEnd('/'), tx); SetSetting("api_key_protected", Protect(apiKey.Trim()), tx); tx.Commit(); }
    public string? ApiUrl => GetSetting("api_url");
    /// <summary>
    /// Prefers the encrypted setting. If only a plaintext api_key row exists, it re-saves the key
    /// in encrypted form through SaveConnection, deletes the plaintext row and returns the key.
    /// Returns null when neither is set. An encrypted value that fails to decrypt yields the empty
    /// string from Unprotect, not null.
    /// </summary>
    public string? ApiKey { get { var value = GetSetting("api_key_protected"); if (!string.IsNullOrWhiteSpace(value)) return Unprotect(value); var legacy = GetSetting("api_key"); if (string.IsNullOrWhiteSpace(legacy)) return null; SaveConnection(ApiUrl ?? "", legacy); using var delete = Command("DELETE FROM settings WHERE key='api_key'"); delete.ExecuteNonQuery(); return legacy; } }
    /// <summary>
    /// Encrypts with Windows DPAPI in the CurrentUser scope and stores the result as Base64. Only
    /// the same Windows user can decrypt it. An empty string is stored as empty without encryption.
    /// </summary>
    private static string Protect(string value) => value == "" ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    /// <summary>
    /// Every failure, such as bad Base64 or a blob from another user or machine, is swallowed and
    /// yields the empty string.
    /// </summary>
    private static string Unprotect(string value) { try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); } catch { return ""; } }

    /// <summary>
    /// Replaces all local catalog data from one server snapshot in a single transaction. Tiers,
    /// products, packages, clients and children are deleted and re-inserted. The branch row is
    /// upserted by id. Active visits are reconciled. Cash state is replaced only when no cash
    /// operation is queued, and the snapshot figures are recorded for CashExpected.
    /// </summary>
    internal void ReplaceCatalog(CatalogEnvelope catalog)
    {
        using var tx = _connection.BeginTransaction();
        // This clears every row, including clients and children added by RegisterFamily under
        // negative ids. Those come back only if the server snapshot lists them.
        foreach (var table in new[] { "tariff_tiers", "catalog_products", "catalog_packages", "clients", "children" })
            Execute(tx, "DELETE FROM " + table);
        // Upserted by id. GetBranch reads the row with the newest updated_at_utc, which is the
        // server time of this snapshot.
        Execute(tx, """
        INSERT INTO branch_config(id,name,timezone,price_minute,tolerance_minutes,daycare_enabled,daycare_price,ticket_width,ticket_font_adjust,ticket_margin_mm,ticket_border_px,updated_at_utc)
        VALUES($id,$name,$tz,$price,$tol,$daycare,$daycare_price,$ticket_width,$font,$margin,$border,$at)
        ON CONFLICT(id) DO UPDATE SET name=excluded.name,timezone=excluded.timezone,price_minute=excluded.price_minute,
        tolerance_minutes=excluded.tolerance_minutes,daycare_enabled=excluded.daycare_enabled,daycare_price=excluded.daycare_price,
        ticket_width=excluded.ticket_width,ticket_font_adjust=excluded.ticket_font_adjust,ticket_margin_mm=excluded.ticket_margin_mm,
        ticket_border_px=excluded.ticket_border_px,
        updated_at_utc=excluded.updated_at_utc
        """,
        ("$id", catalog.Branch.Id), ("$name", catalog.Branch.Name), ("$tz", catalog.Branch.TimeZone),
        ("$price", catalog.Branch.PricePerMinute), ("$tol", catalog.Branch.ToleranceMinutes), ("$daycare", catalog.Branch.DaycareEnabled),
        ("$daycare_price", catalog.Branch.DaycarePrice), ("$ticket_width", catalog.Branch.TicketWidth),
        ("$font", catalog.Branch.TicketFontAdjust), ("$margin", catalog.Branch.TicketMarginMm), ("$border", catalog.Branch.TicketBorderPx), ("$at", catalog.ServerUtc.ToString("O")));
        foreach (var tier in catalog.Branch.Tariffs)
            Execute(tx, "INSERT INTO tariff_tiers(after_minute,price_minute)VALUES($after,$price)", ("$after", tier.AfterMinute), ("$price", tier.PricePerMinute));
        foreach (var product in catalog.Products)
            Execute(tx, "INSERT INTO catalog_products(id,code,name,price,stock)VALUES($id,$code,$name,$price,$stock)", ("$id", product.Id), ("$code", product.Code), ("$name", product.Name), ("$price", product.Price), ("$stock", product.Stock));
        foreach (var package in catalog.Packages)
            Execute(tx, "INSERT INTO catalog_packages(id,name,minutes,price,roulette_spins)VALUES($id,$name,$minutes,$price,$spins)", ("$id", package.Id), ("$name", package.Name), ("$minutes", package.Minutes), ("$price", package.Price), ("$spins", package.RouletteSpins));
        // First and last name are joined and trimmed, so a missing last name leaves no trailing
        // space. A missing first name leaves no leading space.
        foreach (var client in catalog.Clients)
            Execute(tx, "INSERT INTO clients(id,name,phone,available_minutes,loyalty_progress,loyalty_rewards)VALUES($id,$name,$phone,$minutes,$loyalty,$rewards)", ("$id", client.Id), ("$name", $"{client.FirstName} {client.LastName}".Trim()), ("$phone", client.Phone), ("$minutes", client.AvailableMinutes), ("$loyalty", client.LoyaltyProgress), ("$rewards", client.LoyaltyRewards));
        foreach (var child in catalog.Children)
            Execute(tx, "INSERT INTO children(id,client_id,name,allergies,notes)VALUES($id,$client,$name,$allergies,$notes)", ("$id", child.Id), ("$client", child.ClientId), ("$name", $"{child.FirstName} {child.LastName}".Trim()), ("$allergies", child.Allergies), ("$notes", child.Notes));
        // Every synced active visit is closed first. The upsert below sets status back to 'active'
        // for each visit the server still lists, so a synced visit the server dropped ends up
        // closed. Local visits still 'pending' are left as they are.
        Execute(tx, "UPDATE visits SET status='closed' WHERE sync_status='synced' AND status='active'");
        foreach (var visit in catalog.ActiveVisits)
        {
            // Rebuilds the visit's tariff snapshot from the server's JSON, filling gaps from the
            // branch.
            var snapshot = NormalizeSnapshot(visit.TariffJson, catalog);
            // An upsert keyed on server_id. A visit already known locally keeps its local_id and
            // has its fields refreshed, unless it holds a local change such as an exit or a daycare
            // charge (sync_status 'pending') while operations are still queued. A new one gets the
            // local_id "server-{id}".
            Execute(tx, """
            INSERT INTO visits(local_id,server_id,branch_id,branch_name,client_id,child_id,child_name,guardian_name,phone,entered_at_utc,assigned_minutes,tolerance_minutes,charge_mode,tariff_json,quick_entry,daycare,group_id,status,source,sync_status)
            VALUES($local,$server,$branch,$branch_name,$client,$child,$child_name,$guardian,$phone,$entered,$assigned,$tolerance,$mode,$tariff,$quick,$daycare,$group_id,'active','server','synced')
            ON CONFLICT(server_id) DO UPDATE SET branch_id=excluded.branch_id,branch_name=excluded.branch_name,client_id=excluded.client_id,child_id=excluded.child_id,child_name=excluded.child_name,guardian_name=excluded.guardian_name,phone=excluded.phone,entered_at_utc=excluded.entered_at_utc,assigned_minutes=excluded.assigned_minutes,tolerance_minutes=excluded.tolerance_minutes,charge_mode=excluded.charge_mode,tariff_json=excluded.tariff_json,quick_entry=excluded.quick_entry,daycare=excluded.daycare,group_id=excluded.group_id,status='active',sync_status='synced'
            WHERE visits.sync_status='synced' OR NOT EXISTS (SELECT 1 FROM pending_operations WHERE status IN ('pending','sending'))
            """, ("$local", $"server-{visit.Id}"), ("$server", visit.Id), ("$branch", visit.BranchId), ("$branch_name", visit.BranchName), ("$client", visit.ClientId), ("$child", visit.ChildId), ("$child_name", visit.ChildName), ("$guardian", visit.Guardian), ("$phone", visit.Phone), ("$entered", visit.EnteredAtUtc.ToString("O")), ("$assigned", visit.AssignedMinutes), ("$tolerance", visit.ToleranceMinutes), ("$mode", visit.ChargeMode), ("$tariff", snapshot), ("$quick", visit.QuickEntry), ("$daycare", visit.Daycare), ("$group_id", visit.GroupId));
        }
        // Operator name and role, the snapshot time, and the cash snapshot fields share the
        // catalog's transaction, so they commit only with it.
        SetSetting("operator_name", catalog.Operator.Name, tx);
        SetSetting("operator_role", catalog.Operator.Role, tx);
        SetSetting("last_sync_utc", catalog.ServerUtc.ToString("O"), tx);
        // While an open_cash or close_cash operation is still queued, the local cash_register row
        // is kept, so the server's view cannot undo a cash opening or closing it has not yet
        // received.
        if (!HasPendingCashOperations(tx)) ReplaceServerCash(catalog, tx);
        // The server's cash id and expected cash are stored as invariant-culture text. Both become
        // empty when the snapshot has no open cash. CashExpected uses them only while the open
        // local row carries the same server id.
        SetSetting("cash_snapshot_id", catalog.Cash?.Id.ToString() ?? "", tx);
        SetSetting("cash_snapshot_amount", catalog.Cash?.ExpectedCash?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", tx);
        // Lists, as a JSON array, the id of every operation already marked synced at the time of
        // this snapshot. CashExpected treats money rows from these operations as already counted
        // in the server's expected cash.
        using var synced = Command("SELECT json_group_array(id) FROM pending_operations WHERE status='synced'");
        synced.Transaction = tx;
        SetSetting("cash_snapshot_operations", Convert.ToString(synced.ExecuteScalar()) ?? "[]", tx);
        tx.Commit();
    }

    /// <summary>
    /// Turns the server's tariff JSON into the local snapshot format. It reads the escalones array
    /// (each item with despues_minuto and precio_minuto) and a top-level precio_minuto. The rest of
    /// the branch settings are taken from the catalog. A missing array gives no tiers, and a
    /// missing price gives the branch price. Blank input or any parse error falls back to the full
    /// branch tariff.
    /// </summary>
    private static string NormalizeSnapshot(string snapshot, CatalogEnvelope catalog)
    {
        if (!string.IsNullOrWhiteSpace(snapshot))
        {
            try
            {
                using var doc = JsonDocument.Parse(snapshot);
                var root = doc.RootElement;
                var tiers = root.TryGetProperty("escalones", out var tierElement) ? tierElement.EnumerateArray().Select(x => new TariffTier(x.GetProperty("despues_minuto").GetInt32(), x.GetProperty("precio_minuto").GetDecimal())).ToList() : new List<TariffTier>();
                var price = root.TryGetProperty("precio_minuto", out var priceElement) ? priceElement.GetDecimal() : catalog.Branch.PricePerMinute;
                return TimeCalculator.Snapshot(new(catalog.Branch.Id, catalog.Branch.Name, catalog.Branch.TimeZone, price, catalog.Branch.ToleranceMinutes, catalog.Branch.DaycareEnabled == 1, catalog.Branch.DaycarePrice, tiers));
            }
            catch { }
        }
        return TimeCalculator.Snapshot(ToBranch(catalog));
    }
    /// <summary>
    /// True while any open_cash or close_cash operation is pending or being sent.
    /// </summary>
    private bool HasPendingCashOperations(SqliteTransaction tx)
    {
        using var cmd = Command("SELECT COUNT(*) FROM pending_operations WHERE status IN ('pending','sending') AND type IN ('open_cash','close_cash')"); cmd.Transaction = tx; return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }
    /// <summary>
    /// Clears cash_register, then inserts the server's open cash, if any, as an already-synced row
    /// with local id "server-{id}". When the snapshot has no cash, the table stays empty and
    /// CashOpen reports false.
    /// </summary>
    private void ReplaceServerCash(CatalogEnvelope catalog, SqliteTransaction tx)
    {
        Execute(tx, "DELETE FROM cash_register");
        if (catalog.Cash is null) return;
        // An unparsable opening time falls back to the snapshot's server time. Either way it is
        // stored as UTC in round-trip format, so its string comparisons against other stored times
        // stay ordered.
        var opened = DateTimeOffset.TryParse(catalog.Cash.OpenedAt, out var parsed) ? parsed : catalog.ServerUtc;
        Execute(tx, "INSERT INTO cash_register(local_id,server_id,opened_at_utc,opening_amount,status,sync_status)VALUES($local,$server,$opened,$amount,'open','synced')", ("$local", $"server-{catalog.Cash.Id}"), ("$server", catalog.Cash.Id), ("$opened", opened.ToUniversalTime().ToString("O")), ("$amount", catalog.Cash.OpeningAmount));
    }
    /// <summary>
    /// Maps the catalog's branch, including its tiers and ticket layout fields, to the BranchConfig
    /// record. DaycareEnabled counts as on only when it equals 1.
    /// </summary>
    private static BranchConfig ToBranch(CatalogEnvelope catalog) => new(catalog.Branch.Id, catalog.Branch.Name, catalog.Branch.TimeZone, catalog.Branch.PricePerMinute, catalog.Branch.ToleranceMinutes, catalog.Branch.DaycareEnabled == 1, catalog.Branch.DaycarePrice, catalog.Branch.Tariffs.Select(x => new TariffTier(x.AfterMinute, x.PricePerMinute)).ToList(), catalog.Branch.TicketWidth, catalog.Branch.TicketFontAdjust, catalog.Branch.TicketMarginMm, catalog.Branch.TicketBorderPx);
    /// <summary>
    /// Returns null until a catalog has been stored, which many methods check before working. Tiers
    /// come from tariff_tiers in ascending after_minute order, not from the branch row. Both
    /// readers stay open on the one connection at the same time.
    /// </summary>
    public BranchConfig? GetBranch() { using var reader = Command("SELECT id,name,timezone,price_minute,tolerance_minutes,daycare_enabled,daycare_price,ticket_width,ticket_font_adjust,ticket_margin_mm,ticket_border_px FROM branch_config ORDER BY updated_at_utc DESC LIMIT 1").ExecuteReader(); if (!reader.Read()) return null; var tiers = new List<TariffTier>(); using var tierReader = Command("SELECT after_minute,price_minute FROM tariff_tiers ORDER BY after_minute").ExecuteReader(); while (tierReader.Read()) tiers.Add(new TariffTier(tierReader.GetInt32(0), tierReader.GetDecimal(1))); return new BranchConfig(reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetDecimal(3), reader.GetInt32(4), reader.GetInt32(5) == 1, reader.GetDecimal(6), tiers, reader.GetInt32(7), reader.GetInt32(8), reader.GetDecimal(9), reader.GetInt32(10)); }
    /// <summary>
    /// A null product code is read as the empty string.
    /// </summary>
    public List<ProductItem> Products() => ReadList("SELECT id,code,name,price,stock FROM catalog_products ORDER BY name", r => new ProductItem(r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4)));
    /// <summary>
    /// Packages are sorted by minutes, then id.
    /// </summary>
    public List<PackageItem> Packages() => ReadList("SELECT id,name,minutes,price,roulette_spins FROM catalog_packages ORDER BY minutes,id", r => new PackageItem(r.GetInt32(0), r.GetString(1), r.GetInt32(2), r.GetDecimal(3), r.GetInt32(4)));
    /// <summary>
    /// A null phone is read as the empty string. RegisterFamily and AddRegisteredEntry rely on this
    /// when they compare and copy phones.
    /// </summary>
    public List<ClientItem> Clients() => ReadList("SELECT id,name,phone,available_minutes,loyalty_progress,loyalty_rewards FROM clients ORDER BY name", r => new ClientItem(r.GetInt32(0), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5)));
    public List<ChildItem> Children() => ReadList("SELECT id,client_id,name,allergies,notes FROM children ORDER BY name", r => new ChildItem(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? "" : r.GetString(4)));
    /// <summary>
    /// Returns only the children of one family, sorted by name.
    /// </summary>
    public List<ChildItem> Children(int clientId) => ReadList("SELECT id,client_id,name,allergies,notes FROM children WHERE client_id=$client ORDER BY name", r => new ChildItem(r.GetInt32(0), r.GetInt32(1), r.GetString(2), r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? "" : r.GetString(4)), ("$client", clientId));
    /// <summary>
    /// Creates a family offline under negative ids and queues register_family for the server. It
    /// returns the new client id. Trimming, phone normalization and checks all happen before any
    /// write, and the rows and queue entry are written together.
    /// </summary>
    public int RegisterFamily(string firstName, string lastName, string phone, IReadOnlyList<string> childNames)
    {
        // The phone keeps digits only, so "(55) 1234-5678" becomes "5512345678", 10 digits.
        firstName = firstName.Trim(); lastName = lastName.Trim(); phone = new string(phone.Where(char.IsDigit).ToArray());
        var validChildren = childNames.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (GetBranch() is null) throw new InvalidOperationException("Sincroniza el catálogo antes de trabajar sin internet.");
        // Checks these rules: first name 2 to 100 characters, last name at most 100, a phone of 7
        // to 20 digits, and 1 to 10 non-blank child names of at most 100 characters each.
        if (firstName.Length < 2 || firstName.Length > 100 || lastName.Length > 100 || phone.Length is < 7 or > 20 || validChildren.Count is < 1 or > 10 || validChildren.Any(x => x.Length > 100)) throw new InvalidOperationException("Captura nombre, teléfono válido y entre 1 y 10 niños.");
        // Stored phones are reduced to digits before comparing, so differently formatted copies of
        // one number count as the same.
        if (Clients().Any(x => new string(x.Phone.Where(char.IsDigit).ToArray()) == phone)) throw new InvalidOperationException("Este teléfono ya pertenece a una familia. Búscala antes de continuar.");
        // The new id is one below the lowest existing id, capped so it is never above -1. With ids
        // 5 and 12 the minimum is 5, capped to 0, which gives -1. With a lowest id of -3 it gives
        // -4.
        var clientId = Math.Min(0, ScalarInt("SELECT COALESCE(MIN(id),0) FROM clients")) - 1;
        var childId = Math.Min(0, ScalarInt("SELECT COALESCE(MIN(id),0) FROM children")) - 1;
        // childId-- hands out the current value and then decrements, so starting at -1 the
        // children get -1, -2, -3 in input order.
        var children = validChildren.Select(name => new { id = childId--, nombre = name }).ToList();
        var operation = Guid.NewGuid().ToString(); var now = DateTimeOffset.UtcNow;
        Atomic(tx =>
        {
            Execute(tx, "INSERT INTO clients(id,name,phone,available_minutes)VALUES($id,$name,$phone,0)", ("$id", clientId), ("$name", $"{firstName} {lastName}".Trim()), ("$phone", phone));
            foreach (var child in children)
                Execute(tx, "INSERT INTO children(id,client_id,name)VALUES($id,$client,$name)", ("$id", child.id), ("$client", clientId), ("$name", child.nombre));
            // The payload repeats the local ids so the server can relate its records to these
            // rows.
            Queue(tx, operation, "register_family", new { at = now, cliente_id = clientId, nombre = firstName, apellido = lastName, telefono = phone, ninos = children.Select(x => new { id = x.id, nombre = x.nombre }).ToArray() });
        });
        return clientId;
    }
    /// <summary>
    /// Limited to the current branch unless currentBranchOnly is false or no branch is stored. The
    /// duplicate checks in the entry methods pass false to see every branch. Rows come back in
    /// entry order.
    /// </summary>
    public List<VisitItem> ActiveVisits(bool currentBranchOnly = true)
    { var branch = GetBranch(); var sql = "SELECT local_id,server_id,branch_id,branch_name,client_id,child_id,child_name,guardian_name,phone,entered_at_utc,assigned_minutes,tolerance_minutes,charge_mode,tariff_json,quick_entry,daycare,group_id,status,sync_status FROM visits WHERE status='active'"; var args = new List<(string, object)>(); if (currentBranchOnly && branch is not null) { sql += " AND branch_id=$branch"; args.Add(("$branch", branch.Id)); } sql += " ORDER BY entered_at_utc"; return ReadList(sql, ReadVisit, args.ToArray()); }
    /// <summary>
    /// Column positions must match the SELECT in ActiveVisits. Booleans are stored as 1 and 0, and
    /// a null phone becomes the empty string.
    /// </summary>
    private static VisitItem ReadVisit(SqliteDataReader r) => new(r.GetString(0), r.IsDBNull(1) ? null : r.GetInt32(1), r.GetInt32(2), r.GetString(3), r.IsDBNull(4) ? null : r.GetInt32(4), r.IsDBNull(5) ? null : r.GetInt32(5), r.GetString(6), r.GetString(7), r.IsDBNull(8) ? "" : r.GetString(8), DateTimeOffset.Parse(r.GetString(9)), r.GetInt32(10), r.GetInt32(11), r.GetString(12), r.GetString(13), r.GetInt32(14) == 1, r.GetInt32(15) == 1, r.GetString(16), r.GetString(17), r.GetString(18));
    /// <summary>
    /// The most recently opened row with status 'open', or null when no cash is open.
    /// </summary>
    public (string Id, decimal Opening, DateTimeOffset OpenedAt)? CurrentCash() { using var r = Command("SELECT local_id,opening_amount,opened_at_utc FROM cash_register WHERE status='open' ORDER BY opened_at_utc DESC LIMIT 1").ExecuteReader(); return r.Read() ? (r.GetString(0), r.GetDecimal(1), DateTimeOffset.Parse(r.GetString(2))) : null; }
    public bool CashOpen() => CurrentCash() is not null;
    /// <summary>
    /// Refuses a second open cash. The new GUID is used as the cash row's local_id, the queued
    /// operation's id and the receipt's operation id. Its local_cash_id in the payload is later
    /// matched by ApplyResultMappings to attach the server's id.
    /// </summary>
    public string OpenCash(decimal amount)
    {
        if (CashOpen()) throw new InvalidOperationException("Ya existe una caja abierta.");
        var id = Guid.NewGuid().ToString(); var now = DateTimeOffset.UtcNow;
        // The folio is built from the UTC time to the minute, while the receipt body shows local
        // time.
        Atomic(tx => { Execute(tx, "INSERT INTO cash_register(local_id,opened_at_utc,opening_amount,status,sync_status)VALUES($id,$at,$amount,'open','pending')", ("$id", id), ("$at", now.ToString("O")), ("$amount", amount)); Queue(tx, id, "open_cash", new { at = now, amount, local_cash_id = id }); AddReceipt(tx, id, "apertura", $"AP-{now:yyyyMMdd-HHmm}", $"APERTURA DE CAJA\nFondo inicial: {amount:C2}\nFecha: {now.ToLocalTime():dd/MM/yyyy HH:mm}", now); });
        return id;
    }
    /// <summary>
    /// Needs an open cash, a positive amount and a non-blank concept. One GUID serves as the
    /// expense id, its operation_id and the queue id, so CashExpected can filter the expense by
    /// operation.
    /// </summary>
    public string AddExpense(string category, string concept, decimal amount, string reference)
    {
        if (!CashOpen()) throw new InvalidOperationException("Abre la caja primero.");
        if (amount <= 0 || string.IsNullOrWhiteSpace(concept)) throw new InvalidOperationException("Captura concepto y monto válido.");
        var id = Guid.NewGuid().ToString(); var now = DateTimeOffset.UtcNow;
        Atomic(tx => { Execute(tx, "INSERT INTO cash_expenses(id,operation_id,category,concept,amount,reference,created_at_utc)VALUES($id,$op,$category,$concept,$amount,$reference,$at)", ("$id", id), ("$op", id), ("$category", category), ("$concept", concept.Trim()), ("$amount", amount), ("$reference", reference.Trim()), ("$at", now.ToString("O"))); Queue(tx, id, "cash_expense", new { at = now, category, concept = concept.Trim(), amount, reference = reference.Trim() }); AddReceipt(tx, id, "salida_dinero", $"SD-{now:yyyyMMdd-HHmm}", $"SALIDA DE DINERO\n{concept.Trim()}\nMonto: {amount:C2}\nReferencia: {reference.Trim()}", now); });
        return id;
    }
    /// <summary>
    /// Computes expected cash before the write, records the count and the difference on the open
    /// row, and queues close_cash with the local cash id. The difference is counted minus expected,
    /// rounded to cents. For example, an expected 1500.00 with 1480.50 counted gives -19.50.
    /// </summary>
    public (decimal Expected, decimal Difference) CloseCash(decimal finalAmount, string observations)
    {
        var cash = CurrentCash() ?? throw new InvalidOperationException("No hay caja abierta.");
        var now = DateTimeOffset.UtcNow;
        var expected = CashExpected();
        var difference = Math.Round(finalAmount - expected, 2);
        var op = Guid.NewGuid().ToString();
        // The update touches the row only while it is still open. close_cash uses its own GUID,
        // not the cash id.
        Atomic(tx => { Execute(tx, "UPDATE cash_register SET closed_at_utc=$at,closing_amount=$final,expected_amount=$expected,difference=$difference,status='closed',sync_status='pending' WHERE local_id=$id AND status='open'", ("$at", now.ToString("O")), ("$final", finalAmount), ("$expected", expected), ("$difference", difference), ("$id", cash.Id)); Queue(tx, op, "close_cash", new { at = now, final_amount = finalAmount, observations = observations.Trim(), local_cash_id = cash.Id }); AddReceipt(tx, op, "cierre", $"CI-{now:yyyyMMdd-HHmm}", $"CIERRE DE CAJA\nEfectivo esperado: {expected:C2}\nEfectivo contado: {finalAmount:C2}\nDiferencia: {difference:C2}", now); });
        return (expected, difference);
    }
    /// <summary>
    /// Cash on hand is opening amount plus 'efectivo' transactions minus all expenses, each counted
    /// from the opening time on. For example, an opening of 1000 with 350 in cash sales and 120 in
    /// expenses gives 1230. Returns 0 when no cash is open.
    /// </summary>
    public decimal CashExpected()
    {
        var cash = CurrentCash(); if (cash is null) return 0;
        decimal openingAmount = cash.Value.Opening;
        // The server's snapshot amount replaces the local opening amount only when the open row's
        // server_id text equals the stored snapshot id and the stored amount parses as an
        // invariant decimal.
        var useSnapshot = Convert.ToString(Command("SELECT server_id FROM cash_register WHERE status='open' LIMIT 1").ExecuteScalar()) == GetSetting("cash_snapshot_id") && decimal.TryParse(GetSetting("cash_snapshot_amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out _);
        if (useSnapshot) openingAmount = decimal.Parse(GetSetting("cash_snapshot_amount")!, CultureInfo.InvariantCulture);
        // When the snapshot amount is used, money rows from operations already synced at snapshot
        // time are left out, because the server's figure already includes them. Rows queued after
        // the snapshot still count.
        var filter = useSnapshot ? " AND operation_id NOT IN (SELECT value FROM json_each(COALESCE((SELECT value FROM settings WHERE key='cash_snapshot_operations'),'[]')))" : "";
        // The variable named tx here is a command, not a transaction. Times are compared as
        // round-trip strings, which sort in time order as long as all share the UTC offset.
        using var tx = Command("SELECT COALESCE(SUM(amount),0) FROM local_transactions WHERE payment_method='efectivo' AND created_at_utc >= $at" + filter, ("$at", cash.Value.OpenedAt.ToString("O")));
        // Expenses carry no payment method, so every expense since opening is subtracted.
        using var expense = Command("SELECT COALESCE(SUM(amount),0) FROM cash_expenses WHERE created_at_utc >= $at" + filter, ("$at", cash.Value.OpenedAt.ToString("O")));
        return Math.Round(openingAmount + Convert.ToDecimal(tx.ExecuteScalar()) - Convert.ToDecimal(expense.ExecuteScalar()), 2);
    }
    /// <summary>
    /// Checks in a registered family's children and returns one new local visit id per child. Every
    /// check runs before the single write transaction: a catalog exists, the children belong to the
    /// family, none is active in any branch, the charge mode is usable, and any daycare fee is paid
    /// against an open cash.
    /// </summary>
    public IReadOnlyList<string> AddRegisteredEntry(int clientId, IReadOnlyList<int> childIds, string person, string mode, IReadOnlyList<int>? daycareChildIds = null, string daycareMethod = "efectivo", decimal? daycareReceived = null)
    {
        var branch = GetBranch() ?? throw new InvalidOperationException("Sincroniza el catálogo primero.");
        if (childIds.Count == 0) throw new InvalidOperationException("Selecciona al menos un niño.");
        var client = Clients().SingleOrDefault(x => x.Id == clientId) ?? throw new InvalidOperationException("La familia no está disponible.");
        // Children come back sorted by name, so the returned ids follow name order, not the order
        // of childIds. The count check on the next line rejects ids that belong to another family
        // or do not exist.
        var children = Children(clientId).Where(x => childIds.Contains(x.Id)).ToList();
        if (children.Count != childIds.Distinct().Count()) throw new InvalidOperationException("La selección de niños no es válida.");
        // Searches all branches, so a child active elsewhere is refused here too.
        var occupied = ActiveVisits(false).FirstOrDefault(x => x.ChildId.HasValue && childIds.Contains(x.ChildId.Value));
        if (occupied is not null) throw new InvalidOperationException($"{occupied.ChildName} ya está en {occupied.BranchName}.");
        // In 'saldo' mode the family balance is split evenly with integer division. For example,
        // 95 minutes for 2 children gives 47 each, and 1 minute is not assigned. Other modes
        // assign 0 minutes.
        var assigned = mode == "saldo" ? client.AvailableMinutes / children.Count : 0;
        if (mode == "saldo" && assigned <= 0) throw new InvalidOperationException("La familia no tiene saldo suficiente.");
        if (mode == "salida" && branch.PricePerMinute <= 0) throw new InvalidOperationException("La sucursal no tiene precio por minuto.");
        var group = Guid.NewGuid().ToString(); var operation = Guid.NewGuid().ToString(); var now = DateTimeOffset.UtcNow;
        var localIds = children.Select(_ => Guid.NewGuid().ToString()).ToList();
        // Duplicates are dropped so a child is charged once. For example, 2 children at a daycare
        // price of 80 give 160.
        var daycare = (daycareChildIds ?? new List<int>()).Distinct().ToList();
        if (daycare.Count > 0 && (!branch.DaycareEnabled || branch.DaycarePrice <= 0)) throw new InvalidOperationException("La guardería no está habilitada.");
        var daycareTotal = Math.Round(daycare.Count * branch.DaycarePrice, 2);
        if (daycareTotal > 0 && !CashOpen()) throw new InvalidOperationException("Abre la caja antes de cobrar la guardería.");
        if (daycareTotal > 0) ValidatePayment(daycareMethod, daycareTotal, daycareReceived);
        Atomic(tx =>
        {
            // Each child gets its own visit. All share one group id, the family name and phone,
            // and the branch tariff snapshot taken now.
            for (var i = 0; i < children.Count; i++)
                InsertVisit(tx, localIds[i], null, branch, clientId, children[i].Id, children[i].Name, client.Name, client.Phone, now, assigned, mode, false, daycare.Contains(children[i].Id), group);
            // The payload pairs each child id with its local visit id, in the same name order used
            // for the inserts.
            Queue(tx, operation, "registered_entry", new { at = now, cliente_id = clientId, recibido_por = person.Trim(), modo_cobro = mode, minutos_asignados_cada_uno = assigned, ninos = children.Select((x, i) => new { nino_id = x.Id, local_visit_id = localIds[i] }).ToArray(), guarderia_nino_ids = daycare, guarderia_metodo = daycareMethod, guarderia_recibido = daycareReceived });
            if (daycareTotal > 0) AddTransaction(tx, operation, "guarderia", daycareTotal, daycareMethod, $"Guardería para {daycare.Count} niño(s)", now);
            AddReceipt(tx, operation, "entrada", $"EN-{now:yyyyMMdd-HHmm}", BuildEntryReceipt(children.Select(x => x.Name), client.Name, assigned, mode, now) + (daycareTotal > 0 ? $"\nGuardería: {daycareTotal:C2}" : ""), now);
        });
        return localIds;
    }
    /// <summary>
    /// Checks in unregistered children, each with a package paid on the spot, and returns their
    /// local visit ids. Cash must be open even for card or transfer, because a money row is always
    /// written. Each visit gets its package minutes in 'saldo' mode, flagged as quick entry, with
    /// no client or child id.
    /// </summary>
    public IReadOnlyList<string> AddQuickEntry(string guardian, string phone, IReadOnlyList<(string Name, int PackageId, bool Daycare)> children, string method, decimal? received)
    {
        var branch = GetBranch() ?? throw new InvalidOperationException("Sincroniza el catálogo primero.");
        if (!CashOpen()) throw new InvalidOperationException("Abre la caja primero.");
        if (children.Count == 0 || children.Any(x => string.IsNullOrWhiteSpace(x.Name))) throw new InvalidOperationException("Captura los niños y sus paquetes.");
        var packages = Packages().ToDictionary(x => x.Id);
        if (children.Any(x => !packages.ContainsKey(x.PackageId))) throw new InvalidOperationException("Uno de los paquetes no está disponible.");
        if (children.Any(x => x.Daycare) && !branch.DaycareEnabled) throw new InvalidOperationException("La guardería no está habilitada.");
        var normalizedPhone = new string(phone.Where(char.IsDigit).ToArray());
        // Refuses a phone that already has an active visit in any branch. The check is skipped
        // when the phone holds no digits.
        var duplicateFamily = ActiveVisits(false).FirstOrDefault(x => normalizedPhone.Length > 0 && new string(x.Phone.Where(char.IsDigit).ToArray()) == normalizedPhone);
        if (duplicateFamily is not null) throw new InvalidOperationException($"Este teléfono ya tiene a {duplicateFamily.ChildName} en {duplicateFamily.BranchName}. Revisa antes de continuar.");
        // Each child costs its package price plus the daycare price if flagged. For example,
        // packages of 120 and 150 plus one daycare at 80 give 350.
        var total = Math.Round(children.Sum(x => packages[x.PackageId].Price + (x.Daycare ? branch.DaycarePrice : 0)), 2);
        ValidatePayment(method, total, received);
        var operation = Guid.NewGuid().ToString(); var group = Guid.NewGuid().ToString(); var now = DateTimeOffset.UtcNow;
        var ids = children.Select(_ => Guid.NewGuid().ToString()).ToList();
        Atomic(tx =>
        {
            for (var i = 0; i < children.Count; i++)
            {
                var child = children[i]; var package = packages[child.PackageId];
                InsertVisit(tx, ids[i], null, branch, null, null, child.Name.Trim(), guardian.Trim(), phone.Trim(), now, package.Minutes, "saldo", true, child.Daycare, group);
            }
            Queue(tx, operation, "quick_entry", new { at = now, guardian = guardian.Trim(), phone = phone.Trim(), payment_method = method, received = received, total, items = children.Select((x, i) => new { name = x.Name.Trim(), package_id = x.PackageId, daycare = x.Daycare, local_visit_id = ids[i] }).ToArray() });
            AddTransaction(tx, operation, "entrada_rapida", total, method, $"Entrada rápida: {children.Count} niño(s)", now);
            // The receipt shows the sum of all package minutes and the change. When received is
            // null, the change is 0.
            AddReceipt(tx, operation, "entrada_rapida", $"ER-{now:yyyyMMdd-HHmm}", BuildEntryReceipt(children.Select(x => x.Name), guardian, children.Sum(x => packages[x.PackageId].Minutes), "paquetes", now) + $"\nTOTAL: {total:C2}\nRecibido: {received ?? total:C2}\nCambio: {Math.Max(0, (received ?? total) - total):C2}", now);
        });
        return ids;
    }
    /// <summary>
    /// Sells time packages to a family (clientId not 0), to an active visit in the current branch,
    /// or to both, and returns the operation id. The selection map holds package id to quantity,
    /// and every quantity must be positive. When both a family and a visit are given, each is
    /// credited the same minutes.
    /// </summary>
    public string RechargePackages(int clientId, string? visitLocalId, IReadOnlyDictionary<int, int> selections, string method, decimal? received)
    {
        if (!CashOpen()) throw new InvalidOperationException("Abre la caja primero.");
        var packages = Packages().ToDictionary(x => x.Id);
        if (selections.Count == 0 || selections.Any(x => !packages.ContainsKey(x.Key) || x.Value <= 0)) throw new InvalidOperationException("Selecciona paquetes válidos.");
        // For example, {package 1: 2, package 3: 1} with 60 and 120 minute packages gives 240
        // minutes.
        var minutes = selections.Sum(x => packages[x.Key].Minutes * x.Value);
        var total = Math.Round(selections.Sum(x => packages[x.Key].Price * x.Value), 2);
        ValidatePayment(method, total, received);
        var op = Guid.NewGuid().ToString();
        var now = DateTimeOffset.UtcNow;
        // An id that is not among the current branch's active visits leaves visit null. With
        // clientId 0, that is rejected next.
        var visit = visitLocalId is null ? null : ActiveVisits().SingleOrDefault(x => x.LocalId == visitLocalId);
        if (clientId == 0 && visit is null) throw new InvalidOperationException("Selecciona una familia o estancia activa.");
        var family = clientId != 0 ? Clients().SingleOrDefault(x => x.Id == clientId) : null;
        if (clientId != 0 && family is null) throw new InvalidOperationException("La familia ya no está disponible en el catálogo local.");
        // Each family recharge adds one loyalty step. On reaching 5 it earns 30 free minutes and
        // the card restarts at 0. For example, progress 4 becomes 5, which credits minutes plus
        // 30, stores 0 and adds one to loyalty_rewards. A recharge with no family leaves loyalty
        // untouched.
        var nextProgress = family is null ? 0 : family.LoyaltyProgress + 1;
        var rewardMinutes = nextProgress >= 5 ? 30 : 0;
        if (rewardMinutes > 0) nextProgress = 0;
        var creditedMinutes = minutes + rewardMinutes;
        Atomic(tx =>
        {
            if (family is not null) Execute(tx, "UPDATE clients SET available_minutes=available_minutes+$minutes,loyalty_progress=$progress,loyalty_rewards=loyalty_rewards+$reward WHERE id=$id", ("$minutes", creditedMinutes), ("$progress", nextProgress), ("$reward", rewardMinutes > 0 ? 1 : 0), ("$id", family.Id));
            if (visit is not null)
                Execute(tx, "UPDATE visits SET assigned_minutes=assigned_minutes+$minutes,charge_mode='saldo' WHERE local_id=$id AND status='active'", ("$minutes", creditedMinutes), ("$id", visit.LocalId));
            // The visit is sent as an AccessReference, whose server id stays null until that visit
            // has synced.
            Queue(tx, op, "recharge_packages", new { at = now, cliente_id = clientId, acceso = visit is null ? null : AccessReference(visit), paquetes = selections, payment_method = method, received, total });
            AddTransaction(tx, op, "recarga", total, method, $"Recarga de {minutes} minutos", now);
            var selectedText = string.Join("\n", selections.Select(item => $"{item.Value} x {packages[item.Key].Name}  {packages[item.Key].Price * item.Value:C2}"));
            var loyaltyText = family is null ? "" : rewardMinutes <= 0 ? $"\n------------------------------\nCLIENTE FRECUENTE: {nextProgress} de 5\nTe faltan {5 - nextProgress} para 30 min gratis" : "\n------------------------------\nCLIENTE FRECUENTE\nGANASTE 30 MINUTOS\nNueva tarjeta: 0 de 5";
            // The estimated balance adds the credited minutes to the family balance read before
            // the update. With no family it shows only the credited minutes.
            AddReceipt(tx, op, "recarga", $"REC-{now:yyyyMMdd-HHmm}", $"RECARGA DE TIEMPO\nFamilia: {family?.Name ?? visit?.GuardianName ?? "Visitante"}\n------------------------------\n{selectedText}\nMinutos comprados: {minutes}\nTOTAL: {total:C2}\nRecibido: {received ?? total:C2}\nCambio: {Math.Max(0, (received ?? total) - total):C2}{loyaltyText}\nSaldo estimado: {(family?.AvailableMinutes ?? 0) + creditedMinutes} min", now);
        });
        return op;
    }
    /// <summary>
    /// Adds daycare to active visits in the current branch, charging the daycare price per child.
    /// Ids that are not active here, or that already have daycare, are silently dropped. It fails
    /// only when none is left. For example, 3 children at 80 gives 240.
    /// </summary>
    public string AddDaycare(IReadOnlyList<string> localIds, string method, decimal? received)
    {
        var branch = GetBranch() ?? throw new InvalidOperationException("Sincroniza el catálogo primero.");
        if (!branch.DaycareEnabled || branch.DaycarePrice <= 0) throw new InvalidOperationException("La guardería no está habilitada en esta sucursal.");
        if (!CashOpen()) throw new InvalidOperationException("Abre la caja primero.");
        var visits = ActiveVisits().Where(x => localIds.Contains(x.LocalId) && !x.Daycare).ToList();
        if (visits.Count == 0) throw new InvalidOperationException("Selecciona niños activos que todavía no tengan guardería.");
        var total = Math.Round(branch.DaycarePrice * visits.Count, 2);
        ValidatePayment(method, total, received);
        var op = Guid.NewGuid().ToString(); var now = DateTimeOffset.UtcNow;
        Atomic(tx =>
        {
            // Setting sync_status to 'pending' shields these rows from being overwritten by
            // ReplaceCatalog while their operation is queued.
            foreach (var visit in visits) Execute(tx, "UPDATE visits SET daycare=1,sync_status='pending' WHERE local_id=$id AND status='active'", ("$id", visit.LocalId));
            Queue(tx, op, "daycare", new { at = now, accesos = visits.Select(AccessReference).ToArray(), payment_method = method, received, total });
            AddTransaction(tx, op, "guarderia", total, method, $"Guardería para {visits.Count} niño(s)", now);
            AddReceipt(tx, op, "guarderia", $"G-{now:yyyyMMdd-HHmm}", $"SERVICIO DE GUARDERÍA\nNiños: {string.Join(", ", visits.Select(x => x.ChildName))}\nTOTAL: {total:C2}\nRecibido: {received ?? total:C2}\nCambio: {Math.Max(0, (received ?? total) - total):C2}", now);
        });
        return op;
    }
    /// <summary>
    /// Prices an exit for one or more active visits of the same family, without writing anything.
    /// Visits are walked in entry order, taking time from one shared balance. The calculator's
    /// BalanceMinutes for each visit is debited while balance lasts. Any shortfall joins that
    /// visit's ChargedMinutes and is priced with the tariff frozen on the visit.
    /// </summary>
    public ExitQuote QuoteExit(IReadOnlyList<string> localIds, DateTimeOffset? at = null)
    {
        var visits = ActiveVisits().Where(x => localIds.Contains(x.LocalId)).OrderBy(x => x.EnteredAt).ToList();
        if (visits.Count != localIds.Distinct().Count() || visits.Count == 0) throw new InvalidOperationException("Selecciona estancias activas válidas.");
        // Visits with no client count as the same family (-1), so several quick entries can leave
        // together, but a quick entry cannot leave with a registered family's child.
        if (visits.Select(x => x.ClientId ?? -1).Distinct().Count() > 1) throw new InvalidOperationException("La salida grupal debe pertenecer a la misma familia.");
        var exitTime = at ?? DateTimeOffset.UtcNow;
        var clientId = visits[0].ClientId;
        // Quick entries draw on the sum of their own assigned minutes. A registered family draws
        // on its stored balance, or on the visits' sum if the family is missing locally.
        var initialBalance = clientId is null ? visits.Sum(x => x.AssignedMinutes) : Clients().SingleOrDefault(x => x.Id == clientId)?.AvailableMinutes ?? visits.Sum(x => x.AssignedMinutes);
        var available = initialBalance;
        int consumed = 0, debited = 0, unused = 0, charged = 0; decimal total = 0;
        foreach (var visit in visits)
        {
            var state = TimeCalculator.Calculate(visit, exitTime);
            // For example, with 100 minutes available and two visits each with BalanceMinutes 60:
            // the first debits 60 and leaves 40. The second debits 40, and its 20 missing minutes
            // are charged.
            var visitDebit = Math.Min(state.BalanceMinutes, available);
            var visitLost = Math.Max(0, state.BalanceMinutes - visitDebit);
            var visitCharged = state.ChargedMinutes + visitLost;
            var tariff = ParseVisitTariffs(visit);
            var visitAmount = TimeCalculator.ChargeBlocks(visitCharged, tariff.Price, tariff.Tiers).Sum(x => x.Subtotal);
            // A quick entry uses up at least its whole package, capped by what is left, and the
            // excess counts as unused. For example, assigned 60, BalanceMinutes 25 and 60
            // available give a debit of 60, with 35 unused.
            var visitDebitMinutes = visit.QuickEntry ? Math.Max(visitDebit, Math.Min(visit.AssignedMinutes, available)) : visitDebit;
            consumed += state.ConsumedMinutes; debited += visitDebitMinutes; unused += Math.Max(0, visitDebitMinutes - visitDebit); charged += visitCharged; total += visitAmount; available -= visitDebitMinutes;
        }
        // The remaining balance is floored at 0.
        return new ExitQuote(visits, consumed, debited, unused, charged, Math.Round(total, 2), Math.Max(0, initialBalance - debited));
    }
    /// <summary>
    /// Re-quotes at the current time, checks payment, then closes every visit, lowers the family
    /// balance and queues the exit in one transaction. It returns the operation id.
    /// </summary>
    public string Exit(IReadOnlyList<string> localIds, string pickedUpBy, string method, decimal? received)
    {
        var quote = QuoteExit(localIds);
        // Payment is checked before the open-cash check. A zero total passes both, so a fully
        // covered exit works with no cash open.
        ValidatePayment(method, quote.Total, received);
        if (quote.Total > 0 && !CashOpen()) throw new InvalidOperationException("Abre la caja antes de cobrar la salida.");
        var op = Guid.NewGuid().ToString();
        var now = DateTimeOffset.UtcNow;
        Atomic(tx =>
        {
            // The group's totals for charged minutes and amount are written onto each visit row.
            // The status guard skips a visit that another exit already closed.
            foreach (var visit in quote.Visits) Execute(tx, "UPDATE visits SET status='closed',exit_at_utc=$at,charged_minutes=$minutes,charge_amount=$amount,sync_status='pending' WHERE local_id=$id AND status='active'", ("$at", now.ToString("O")), ("$minutes", quote.ChargedMinutes), ("$amount", quote.Total), ("$id", visit.LocalId));
            // MAX(0, …) keeps the stored balance from going negative.
            if (quote.Visits[0].ClientId is int exitClientId) Execute(tx, "UPDATE clients SET available_minutes=MAX(0,available_minutes-$minutes) WHERE id=$id", ("$minutes", quote.BalanceDebited), ("$id", exitClientId));
            Queue(tx, op, "exit", new { at = now, accesos = quote.Visits.Select(AccessReference).ToArray(), recibido_por = pickedUpBy.Trim(), payment_method = method, received = received, total = quote.Total, balance_debited = quote.BalanceDebited });
            if (quote.Total > 0) AddTransaction(tx, op, "salida", quote.Total, method, $"Cobro de salida: {quote.ChargedMinutes} minutos", now);
            AddReceipt(tx, op, "salida", $"SAL-{now:yyyyMMdd-HHmm}", $"SALIDA\nNiños: {string.Join(", ", quote.Visits.Select(x => x.ChildName))}\nTiempo consumido: {quote.ConsumedMinutes} min\nSaldo descontado: {quote.BalanceDebited} min\nTiempo cobrado: {quote.ChargedMinutes} min\nTOTAL: {quote.Total:C2}\nRecibido: {received ?? quote.Total:C2}\nCambio: {Math.Max(0, (received ?? quote.Total) - quote.Total):C2}", now);
        });
        return op;
    }
    /// <summary>
    /// Sells products from local stock and returns the operation id. Every line must exist, have a
    /// positive quantity and fit the current stock before anything is written.
    /// </summary>
    public string RecordSale(IReadOnlyDictionary<int, int> items, int? clientId, string method, decimal? received)
    {
        if (!CashOpen()) throw new InvalidOperationException("Abre la caja primero.");
        var products = Products().ToDictionary(x => x.Id);
        if (items.Count == 0 || items.Any(x => !products.ContainsKey(x.Key) || x.Value <= 0 || products[x.Key].Stock < x.Value)) throw new InvalidOperationException("Revisa productos, cantidades y existencias.");
        var total = Math.Round(items.Sum(x => products[x.Key].Price * x.Value), 2);
        ValidatePayment(method, total, received);
        var op = Guid.NewGuid().ToString();
        var now = DateTimeOffset.UtcNow;
        Atomic(tx =>
        {
            // The stock>=qty guard stops stock from going below zero. If it blocks a line, the
            // sale is still recorded.
            foreach (var item in items) Execute(tx, "UPDATE catalog_products SET stock=stock-$qty WHERE id=$id AND stock>=$qty", ("$qty", item.Value), ("$id", item.Key));
            Queue(tx, op, "sale", new { at = now, cliente_id = clientId, productos = items.Select(x => new { producto_id = x.Key, cantidad = x.Value }).ToArray(), payment_method = method, received = received, total });
            AddTransaction(tx, op, "venta", total, method, string.Join(" + ", items.Select(x => $"{x.Value} x {products[x.Key].Name}")), now);
            // Unlike the other folios, this one includes seconds.
            AddReceipt(tx, op, "venta", $"V-{now:yyyyMMdd-HHmmss}", $"VENTA\n{string.Join("\n", items.Select(x => $"{x.Value} x {products[x.Key].Name}  {products[x.Key].Price * x.Value:C2}"))}\nTOTAL: {total:C2}\nRecibido: {received ?? total:C2}\nCambio: {Math.Max(0, (received ?? total) - total):C2}", now);
        });
        return op;
    }
    /// <summary>
    /// Reads the tariff frozen on a visit from its Price and Tiers (After, Price) keys. Any parse
    /// failure falls back to the branch's current tariff, or to price 0 with no tiers when no
    /// branch is stored.
    /// </summary>
    private (decimal Price, IReadOnlyList<TariffTier> Tiers) ParseVisitTariffs(VisitItem visit)
    {
        try
        {
            using var doc = JsonDocument.Parse(visit.TariffJson);
            var price = doc.RootElement.GetProperty("Price").GetDecimal();
            var tiers = doc.RootElement.GetProperty("Tiers").EnumerateArray().Select(x => new TariffTier(x.GetProperty("After").GetInt32(), x.GetProperty("Price").GetDecimal())).ToList();
            return (price, tiers);
        }
        catch { var b = GetBranch(); return (b?.PricePerMinute ?? 0, b?.Tariffs ?? Array.Empty<TariffTier>()); }
    }
    /// <summary>
    /// Pairs the server id, null until synced, with the local id, so the server can find a visit
    /// either way.
    /// </summary>
    private static object AccessReference(VisitItem visit) => new { acceso_id = visit.ServerId, local_visit_id = visit.LocalId };
    /// <summary>
    /// Accepts only 'efectivo', 'tarjeta' and 'transferencia'. For 'efectivo' with a positive
    /// total, received must be given and be at least the total. Other methods ignore received.
    /// </summary>
    private static void ValidatePayment(string method, decimal total, decimal? received) { if (!new[] { "efectivo", "tarjeta", "transferencia" }.Contains(method)) throw new InvalidOperationException("Método de pago inválido."); if (method == "efectivo" && total > 0 && (received is null || received < total)) throw new InvalidOperationException("El efectivo recibido es insuficiente."); }
    /// <summary>
    /// Freezes the branch's tolerance and tariff snapshot on the visit at entry, so later catalog
    /// changes do not reprice it. The row is marked as local and pending until its operation syncs.
    /// </summary>
    private void InsertVisit(SqliteTransaction tx, string localId, int? serverId, BranchConfig branch, int? clientId, int? childId, string childName, string guardian, string phone, DateTimeOffset entered, int assigned, string mode, bool quick, bool daycare, string group)
        => Execute(tx, "INSERT INTO visits(local_id,server_id,branch_id,branch_name,client_id,child_id,child_name,guardian_name,phone,entered_at_utc,assigned_minutes,tolerance_minutes,charge_mode,tariff_json,quick_entry,daycare,group_id,status,source,sync_status)VALUES($local,$server,$branch,$branch_name,$client,$child,$child_name,$guardian,$phone,$entered,$assigned,$tolerance,$mode,$tariff,$quick,$daycare,$group_id,'active','local','pending')",
            ("$local", localId), ("$server", serverId), ("$branch", branch.Id), ("$branch_name", branch.Name), ("$client", clientId), ("$child", childId), ("$child_name", childName), ("$guardian", guardian), ("$phone", phone), ("$entered", entered.ToString("O")), ("$assigned", assigned), ("$tolerance", branch.ToleranceMinutes), ("$mode", mode), ("$tariff", TimeCalculator.Snapshot(branch)), ("$quick", quick ? 1 : 0), ("$daycare", daycare ? 1 : 0), ("$group_id", group));
    /// <summary>
    /// Entry time is printed in the machine's local time.
    /// </summary>
    private static string BuildEntryReceipt(IEnumerable<string> names, string guardian, int minutes, string mode, DateTimeOffset at) => $"ENTRADA\nNiños: {string.Join(", ", names)}\nTutor: {guardian}\nModalidad: {mode}\nTiempo asignado: {minutes} min\nEntrada: {at.ToLocalTime():dd/MM/yyyy HH:mm}";
    /// <summary>
    /// Each money row gets its own GUID, while operation_id ties it to the queued operation.
    /// CashExpected filters on that link.
    /// </summary>
    private void AddTransaction(SqliteTransaction tx, string operation, string type, decimal amount, string method, string description, DateTimeOffset at) => Execute(tx, "INSERT INTO local_transactions(id,operation_id,type,amount,payment_method,description,created_at_utc)VALUES($id,$op,$type,$amount,$method,$description,$at)", ("$id", Guid.NewGuid().ToString()), ("$op", operation), ("$type", type), ("$amount", amount), ("$method", method), ("$description", description), ("$at", at.ToString("O")));
    /// <summary>
    /// The id is an autoincrement, so receipts are numbered in insertion order, the order
    /// TodaysReceipts lists them (newest first).
    /// </summary>
    private void AddReceipt(SqliteTransaction tx, string operation, string type, string folio, string body, DateTimeOffset at) => Execute(tx, "INSERT INTO receipts(operation_id,type,folio,body,created_at_utc)VALUES($op,$type,$folio,$body,$at)", ("$op", operation), ("$type", type), ("$folio", folio), ("$body", body), ("$at", at.ToString("O")));
    /// <summary>
    /// Queued rows start as pending with no attempts. The queue time is taken now, not from the
    /// payload's at.
    /// </summary>
    private void Queue(SqliteTransaction tx, string id, string type, object payload) => Execute(tx, "INSERT INTO pending_operations(id,type,payload,status,created_at_utc,updated_at_utc)VALUES($id,$type,$payload,'pending',$at,$at)", ("$id", id), ("$type", type), ("$payload", JsonSerializer.Serialize(payload, _json)), ("$at", DateTimeOffset.UtcNow.ToString("O")));
    /// <summary>
    /// Returns unfinished operations, oldest first, with rowid breaking ties between equal
    /// timestamps, up to limit rows. Rows already marked 'sending' are included, so they are
    /// offered again after an interrupted send.
    /// </summary>
    public List<PendingOperation> PendingOperations(int limit = 100) => ReadList("SELECT id,type,payload,status,attempts,last_error,created_at_utc FROM pending_operations WHERE status IN ('pending','sending') ORDER BY created_at_utc,rowid LIMIT $limit", r => new PendingOperation(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4), r.IsDBNull(5) ? null : r.GetString(5), DateTimeOffset.Parse(r.GetString(6))), ("$limit", limit));
    /// <summary>
    /// Returns every row not yet synced, conflicts included, for display.
    /// </summary>
    public List<PendingOperation> OperationsForReview() => ReadList("SELECT id,type,payload,status,attempts,last_error,created_at_utc FROM pending_operations WHERE status<>'synced' ORDER BY created_at_utc", r => new PendingOperation(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4), r.IsDBNull(5) ? null : r.GetString(5), DateTimeOffset.Parse(r.GetString(6))));
    public int PendingCount() => ScalarInt("SELECT COUNT(*) FROM pending_operations WHERE status IN ('pending','sending')");
    public int ConflictCount() => ScalarInt("SELECT COUNT(*) FROM pending_operations WHERE status='conflict'");
    /// <summary>
    /// Marks the batch as sending and counts one attempt for each, in one transaction. Rows already
    /// synced or in conflict are not touched.
    /// </summary>
    public void MarkSending(IEnumerable<string> ids) { using var tx = _connection.BeginTransaction(); foreach (var id in ids) Execute(tx, "UPDATE pending_operations SET status='sending',attempts=attempts+1,updated_at_utc=$at WHERE id=$id AND status IN ('pending','sending')", ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$id", id)); tx.Commit(); }
    /// <summary>
    /// Records the server's verdict for one operation. On success, it applies the returned ids in
    /// the same transaction.
    /// </summary>
    public void MarkOperation(string id, string state, string? error, string? result)
    {
        // Only the server state 'procesada' counts as synced. Any other value marks the operation
        // as a conflict, and it leaves the pending set.
        var localState = state == "procesada" ? "synced" : "conflict";
        Atomic(tx =>
        {
            Execute(tx, "UPDATE pending_operations SET status=$status,last_error=$error,result_json=$result,updated_at_utc=$at WHERE id=$id", ("$status", localState), ("$error", error), ("$result", result), ("$at", DateTimeOffset.UtcNow.ToString("O")), ("$id", id));
            if (localState == "synced") ApplyResultMappings(tx, id, result);
        });
    }
    /// <summary>
    /// Puts interrupted rows back to pending without changing their attempt counts. With no
    /// transaction passed, it must not run while another transaction is open on the connection.
    /// </summary>
    public void RestoreSendingToPending() => Execute(null, "UPDATE pending_operations SET status='pending' WHERE status='sending'");
    /// <summary>
    /// Copies server ids from a success result onto local rows, in three forms. A ninos array maps
    /// local_visit_id to acceso_id. A bare accesos array of ints is paired by position with the
    /// local ids in the payload's ninos list. A corte_id is placed on the cash row named by the
    /// payload's local_cash_id. Any parse error is swallowed and the operation stays synced.
    /// </summary>
    private void ApplyResultMappings(SqliteTransaction tx, string operationId, string? result)
    {
        if (string.IsNullOrWhiteSpace(result)) return;
        try
        {
            using var doc = JsonDocument.Parse(result); var root = doc.RootElement;
            if (root.TryGetProperty("ninos", out var children))
                foreach (var child in children.EnumerateArray())
                    if (child.TryGetProperty("local_visit_id", out var l) && child.TryGetProperty("acceso_id", out var s)) Execute(tx, "UPDATE visits SET server_id=$server,sync_status='synced' WHERE local_id=$local", ("$server", s.GetInt32()), ("$local", l.GetString()));
            // The pairing is positional, so the server's list must follow the payload order. Extra
            // items on either side are ignored.
            if (root.TryGetProperty("accesos", out var accesses) && accesses.ValueKind == JsonValueKind.Array)
            {
                using var find = Command("SELECT payload FROM pending_operations WHERE id=$id", ("$id", operationId)); find.Transaction = tx;
                var payload = find.ExecuteScalar()?.ToString();
                // This return also skips the corte_id step below.
                if (payload is null) return;
                using var localDoc = JsonDocument.Parse(payload);
                var localIds = localDoc.RootElement.GetProperty("ninos").EnumerateArray().Select(x => x.GetProperty("local_visit_id").GetString()).ToList();
                var serverIds = accesses.EnumerateArray().Select(x => x.GetInt32()).ToList();
                for (var i = 0; i < Math.Min(localIds.Count, serverIds.Count); i++) Execute(tx, "UPDATE visits SET server_id=$server,sync_status='synced' WHERE local_id=$local", ("$server", serverIds[i]), ("$local", localIds[i]));
            }
            // json_extract reads local_cash_id straight from the stored payload, so open_cash and
            // close_cash both link to the right cash row.
            if (root.TryGetProperty("corte_id", out var cut)) Execute(tx, "UPDATE cash_register SET server_id=$server,sync_status='synced' WHERE local_id IN (SELECT json_extract(payload,'$.local_cash_id') FROM pending_operations WHERE id=$id)", ("$server", cut.GetInt32()), ("$id", operationId));
        }
        catch { }
    }
    /// <summary>
    /// The start of today in local time, converted to UTC round-trip text and compared as a string
    /// against the stored UTC times.
    /// </summary>
    public List<ReceiptItem> TodaysReceipts() { var start = DateTimeOffset.Now.Date.ToUniversalTime().ToString("O"); return ReadList("SELECT id,type,folio,body,created_at_utc FROM receipts WHERE created_at_utc>=$start ORDER BY id DESC", r => new ReceiptItem(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), DateTimeOffset.Parse(r.GetString(4))), ("$start", start)); }
    /// <summary>
    /// Commits only if the action completes. An exception leaves the using statement, which
    /// disposes the transaction and rolls back every write the action made.
    /// </summary>
    private void Atomic(Action<SqliteTransaction> action) { using var tx = _connection.BeginTransaction(); action(tx); tx.Commit(); }
    /// <summary>
    /// Pass null only when no transaction is open on the connection.
    /// </summary>
    private void Execute(SqliteTransaction? tx, string sql, params (string, object?)[] args) { using var cmd = Command(sql, args); cmd.Transaction = tx; cmd.ExecuteNonQuery(); }
    /// <summary>
    /// Null argument values are sent as DBNull, so they become SQL NULL. The caller owns the
    /// returned command and disposes it.
    /// </summary>
    private SqliteCommand Command(string sql, params (string, object?)[] args) { var cmd = _connection.CreateCommand(); cmd.CommandText = sql; foreach (var arg in args) cmd.Parameters.AddWithValue(arg.Item1, arg.Item2 ?? DBNull.Value); return cmd; }
    /// <summary>
    /// Maps each row in order and returns an empty list when nothing matches.
    /// </summary>
    private List<T> ReadList<T>(string sql, Func<SqliteDataReader, T> map, params (string, object)[] args) { using var cmd = Command(sql, args); using var reader = cmd.ExecuteReader(); var values = new List<T>(); while (reader.Read()) values.Add(map(reader)); return values; }
    /// <summary>
    /// Converts the first column of the first row to int.
    /// </summary>
    private int ScalarInt(string sql) { using var cmd = Command(sql); return Convert.ToInt32(cmd.ExecuteScalar()); }
    /// <summary>
    /// Closing the connection ends the store. The class opens no new connection after this.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
