/*
 * Stores per-operator overrides of role-based permissions in a table inside the local audit SQLite
 * database. Each action has three possible settings for an operator: allow, deny, or no row, in
 * which case the role default supplied by the caller applies. Set and ResetAllToRoleDefaults write
 * inside a transaction and add an audit entry after committing. Allowed answers checks, and List
 * builds a full view over Actions.
 */
using Microsoft.Data.Sqlite;

namespace MotoTaller.LanApi; public sealed class OperatorPermissions{private readonly string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente","lan-audit.sqlite");public static readonly string[] Actions=["listCustomers","listMotorcycles","listOrders","listParts","listOrderNotes","listPayments","listOrderCosts","listOrderLabor","listOrderParts","listPhotos","getPhoto","getOrderLifecycle","getRepairTimeline","addCustomer","addMotorcycle","addOrder","addOrderNote","setOrderStatus","addPart","usePart","addLabor","addPayment","addPhoto","authorizeRepair","completeDelivery"];
/// <summary>
/// The operator_id foreign key is enforced only because Open turns ForeignKeys on, so overrides can
/// exist only for ids in the operators table.
/// </summary>
public OperatorPermissions(){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="CREATE TABLE IF NOT EXISTS operator_permissions(\n            operator_id TEXT NOT NULL REFERENCES operators(id),\n            action TEXT NOT NULL,\n            allowed INTEGER NOT NULL CHECK(allowed IN(0,1)),\n            changed_at TEXT NOT NULL,\n            PRIMARY KEY(operator_id,action)\n        );";cmd.ExecuteNonQuery();}
/// <summary>
/// Commands use a 15-second default timeout.
/// </summary>
private SqliteConnection Open(){SqliteConnection c=new(new SqliteConnectionStringBuilder{DataSource=file,ForeignKeys=true,DefaultTimeout=15}.ToString());c.Open();return c;}
public bool Allowed(string operatorId,string action,bool roleDefault){
    // Actions missing from the list are denied even when roleDefault is true.
    if(!Actions.Contains(action,StringComparer.Ordinal))return false;
    using SqliteConnection c=Open();using SqliteCommand cmd=c.CreateCommand();
    cmd.CommandText="SELECT allowed FROM operator_permissions WHERE operator_id=$id AND action=$action";cmd.Parameters.AddWithValue("$id",operatorId);cmd.Parameters.AddWithValue("$action",action);
    // With no row, roleDefault is returned; a stored 1 allows and a stored 0 denies.
    object? value=cmd.ExecuteScalar();return value==null?roleDefault:Convert.ToInt32(value)==1;
}
public void Set(string operatorId,string action,bool? allowed)
{
    // operatorId must parse as a GUID and action must be in the list, or an ArgumentException is
    // thrown before the database is opened.
    if(!Guid.TryParse(operatorId,out _)||!Actions.Contains(action,StringComparer.Ordinal))throw new ArgumentException("Usuario o permiso inválido.");
    using SqliteConnection c=Open();using var tx=c.BeginTransaction();using SqliteCommand cmd=c.CreateCommand();cmd.Transaction=tx;
    // Unknown or inactive operators throw, and ADMIN operators are rejected on the next line.
    cmd.CommandText="SELECT role FROM operators WHERE id=$id AND active=1";cmd.Parameters.AddWithValue("$id",operatorId);string role=cmd.ExecuteScalar()?.ToString()??throw new ArgumentException("El usuario no existe o está desactivado.");
    if(role=="ADMIN")throw new ArgumentException("Los administradores conservan sus permisos de administración.");
    // Clearing also removes $id, which is why $id is added again below together with $action.
    cmd.Parameters.Clear();
    // Passing null deletes the override, so the role default applies again.
    if(allowed==null)cmd.CommandText="DELETE FROM operator_permissions WHERE operator_id=$id AND action=$action";
    else{cmd.CommandText="INSERT INTO operator_permissions(operator_id,action,allowed,changed_at)\n                VALUES($id,$action,$allowed,$date)\n                ON CONFLICT(operator_id,action) DO UPDATE SET\n                allowed=excluded.allowed,changed_at=excluded.changed_at";cmd.Parameters.AddWithValue("$allowed",allowed.Value?1:0);cmd.Parameters.AddWithValue("$date",DateTimeOffset.UtcNow.ToString("O"));}
    // The audit entry is written only after the commit succeeds; for example, allowed set to false
    // logs "addPayment = DENY".
    cmd.Parameters.AddWithValue("$id",operatorId);cmd.Parameters.AddWithValue("$action",action);cmd.ExecuteNonQuery();tx.Commit();new AuditStore(null).Log(null,null,"PERMISSION_CHANGE","operator",operatorId,$"{action} = {(allowed==null ? "ROLE_DEFAULT" : allowed.Value?"ALLOW":"DENY")}","SUCCESS");
}
public int ResetAllToRoleDefaults()
{
    using SqliteConnection c=Open();using var tx=c.BeginTransaction();using var cmd=c.CreateCommand();cmd.Transaction=tx;
    // Overrides are removed for every operator, and the returned count is the number of rows
    // deleted.
    cmd.CommandText="DELETE FROM operator_permissions";int deleted=cmd.ExecuteNonQuery();tx.Commit();
    new AuditStore(null).Log(null,null,"PERMISSIONS_RESET_ALL","operator","","All overrides removed; role defaults restored; count="+deleted,"SUCCESS");
    return deleted;
}
/// <summary>
/// Returns every action in Actions order, each labelled Permitir, Denegar or Según rol. Stored rows
/// whose action is not in the list are left out.
/// </summary>
public List<(string Action,string Override)> List(string operatorId){Dictionary<string,string> overrides=new(StringComparer.Ordinal);using SqliteConnection c=Open();using SqliteCommand cmd=c.CreateCommand();cmd.CommandText="SELECT action,allowed FROM operator_permissions WHERE operator_id=$id";cmd.Parameters.AddWithValue("$id",operatorId);using var r=cmd.ExecuteReader();while(r.Read())overrides[r.GetString(0)]=r.GetInt32(1)==1?"Permitir":"Denegar";return Actions.Select(a=>(a,overrides.GetValueOrDefault(a,"Según rol"))).ToList();}
}
