/*
 * Exercises the LAN API against one server, shared by the class through IClassFixture, in its
 * default loopback mode. Each test creates its own operators and phones with NewPhone, so data
 * from one test does not affect another. The tests cover admin-only endpoints, session binding,
 * per-operator read overrides, writes replayed by requestId, stale-status conflicts, role limits,
 * licence expiry and JPEG-only photos. Some tests write the server's files directly through
 * AuditStore, OperatorPermissions or a licence state file, which works because XDG_DATA_HOME is
 * shared with the server.
 */
using System.Net;
using System.Text.Json;

namespace MotoTaller.LanApi.Tests;

public sealed class LanServerJobsTests(LanServer server) : IClassFixture<LanServer>
{
    /// <summary>
    /// Ids are made by the client; sent as requestId, they become the ids of the records created,
    /// which NewOrder relies on.
    /// </summary>
    static string NewId() => Guid.NewGuid().ToString();

    [Fact]
    public async Task HealthAnswersWithMode()
    {
        var body = JsonDocument.Parse(await (await server.Get("/api/health")).Content.ReadAsStringAsync()).RootElement;
        Assert.True(body.GetProperty("ok").GetBoolean());
        // The fixture starts without LAN settings, hence the loopback-development mode.
        Assert.Equal("loopback-development", body.GetProperty("mode").GetString());
    }

    [Fact]
    public async Task AdminCreatesAndPairsOnlyWithTheSecret()
    {
        var created = await server.Post("/api/admin/operators", new { name = "Laura", role = "MECHANIC" }, server.Secret);
        var op = created.Body.GetProperty("operatorApiToken").GetString()!;
        var paired = await server.Post("/api/admin/pair", new { operatorId = op, name = "Tablet" }, server.Secret);
        Assert.Equal(HttpStatusCode.OK, paired.Status);
        var token = paired.Body.GetProperty("deviceToken").GetString()!;
        // The device token is 64 characters long, is also returned as the pairing code, and
        // AuditStore maps it back to the operator it was paired for.
        Assert.Equal(64, token.Length);
        Assert.Equal(token, paired.Body.GetProperty("pairingCode").GetString());
        Assert.Equal(op, new AuditStore(server.Data).Identify(token)!.Value.OperatorId);

        // A request with no token gets 401, while a valid operator device token on an admin
        // endpoint gets 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Post("/api/admin/operators", new { name = "Intruso", role = "ADMIN" })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Post("/api/admin/operators", new { name = "Intruso", role = "ADMIN" }, token)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Post("/api/admin/pair", new { operatorId = op, name = "Otro" }, token)).Status);
    }

    [Fact]
    public async Task LoginGivesASessionBoundToItsDevice()
    {
        var phone = await server.NewPhone("EMPLOYEE");
        Assert.Equal(HttpStatusCode.OK, (await server.Query(phone, new { action = "listOrders" })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Post("/api/auth/login", new { password = "otra-clave-99" }, phone.DeviceToken)).Status);
        var other = await server.NewPhone("EMPLOYEE");
        // One phone's session sent with another device's token is rejected, so a session only
        // works with the device that logged in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Post("/api/query", new { action = "listOrders" }, other.DeviceToken, phone.Session)).Status);
    }

    [Fact]
    public async Task ReadsFollowTheRoleAndPerOperatorOverrides()
    {
        var phone = await server.NewPhone("EMPLOYEE");
        Assert.True((await server.Query(phone, new { action = "listCustomers" })).Body.GetProperty("ok").GetBoolean());
        // Switching off listCustomers for this operator overrides the EMPLOYEE role's grant, and
        // the denial is audited as DENIED under the operator name NewPhone assigned.
        new OperatorPermissions().Set(phone.OperatorId, "listCustomers", false);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Query(phone, new { action = "listCustomers" })).Status);
        Assert.Contains(new AuditStore(server.Data).ListAudit(), a => a.Action == "listCustomers" && a.Result == "DENIED" && a.Operator == "Operador EMPLOYEE");
    }

    [Fact]
    public async Task WritesReplayByRequestIdAndRefuseOtherData()
    {
        var phone = await server.NewPhone("EMPLOYEE");
        // Serialized once so both sends carry identical text; the second send returns the first id
        // without adding a customer, and the same requestId with a changed name gets a 400.
        var request = JsonSerializer.Serialize(new { action = "addCustomer", requestId = NewId(), name = "Cliente Replay", phone = "5512345678" });
        var first = await server.Query(phone, request);
        var again = await server.Query(phone, request);
        Assert.Equal(first.Body.GetProperty("id").GetString(), again.Body.GetProperty("id").GetString());
        var list = (await server.Query(phone, new { action = "listCustomers" })).Body.GetProperty("data");
        Assert.Single(list.EnumerateArray(), c => c.GetProperty("Name").GetString() == "Cliente Replay");
        var changed = request.Replace("Cliente Replay", "Cliente Cambiado");
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Query(phone, changed)).Status);
    }

    async Task<string> NewOrder(Phone phone)
    {
        // Each requestId doubles as the record id, so the motorcycle can point at the customer,
        // and the order at the motorcycle, without reading any reply.
        var customer = NewId(); var moto = NewId(); var order = NewId();
        await server.Query(phone, new { action = "addCustomer", requestId = customer, name = "Dueño Orden" });
        await server.Query(phone, new { action = "addMotorcycle", requestId = moto, customerId = customer, brand = "Italika", model = "FT150" });
        var created = await server.Query(phone, new { action = "addOrder", requestId = order, motorcycleId = moto, description = "No enciende por la mañana" });
        Assert.Equal(HttpStatusCode.OK, created.Status);
        return order;
    }

    [Fact]
    public async Task StaleExpectedStatusConflictsAndPaymentsComeOnlyFromTheAdmin()
    {
        var phone = await server.NewPhone("RECEPTIONIST");
        var order = await NewOrder(phone);
        // The first change expects RECIBIDA and succeeds; repeating that expectation after the
        // order has moved to DIAGNOSTICO returns 409 with code CONFLICT.
        Assert.Equal(HttpStatusCode.OK, (await server.Query(phone, new { action = "setOrderStatus", requestId = NewId(), orderId = order, status = "DIAGNOSTICO", expectedStatus = "RECIBIDA" })).Status);
        var stale = await server.Query(phone, new { action = "setOrderStatus", requestId = NewId(), orderId = order, status = "CANCELADA", expectedStatus = "RECIBIDA" });
        Assert.Equal(HttpStatusCode.Conflict, stale.Status);
        Assert.Equal("CONFLICT", stale.Body.GetProperty("code").GetString());

        var admin = await server.NewPhone("ADMIN");
        // Even a phone with the ADMIN role can add labor but not payments; a payment succeeds only
        // through the loopback secret.
        Assert.Equal(HttpStatusCode.OK, (await server.Query(admin, new { action = "addLabor", requestId = NewId(), orderId = order, description = "Afinación", amountCents = 5000 })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Query(admin, new { action = "addPayment", requestId = NewId(), orderId = order, method = "EFECTIVO", amountCents = 5000 })).Status);
        Assert.Equal(HttpStatusCode.OK, (await server.Admin(new { action = "addPayment", orderId = order, method = "EFECTIVO", amountCents = 5000 })).Status);
        var payments = (await server.Query(phone, new { action = "listPayments" })).Body.GetProperty("data");
        Assert.Single(payments.EnumerateArray(), p => p.GetProperty("OrderId").GetString() == order);
    }

    [Fact]
    public async Task ExpiredLicenceRefusesWritesAndKeepsReads()
    {
        var phone = await server.NewPhone("EMPLOYEE");
        var state = Path.Combine(server.Data, "galsalix-license-state.json");
        // The licence state expired a day ago; finally deletes the file so later tests on the
        // shared server can write again.
        File.WriteAllText(state, JsonSerializer.Serialize(new { device = new string('a', 32), expiresUtc = DateTime.UtcNow.AddDays(-1) }));
        try
        {
            var write = await server.Query(phone, new { action = "addCustomer", requestId = NewId(), name = "Sin Licencia" });
            Assert.Equal(HttpStatusCode.Forbidden, write.Status);
            Assert.False(write.Body.GetProperty("ok").GetBoolean());
            // Expiry blocks writes from phones and from the secret alike, while reads still return
            // 200.
            Assert.Equal(HttpStatusCode.Forbidden, (await server.Admin(new { action = "addCustomer", name = "Sin Licencia" })).Status);
            Assert.Equal(HttpStatusCode.OK, (await server.Query(phone, new { action = "listCustomers" })).Status);
        }
        finally { File.Delete(state); }
    }

    [Fact]
    public async Task DesktopStatusReportsNoWindow()
    {
        var phone = await server.NewPhone("MECHANIC");
        var status = await server.Query(phone, new { action = "desktopStatus" });
        // The test server runs with no desktop window alongside it, so open is false.
        Assert.False(status.Body.GetProperty("open").GetBoolean());
    }

    [Fact]
    public async Task RoleTableGrantsEachRoleItsOwnWrites()
    {
        var mechanic = await server.NewPhone("MECHANIC");
        var employee = await server.NewPhone("EMPLOYEE");
        var order = await NewOrder(employee);
        // Mechanics cannot add customers but can change order status, while employees can create
        // orders but not change their status; an action outside the table gets 400 rather than
        // 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Query(mechanic, new { action = "addCustomer", requestId = NewId(), name = "No Permitido" })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Query(employee, new { action = "setOrderStatus", requestId = NewId(), orderId = order, status = "DIAGNOSTICO" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await server.Query(mechanic, new { action = "setOrderStatus", requestId = NewId(), orderId = order, status = "DIAGNOSTICO" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Query(mechanic, new { action = "deleteCustomer" })).Status);
    }

    [Fact]
    public async Task PhotosMustBeJpegAndAreReadBackWhole()
    {
        var phone = await server.NewPhone("EMPLOYEE");
        var order = await NewOrder(phone);
        // A buffer starting like a PNG is refused with 400. The JPEG buffer starts with the
        // start-of-image marker and ends in a nonzero byte, so a truncated read-back would differ.
        var png = new byte[200]; png[0] = 0x89; png[1] = 0x50;
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Query(phone, new { action = "addPhoto", requestId = NewId(), orderId = order, category = "RECEPCION", imageBase64 = Convert.ToBase64String(png) })).Status);
        var jpeg = new byte[300]; jpeg[0] = 0xFF; jpeg[1] = 0xD8; jpeg[299] = 7;
        var photo = NewId();
        Assert.Equal(HttpStatusCode.OK, (await server.Query(phone, new { action = "addPhoto", requestId = photo, orderId = order, category = "RECEPCION", imageBase64 = Convert.ToBase64String(jpeg) })).Status);
        var read = await server.Query(phone, new { action = "getPhoto", photoId = photo });
        Assert.Equal(jpeg, Convert.FromBase64String(read.Body.GetProperty("jpegBase64").GetString()!));
    }
}
