using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
namespace MotoTaller.LanApi;
/// <summary>
/// Local SQLite store for operators, paired devices and the audit trail; every method opens its own
/// connection and disposes it before returning.
/// </summary>
public sealed class AuditStore
{
    private readonly string file;
    public AuditStore(string? storageDirectory = null)
    {
        // When no directory is given, the file lands in the per-user local app data folder;
        // OperatorPermissions always builds that same default path, so a custom directory here is
        // not shared with it.
        var dir=storageDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente");
        Directory.CreateDirectory(dir);file=Path.Combine(dir,"lan-audit.sqlite");
        // Every statement is IF NOT EXISTS, so running this constructor on each start is
        // repeatable; the role CHECK must stay in step with the list in AddOperator.
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="CREATE TABLE IF NOT EXISTS operators(id TEXT PRIMARY KEY,name TEXT NOT NULL,role TEXT NOT NULL CHECK(role IN ('ADMIN','EMPLOYEE','RECEPTIONIST','MECHANIC')),active INTEGER NOT NULL DEFAULT 1,created_at TEXT NOT NULL);\n"+
"CREATE TABLE IF NOT EXISTS devices(id TEXT PRIMARY KEY,operator_id TEXT NOT NULL,name TEXT NOT NULL,token_hash TEXT NOT NULL UNIQUE,active INTEGER NOT NULL DEFAULT 1,created_at TEXT NOT NULL,FOREIGN KEY(operator_id) REFERENCES operators(id));\n"+
"CREATE TABLE IF NOT EXISTS audit_events(id TEXT PRIMARY KEY,created_at TEXT NOT NULL,operator_id TEXT,device_id TEXT,action TEXT NOT NULL,entity_type TEXT NOT NULL,entity_id TEXT NOT NULL DEFAULT '',details TEXT NOT NULL DEFAULT '',result TEXT NOT NULL,FOREIGN KEY(operator_id) REFERENCES operators(id),FOREIGN KEY(device_id) REFERENCES devices(id));\n"+
"CREATE INDEX IF NOT EXISTS ix_audit_time ON audit_events(created_at);\n"+
"CREATE INDEX IF NOT EXISTS ix_audit_operator ON audit_events(operator_id,created_at);";cmd.ExecuteNonQuery();
        // Migración aditiva para equipos creados antes de autenticar con contraseña.
        using var infoCommand=c.CreateCommand();infoCommand.CommandText="PRAGMA table_info(operators)";var columns=new HashSet<string>(StringComparer.OrdinalIgnoreCase);using(var r=infoCommand.ExecuteReader())while(r.Read())columns.Add(r.GetString(1));
        // Columns added later are nullable, so operators from older databases have no password and
        // CheckPassword returns false for them until SetPassword runs.
        if(!columns.Contains("password_salt")){using var a=c.CreateCommand();a.CommandText="ALTER TABLE operators ADD COLUMN password_salt TEXT";a.ExecuteNonQuery();}
        if(!columns.Contains("password_hash")){using var a=c.CreateCommand();a.CommandText="ALTER TABLE operators ADD COLUMN password_hash TEXT";a.ExecuteNonQuery();}
        using var legacyInfoCommand=c.CreateCommand();legacyInfoCommand.CommandText="PRAGMA table_info(devices)";var legacyDeviceColumns=new HashSet<string>(StringComparer.OrdinalIgnoreCase);using(var r=legacyInfoCommand.ExecuteReader())while(r.Read())legacyDeviceColumns.Add(r.GetString(1));
        // Older device tables lack last_seen_at; it stays NULL until TouchDevice first runs for
        // that device.
        if(!legacyDeviceColumns.Contains("last_seen_at")){using var a=c.CreateCommand();a.CommandText="ALTER TABLE devices ADD COLUMN last_seen_at TEXT";a.ExecuteNonQuery();}
    }
    /// <summary>
    /// Foreign keys are enabled per connection in SQLite, so every connection must come from here
    /// for the REFERENCES clauses to be enforced.
    /// </summary>
    private SqliteConnection Open(){var b=new SqliteConnectionStringBuilder{DataSource=file,ForeignKeys=true};var c=new SqliteConnection(b.ToString());c.Open();return c;}
    public string AddOperator(string name,string role)
    {role=role.Trim().ToUpperInvariant();
        // Role is trimmed and upper-cased before the check, so " mechanic" is stored as MECHANIC;
        // the name must be 2 to 100 characters after trimming.
        if(!new[]{"ADMIN","EMPLOYEE","RECEPTIONIST","MECHANIC"}.Contains(role)||name.Trim().Length is <2 or>100)throw new ArgumentException("Operador o rol inválido");
        var id=Guid.NewGuid().ToString();using var c=Open();using var command=c.CreateCommand();command.CommandText="INSERT INTO operators(id,name,role,active,created_at) VALUES($id,$name,$role,1,$date)";command.Parameters.AddWithValue("$id",id);command.Parameters.AddWithValue("$name",name.Trim());command.Parameters.AddWithValue("$role",role);command.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));command.ExecuteNonQuery();return id;
    }
    public void SetPassword(string operatorId,string password)
    {
        // The upper bound caps PBKDF2 input size; CheckPassword rejects the same lengths above
        // 256.
        if(password.Length<10||password.Length>256)throw new ArgumentException("La contraseña debe tener de 10 a 256 caracteres.");
        // A 24-byte random salt and 210,000 SHA-256 iterations produce a 32-byte key;
        // CheckPassword must use identical parameters or every stored hash stops matching.
        var salt=RandomNumberGenerator.GetBytes(24);var hash=Rfc2898DeriveBytes.Pbkdf2(password,salt,210_000,HashAlgorithmName.SHA256,32);
        using var c=Open();using var command=c.CreateCommand();command.CommandText="UPDATE operators SET password_salt=$salt,password_hash=$hash WHERE id=$id AND active=1";
        command.Parameters.AddWithValue("$salt",Convert.ToBase64String(salt));command.Parameters.AddWithValue("$hash",Convert.ToBase64String(hash));command.Parameters.AddWithValue("$id",operatorId);
        // Zero rows means the id is unknown or the operator is disabled; no password is written
        // for inactive operators.
        if(command.ExecuteNonQuery()!=1)throw new ArgumentException("Usuario inexistente o inactivo.");
        Log(null,null,"OPERATOR_PASSWORD_SET","operator",operatorId,"Password configured locally","SUCCESS");
    }
    public bool CheckPassword(string operatorId,string password)
    {
        // Over-long input returns false before any PBKDF2 work.
        if(password.Length>256)return false;
        using var c=Open();using var command=c.CreateCommand();command.CommandText="SELECT password_salt,password_hash FROM operators WHERE id=$id AND active=1";command.Parameters.AddWithValue("$id",operatorId);
        using var r=command.ExecuteReader();if(!r.Read()||r.IsDBNull(0)||r.IsDBNull(1))return false;
        // Constant-time comparison avoids leaking how many bytes match; corrupt Base64 in the row
        // counts as a failed check rather than an exception.
        try{var salt=Convert.FromBase64String(r.GetString(0));var expected=Convert.FromBase64String(r.GetString(1));var actual=Rfc2898DeriveBytes.Pbkdf2(password,salt,210_000,HashAlgorithmName.SHA256,32);return CryptographicOperations.FixedTimeEquals(expected,actual);}catch{return false;}
    }
    public (string deviceId,string token) Pair(string operatorId,string name)
    {
        // Devices may only be paired to an existing, active operator.
        if(name.Trim().Length is<2 or>100)throw new ArgumentException("Nombre de dispositivo inválido");using var c=Open();using var query=c.CreateCommand();query.CommandText="SELECT COUNT(*) FROM operators WHERE id=$id AND active=1";query.Parameters.AddWithValue("$id",operatorId);
        if(Convert.ToInt32(query.ExecuteScalar())!=1)throw new ArgumentException("Operador no autorizado");
        // The 32 random bytes become a 64-character hex token returned once to the caller; only
        // its SHA-256 hex digest is stored, so it cannot be recovered later.
        var device=Guid.NewGuid().ToString();var token=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // The command object is reused for the insert, so the SELECT parameters must be cleared
        // first.
        query.Parameters.Clear();
        query.CommandText="INSERT INTO devices(id,operator_id,name,token_hash,active,created_at) VALUES($id,$operator,$name,$hash,1,$date)";
        query.Parameters.AddWithValue("$id",device);query.Parameters.AddWithValue("$operator",operatorId);query.Parameters.AddWithValue("$name",name.Trim());
        query.Parameters.AddWithValue("$hash",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))));query.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));
        query.ExecuteNonQuery();Log(operatorId,device,"DEVICE_PAIR","device",device,"Device paired","SUCCESS");
        return(device,token);
    }
    /// <summary>
    /// Returns null for blank tokens, unknown tokens, or when either the device or its operator is
    /// disabled.
    /// </summary>
    public (string operatorId,string deviceId,string role)? Identify(string? token)
    {
        if(string.IsNullOrWhiteSpace(token))return null;using var c=Open();using var query=c.CreateCommand();
        query.CommandText="SELECT o.id,d.id,o.role FROM devices d JOIN operators o ON o.id=d.operator_id WHERE d.token_hash=$hash AND d.active=1 AND o.active=1";
        // Hashing must match Pair exactly (UTF-8 bytes, SHA-256, upper-case hex) or no token will
        // ever match.
        query.Parameters.AddWithValue("$hash",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))));using var r=query.ExecuteReader();
        return r.Read()?(r.GetString(0),r.GetString(1),r.GetString(2)):null;
    }
    public List<(string id,string name,string role,bool active)> ListOperators(){var r=new List<(string,string,string,bool)>();using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT id,name,role,active FROM operators ORDER BY created_at DESC";using var re=q.ExecuteReader();while(re.Read())r.Add((re.GetString(0),re.GetString(1),re.GetString(2),re.GetInt32(3)==1));return r;}
    public void TouchDevice(string deviceId)
    {
        if(string.IsNullOrWhiteSpace(deviceId))return;
        var now=DateTimeOffset.UtcNow;
        using var c=Open();using var cmd=c.CreateCommand();
        // Writes at most once per 30 seconds per device; the ISO-8601 "O" UTC strings compare
        // correctly as text because they share one format and offset.
        cmd.CommandText="UPDATE devices SET last_seen_at=$now WHERE id=$id AND active=1 AND (last_seen_at IS NULL OR last_seen_at<$minimum)";
        cmd.Parameters.AddWithValue("$now",now.ToString("O"));cmd.Parameters.AddWithValue("$minimum",now.AddSeconds(-30).ToString("O"));cmd.Parameters.AddWithValue("$id",deviceId);
        cmd.ExecuteNonQuery();
    }
    public List<(string id,string operatorName,string name,bool active,string lastSeen,bool online)> ListDevices()
    {
        var r=new List<(string,string,string,bool,string,bool)>();
        using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT d.id,o.name,d.name,d.active,d.last_seen_at FROM devices d JOIN operators o ON o.id=d.operator_id ORDER BY d.created_at DESC";
        using var re=q.ExecuteReader();while(re.Read()){
            var active=re.GetInt32(3)==1;
            DateTimeOffset? last=null;if(!re.IsDBNull(4)&&DateTimeOffset.TryParse(re.GetString(4),out var parsed))last=parsed;
            // A device counts as online only if active and seen within the last 2 minutes; with
            // the 30-second write throttle this leaves room for several missed touches.
            bool online=active&&last.HasValue&&last.Value>=DateTimeOffset.UtcNow.AddMinutes(-2);
            r.Add((re.GetString(0),re.GetString(1),re.GetString(2),active,last?.ToLocalTime().ToString("dd/MM/yyyy HH:mm")??"Sin actividad",online));
        }
        return r;
    }
    /// <summary>
    /// Logged without operator or device, so ListAudit shows it under the local-administration
    /// label.
    /// </summary>
    public bool SetOperatorActive(string id,bool active){using var c=Open();using var q=c.CreateCommand();q.CommandText="UPDATE operators SET active=$active WHERE id=$id";q.Parameters.AddWithValue("$active",active?1:0);q.Parameters.AddWithValue("$id",id);var result=q.ExecuteNonQuery()>0;if(result)Log(null,null,active?"OPERATOR_ENABLE":"OPERATOR_DISABLE","operator",id,"Local administration","SUCCESS");return result;}
    public bool SetDeviceActive(string id,bool active){using var c=Open();using var q=c.CreateCommand();q.CommandText="UPDATE devices SET active=$active WHERE id=$id";q.Parameters.AddWithValue("$active",active?1:0);q.Parameters.AddWithValue("$id",id);var result=q.ExecuteNonQuery()>0;if(result)Log(null,null,active?"DEVICE_ENABLE":"DEVICE_REVOKE","device",id,"Local administration","SUCCESS");return result;}
    /// <summary>
    /// The limit is clamped to 1..1000; LEFT JOINs keep events whose operator or device is NULL,
    /// replacing the names with fixed labels.
    /// </summary>
    public List<(string at,string who,string device,string action,string result)> ListAudit(int limit=200)
    {var r=new List<(string,string,string,string,string)>();using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT a.created_at,COALESCE(o.name,'Administración local'),COALESCE(d.name,'PC'),a.action,a.result FROM audit_events a LEFT JOIN operators o ON a.operator_id=o.id LEFT JOIN devices d ON a.device_id=d.id ORDER BY a.created_at DESC LIMIT $limit";q.Parameters.AddWithValue("$limit",Math.Clamp(limit,1,1000));using var re=q.ExecuteReader();while(re.Read())r.Add((re.GetString(0),re.GetString(1),re.GetString(2),re.GetString(3),re.GetString(4)));return r;}
    public void Log(string? operatorId,string? deviceId,string action,string entityType,string entityId,string details,string result)
    {using var c=Open();using var q=c.CreateCommand();q.CommandText="INSERT INTO audit_events VALUES($id,$date,$operator,$device,$action,$entity,$entityid,$details,$result)";
        q.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());q.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));q.Parameters.AddWithValue("$operator",(object?)operatorId??DBNull.Value);q.Parameters.AddWithValue("$device",(object?)deviceId??DBNull.Value);q.Parameters.AddWithValue("$action",action);q.Parameters.AddWithValue("$entity",entityType);q.Parameters.AddWithValue("$entityid",entityId);q.Parameters.AddWithValue("$details",details);q.Parameters.AddWithValue("$result",result);q.ExecuteNonQuery();}
}
