/*
 * Stores per-user overrides of LAN action permissions in a local SQLite file whose override table
 * references an operators table in the same file. When no override row exists, Allowed falls back
 * to a default supplied by the caller. Set writes or removes one override inside a transaction,
 * and only after checking that the user is active and not ADMIN. List merges the stored overrides
 * with the full action catalogue. Each call opens its own connection.
 */
using Microsoft.Data.Sqlite;
namespace MotoTaller.LanApi;
/// <summary>Permisos finos por acción y usuario LAN; el administrador siempre conserva acceso.</summary>
public sealed class OperatorPermissions
{
    // Catálogo explícito alineado con los endpoints LAN. No existe permiso borrar/eliminar.
    public static readonly string[] Actions={
        "listCustomers","listMotorcycles","listOrders","listParts","listOrderNotes","listPayments",
        "listOrderCosts","listOrderLabor","listOrderParts","listPhotos","getPhoto","getOrderLifecycle","getRepairTimeline",
        "addCustomer","addMotorcycle","addOrder","addOrderNote","setOrderStatus",
        "addPart","usePart","addLabor","addPayment","addPhoto",
        "authorizeRepair","completeDelivery"
    };
    private readonly string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente","lan-audit.sqlite");
    public OperatorPermissions()
    {
        using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="CREATE TABLE IF NOT EXISTS operator_permissions(\n"+
"            operator_id TEXT NOT NULL REFERENCES operators(id),\n"+
"            action TEXT NOT NULL,\n"+
"            allowed INTEGER NOT NULL CHECK(allowed IN(0,1)),\n"+
"            changed_at TEXT NOT NULL,\n"+
"            PRIMARY KEY(operator_id,action)\n"+
"        );";cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// ForeignKeys=true makes SQLite enforce the operators(id) reference on inserts; DefaultTimeout
    /// is the command timeout in seconds.
    /// </summary>
    private SqliteConnection Open(){var b=new SqliteConnectionStringBuilder{DataSource=file,ForeignKeys=true,DefaultTimeout=15};var c=new SqliteConnection(b.ToString());c.Open();return c;}
    public bool Allowed(string operatorId,string action,bool roleDefault)
    {
        // Unknown actions are denied even when roleDefault is true; the match is case-sensitive,
        // so "ListCustomers" is rejected.
        if(!Actions.Contains(action,StringComparer.Ordinal))return false;
        using var c=Open();using var q=c.CreateCommand();
        q.CommandText="SELECT allowed FROM operator_permissions WHERE operator_id=$id AND action=$action";
        q.Parameters.AddWithValue("$id",operatorId);q.Parameters.AddWithValue("$action",action);
        // A missing row yields roleDefault; otherwise 1 means allow and 0 means deny, so a stored
        // 0 overrides a true roleDefault.
        var value=q.ExecuteScalar();return value is null?roleDefault:Convert.ToInt32(value)==1;
    }
    public void Set(string operatorId,string action,bool? allowed)
    {
        // The user id must parse as a GUID before the database is touched.
        if(!Guid.TryParse(operatorId,out _)||!Actions.Contains(action,StringComparer.Ordinal))throw new ArgumentException("Usuario o permiso inválido.");
        using var c=Open();using var tx=c.BeginTransaction();using var q=c.CreateCommand();q.Transaction=tx;
        q.CommandText="SELECT role FROM operators WHERE id=$id AND active=1";q.Parameters.AddWithValue("$id",operatorId);
        // A missing or inactive user throws before any write, and disposing the uncommitted
        // transaction rolls it back.
        var role=q.ExecuteScalar()?.ToString() ?? throw new ArgumentException("El usuario no existe o está desactivado.");
        if(role=="ADMIN")throw new ArgumentException("Los administradores conservan sus permisos de administración.");
        // The parameters are cleared because both branches below rebind $id and $action.
        q.Parameters.Clear();
        // A null value deletes the override, so Allowed returns the role default again.
        if(allowed is null)
            q.CommandText="DELETE FROM operator_permissions WHERE operator_id=$id AND action=$action";
        else
        {
            // The upsert keeps at most one row per user/action pair, matching the primary key.
            q.CommandText="INSERT INTO operator_permissions(operator_id,action,allowed,changed_at)\n"+
"                VALUES($id,$action,$allowed,$date)\n"+
"                ON CONFLICT(operator_id,action) DO UPDATE SET\n"+
"                allowed=excluded.allowed,changed_at=excluded.changed_at";
            q.Parameters.AddWithValue("$allowed",allowed.Value?1:0);q.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));
        }
        q.Parameters.AddWithValue("$id",operatorId);q.Parameters.AddWithValue("$action",action);q.ExecuteNonQuery();
        tx.Commit();
        // Logging runs only after the commit and records an entry such as "addPayment = DENY".
        new AuditStore().Log(null,null,"PERMISSION_CHANGE","operator",operatorId,action+" = "+(allowed is null?"ROLE_DEFAULT":allowed.Value?"ALLOW":"DENY"),"SUCCESS");
    }
    public List<(string action,string state)> List(string operatorId)
    {
        var overrides=new Dictionary<string,string>(StringComparer.Ordinal);
        using var c=Open();using var q=c.CreateCommand();q.CommandText="SELECT action,allowed FROM operator_permissions WHERE operator_id=$id";q.Parameters.AddWithValue("$id",operatorId);
        using var reader=q.ExecuteReader();
        while(reader.Read())overrides[reader.GetString(0)]=reader.GetInt32(1)==1?"Permitir":"Denegar";
        // Every catalogue action appears once, in catalogue order, and stored actions outside the
        // catalogue are dropped.
        return Actions.Select(a=>(a,overrides.GetValueOrDefault(a,"Según rol"))).ToList();
    }
}
