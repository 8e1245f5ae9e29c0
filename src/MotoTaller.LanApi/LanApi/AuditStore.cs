/*
 * Keeps a local SQLite database of operators, paired devices and audit events, and answers the
 * checks that let a device authenticate. The constructor creates the tables and adds any missing
 * columns. Every method then opens its own short-lived connection with foreign keys enforced and
 * disposes it when done. Operators carry a role and an optional salted PBKDF2 password. Pairing
 * issues a random token of which only the SHA-256 hex is stored, so Identify can map a presented
 * token back to its operator, device and role. Password, pairing, token, role and activity changes
 * each append an audit row through Log after the change has been written.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace MotoTaller.LanApi;

public sealed class AuditStore
{
    /// <summary>
    /// Full path of the database file; it must be assigned before the first call to Open, which
    /// reads it.
    /// </summary>
    private readonly string file;

    public AuditStore(string? storageDirectory = null)
    {
        // With no directory given, the database goes under the user's local application data
        // folder, beside the files Program.cs keeps there.
        var directory = storageDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaTallerCliente");
        Directory.CreateDirectory(directory);
        // Assigned here because the Open call on the next line already needs the path.
        file = Path.Combine(directory, "lan-audit.sqlite");
        using var connection = Open();
        using var command = connection.CreateCommand();
        // IF NOT EXISTS makes the schema step idempotent on every start. The role CHECK allows the
        // same four roles that AddOperator and SetOperatorRole accept. The UNIQUE token_hash makes
        // any insert with a repeated hash fail.
        command.CommandText = """
        CREATE TABLE IF NOT EXISTS operators(id TEXT PRIMARY KEY,name TEXT NOT NULL,role TEXT NOT NULL CHECK(role IN ('ADMIN','EMPLOYEE','RECEPTIONIST','MECHANIC')),active INTEGER NOT NULL DEFAULT 1,created_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS devices(id TEXT PRIMARY KEY,operator_id TEXT NOT NULL,name TEXT NOT NULL,token_hash TEXT NOT NULL UNIQUE,active INTEGER NOT NULL DEFAULT 1,created_at TEXT NOT NULL,FOREIGN KEY(operator_id) REFERENCES operators(id));
        CREATE TABLE IF NOT EXISTS audit_events(id TEXT PRIMARY KEY,created_at TEXT NOT NULL,operator_id TEXT,device_id TEXT,action TEXT NOT NULL,entity_type TEXT NOT NULL,entity_id TEXT NOT NULL DEFAULT '',details TEXT NOT NULL DEFAULT '',result TEXT NOT NULL,FOREIGN KEY(operator_id) REFERENCES operators(id),FOREIGN KEY(device_id) REFERENCES devices(id));
        CREATE INDEX IF NOT EXISTS ix_audit_time ON audit_events(created_at);
        CREATE INDEX IF NOT EXISTS ix_audit_operator ON audit_events(operator_id,created_at);
        """;
        command.ExecuteNonQuery();
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA table_info(operators)";
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = pragma.ExecuteReader())
            while (reader.Read()) columns.Add(reader.GetString(1));
        // Databases created without the password columns get them added as nullable; an operator
        // whose columns are still NULL can never pass CheckPassword.
        if (!columns.Contains("password_salt")) { using var alter = connection.CreateCommand(); alter.CommandText = "ALTER TABLE operators ADD COLUMN password_salt TEXT"; alter.ExecuteNonQuery(); }
        if (!columns.Contains("password_hash")) { using var alter = connection.CreateCommand(); alter.CommandText = "ALTER TABLE operators ADD COLUMN password_hash TEXT"; alter.ExecuteNonQuery(); }
        using var deviceColumns = connection.CreateCommand();
        deviceColumns.CommandText = "PRAGMA table_info(devices)";
        var deviceInfo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = deviceColumns.ExecuteReader())
            while (reader.Read()) deviceInfo.Add(reader.GetString(1));
        // last_seen_at stays NULL until the first TouchDevice write, and ListDevices shows that as
        // "Sin actividad".
        if (!deviceInfo.Contains("last_seen_at"))
        {
            using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE devices ADD COLUMN last_seen_at TEXT";
            alter.ExecuteNonQuery();
        }
    }

    private SqliteConnection Open()
    {
        // ForeignKeys is set per connection, so every insert here, including Log, fails if it
        // names an operator or device id that does not exist.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, ForeignKeys = true }.ToString());
        connection.Open();
        return connection;
    }

    public string AddOperator(string name, string role)
    {
        // Role is trimmed and upper-cased first, so " admin " is accepted as "ADMIN". The name is
        // checked and stored trimmed, and must be 2 to 100 characters.
        role = role.Trim().ToUpperInvariant();
        if (!new[] { "ADMIN", "EMPLOYEE", "RECEPTIONIST", "MECHANIC" }.Contains(role) || name.Trim().Length is < 2 or > 100) throw new ArgumentException("Operador o rol inválido");
        // The generated GUID string is both the primary key and the return value the caller uses
        // for later calls such as Pair and SetPassword.
        var id = Guid.NewGuid().ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO operators(id,name,role,active,created_at) VALUES($id,$name,$role,1,$date)";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$role", role);
        command.Parameters.AddWithValue("$date", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        return id;
    }

    public void SetPassword(string operatorId, string password)
    {
        // Length counts UTF-16 characters, not bytes.
        if (password.Length is < 10 or > 256) throw new ArgumentException("La contraseña debe tener de 10 a 256 caracteres.");
        // A fresh 24-byte salt on each call means setting the same password twice stores different
        // hashes; CheckPassword must use the same iteration count, hash and 32-byte output length
        // to match.
        var salt = RandomNumberGenerator.GetBytes(24);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210000, HashAlgorithmName.SHA256, 32);
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE operators SET password_salt=$salt,password_hash=$hash WHERE id=$id AND active=1";
        command.Parameters.AddWithValue("$salt", Convert.ToBase64String(salt));
        command.Parameters.AddWithValue("$hash", Convert.ToBase64String(hash));
        command.Parameters.AddWithValue("$id", operatorId);
        // Only active operators are updated; zero affected rows means the id is unknown or
        // disabled.
        if (command.ExecuteNonQuery() != 1) throw new ArgumentException("Usuario inexistente o inactivo.");
        Log(null, null, "OPERATOR_PASSWORD_SET", "operator", operatorId, "Password configured locally", "SUCCESS");
    }

    public bool CheckPassword(string operatorId, string password)
    {
        // Overlong input is refused before any key derivation runs; shorter input is still hashed
        // and compared.
        if (password.Length > 256) return false;
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT password_salt,password_hash FROM operators WHERE id=$id AND active=1";
        command.Parameters.AddWithValue("$id", operatorId);
        using var reader = command.ExecuteReader();
        // A missing row, an inactive operator or a password never set all give false.
        if (!reader.Read() || reader.IsDBNull(0) || reader.IsDBNull(1)) return false;
        try
        {
            var salt = Convert.FromBase64String(reader.GetString(0));
            var expected = Convert.FromBase64String(reader.GetString(1));
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210000, HashAlgorithmName.SHA256, 32);
            // FixedTimeEquals also returns false when the lengths differ. Stored values that are
            // not valid Base64 throw, and the catch turns that into false as well.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch { return false; }
    }

    /// <summary>
    /// The token is 32 random bytes as 64 upper-case hex characters, returned only here. The
    /// database keeps the hex SHA-256 of its UTF-8 bytes, so Identify must receive exactly this
    /// string, case included.
    /// </summary>
    public (string DeviceId, string Token) Pair(string operatorId, string name)
    {
        if (name.Trim().Length is < 2 or > 100) throw new ArgumentException("Nombre de dispositivo inválido");
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM operators WHERE id=$id AND active=1";
        command.Parameters.AddWithValue("$id", operatorId);
        // The lookup is by primary key, so the count is 0 or 1; 0 covers both unknown and inactive
        // operators.
        if (Convert.ToInt32(command.ExecuteScalar()) != 1) throw new ArgumentException("Operador no autorizado");
        var id = Guid.NewGuid().ToString();
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // The command is reused, so the previous $id binding is cleared before binding the
        // insert's parameters.
        command.Parameters.Clear();
        command.CommandText = "INSERT INTO devices(id,operator_id,name,token_hash,active,created_at) VALUES($id,$operator,$name,$hash,1,$date)";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$operator", operatorId);
        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$hash", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))));
        command.Parameters.AddWithValue("$date", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        Log(operatorId, id, "DEVICE_PAIR", "device", id, "Device paired", "SUCCESS");
        return (id, token);
    }

    /// <summary>
    /// Replacing the stored hash makes the old token stop matching in Identify at once. An inactive
    /// or unknown device raises InvalidOperationException rather than ArgumentException.
    /// </summary>
    public string RotateDeviceToken(string deviceId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE devices SET token_hash=$hash WHERE id=$id AND active=1";
        command.Parameters.AddWithValue("$hash", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))));
        command.Parameters.AddWithValue("$id", deviceId);
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Dispositivo no encontrado o desactivado.");
        Log(null, deviceId, "DEVICE_REPAIR", "device", deviceId, "Pairing code renewed", "SUCCESS");
        return token;
    }

    public (string OperatorId, string DeviceId, string Role)? Identify(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Both the device and its operator must be active, so disabling an operator shuts out all
        // of that operator's devices without changing the device rows.
        command.CommandText = "SELECT o.id,d.id,o.role FROM devices d JOIN operators o ON o.id=d.operator_id WHERE d.token_hash=$hash AND d.active=1 AND o.active=1";
        command.Parameters.AddWithValue("$hash", hash);
        using var reader = command.ExecuteReader();
        // token_hash is unique, so at most one row can match.
        return reader.Read() ? (reader.GetString(0), reader.GetString(1), reader.GetString(2)) : null;
    }

    public List<(string Id, string Name, string Role, bool Active)> ListOperators()
    {
        var result = new List<(string, string, string, bool)>();
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,name,role,active FROM operators ORDER BY created_at DESC";
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3) == 1));
        return result;
    }

    /// <summary>
    /// Writes at most once per 30 seconds per device. Example: last seen 10:00:00; a call at
    /// 10:00:20 computes a minimum of 09:59:50, the stored value is not older, and nothing is
    /// written. At 10:00:40 the minimum is 10:00:10, so the row is updated. The string comparison
    /// works because every stamp is UTC in the same round-trip format.
    /// </summary>
    public void TouchDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        var now = DateTimeOffset.UtcNow;
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "UPDATE devices SET last_seen_at=$now WHERE id=$id AND active=1 AND (last_seen_at IS NULL OR last_seen_at<$minimum)";
        command.Parameters.AddWithValue("$now", now.ToString("O"));
        command.Parameters.AddWithValue("$minimum", now.AddSeconds(-30).ToString("O"));
        command.Parameters.AddWithValue("$id", deviceId);
        command.ExecuteNonQuery();
    }

    public List<(string Id, string Operator, string Device, bool Active, string Status, bool Online)> ListDevices()
    {
        var result = new List<(string, string, string, bool, string, bool)>();
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "SELECT d.id,o.name,d.name,d.active,d.last_seen_at FROM devices d JOIN operators o ON o.id=d.operator_id ORDER BY d.created_at DESC";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var active = reader.GetInt32(3) == 1;
            var seen = (DateTimeOffset?)null;
            if (!reader.IsDBNull(4) && DateTimeOffset.TryParse(reader.GetString(4), out var value)) seen = value;
            // The 45-second window is wider than the 30-second write throttle, so a device in
            // steady use stays online between writes. A revoked device is never shown online.
            var online = active && seen.HasValue && seen.Value >= DateTimeOffset.UtcNow.AddSeconds(-45);
            // The timestamp is stored in UTC and shown in the server's local time.
            result.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), active, seen?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Sin actividad", online));
        }
        return result;
    }

    /// <summary>
    /// newRole must already be upper case, because unlike AddOperator it is not normalized. The id
    /// must also parse as a GUID.
    /// </summary>
    public void SetOperatorRole(string id, string newRole)
    {
        if (!Guid.TryParse(id, out _) || !new[] { "ADMIN", "EMPLOYEE", "RECEPTIONIST", "MECHANIC" }.Contains(newRole))
            throw new ArgumentException("Usuario o rol inválido.");
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "SELECT role FROM operators WHERE id=$id AND active=1";
        command.Parameters.AddWithValue("$id", id);
        // ExecuteScalar gives null when no active row matches, which raises the exception.
        var currentRole = command.ExecuteScalar()?.ToString() ?? throw new ArgumentException("Usuario inexistente o inactivo.");
        // The count includes the operator being demoted. With two active admins the count is 2 and
        // the change is allowed; with one it is refused.
        if (currentRole == "ADMIN" && newRole != "ADMIN")
        {
            command.CommandText = "SELECT COUNT(*) FROM operators WHERE role='ADMIN' AND active=1";
            if (Convert.ToInt32(command.ExecuteScalar()) <= 1) throw new InvalidOperationException("Debe quedar al menos un administrador activo.");
        }
        // The count query bound no parameters, but the earlier $id is still attached and is
        // cleared before the update's parameters are added.
        command.Parameters.Clear();
        command.CommandText = "UPDATE operators SET role=$role WHERE id=$id AND active=1";
        command.Parameters.AddWithValue("$role", newRole);
        command.Parameters.AddWithValue("$id", id);
        if (command.ExecuteNonQuery() != 1) throw new ArgumentException("Usuario no encontrado o inactivo.");
        Log(null, null, "OPERATOR_ROLE_CHANGE", "operator", id, "Role=" + newRole, "SUCCESS");
    }

    public bool SetOperatorActive(string id, bool active)
    {
        // Enabling skips the admin check. An id that matches no row returns false and writes no
        // audit entry.
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "UPDATE operators SET active=$active WHERE id=$id";
        command.Parameters.AddWithValue("$active", active ? 1 : 0); command.Parameters.AddWithValue("$id", id);
        if (!active)
        {
            // Returns 1 only when the target is an active admin and at most one active admin
            // exists, which is the case where disabling would leave none. The $id already bound
            // above is reused.
            command.CommandText = "SELECT COUNT(*) FROM operators WHERE id=$id AND role='ADMIN' AND active=1 AND (SELECT COUNT(*) FROM operators WHERE role='ADMIN' AND active=1)<=1";
            if (Convert.ToInt32(command.ExecuteScalar()) > 0) throw new InvalidOperationException("Debe quedar al menos un administrador activo.");
            command.CommandText = "UPDATE operators SET active=$active WHERE id=$id";
        }
        // SQLite counts rows matched by the WHERE clause, so disabling an operator who is already
        // disabled still returns true and logs again.
        var result = command.ExecuteNonQuery() > 0;
        if (result) Log(null, null, active ? "OPERATOR_ENABLE" : "OPERATOR_DISABLE", "operator", id, "Local administration", "SUCCESS");
        return result;
    }

    /// <summary>
    /// Devices have no last-one rule. Revoking makes Identify stop accepting the device's token,
    /// while its audit rows remain.
    /// </summary>
    public bool SetDeviceActive(string id, bool active)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "UPDATE devices SET active=$active WHERE id=$id";
        command.Parameters.AddWithValue("$active", active ? 1 : 0); command.Parameters.AddWithValue("$id", id);
        var result = command.ExecuteNonQuery() > 0;
        if (result) Log(null, null, active ? "DEVICE_ENABLE" : "DEVICE_REVOKE", "device", id, "Local administration", "SUCCESS");
        return result;
    }
    /// <summary>
    /// Newest first. The limit is clamped, so 5000 becomes 1000 and 0 becomes 1. Events with no
    /// operator or device show the fallback labels from the LEFT JOINs.
    /// </summary>
    public List<(string Date,string Operator,string Device,string Action,string Result)> ListAudit(int limit=200)
    {
        var result=new List<(string,string,string,string,string)>();
        using var connection=Open();using var command=connection.CreateCommand();
        command.CommandText="SELECT a.created_at,COALESCE(o.name,'Administración local'),COALESCE(d.name,'PC'),a.action,a.result FROM audit_events a LEFT JOIN operators o ON a.operator_id=o.id LEFT JOIN devices d ON a.device_id=d.id ORDER BY a.created_at DESC LIMIT $limit";
        command.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,1000));
        using var reader=command.ExecuteReader();while(reader.Read())result.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.GetString(4)));return result;
    }
    /// <summary>
    /// The positional INSERT depends on the column order declared in the constructor. Null ids are
    /// stored as NULL, and non-null ids must exist because foreign keys are on. The log uses its
    /// own connection, so a failure here leaves the caller's change already written while the
    /// exception still reaches the caller.
    /// </summary>
    public void Log(string? operatorId,string? deviceId,string action,string entityType,string entityId,string details,string result)
    {
    using var connection = Open(); using var command = connection.CreateCommand();
    command.CommandText = "INSERT INTO audit_events VALUES($id,$date,$operator,$device,$action,$entity,$entityid,$details,$result)";
    command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString()); command.Parameters.AddWithValue("$date", DateTimeOffset.UtcNow.ToString("O"));
    command.Parameters.AddWithValue("$operator", operatorId ?? (object)DBNull.Value); command.Parameters.AddWithValue("$device", deviceId ?? (object)DBNull.Value);
    command.Parameters.AddWithValue("$action", action); command.Parameters.AddWithValue("$entity", entityType); command.Parameters.AddWithValue("$entityid", entityId);
    command.Parameters.AddWithValue("$details", details); command.Parameters.AddWithValue("$result", result); command.ExecuteNonQuery();
    }
}
