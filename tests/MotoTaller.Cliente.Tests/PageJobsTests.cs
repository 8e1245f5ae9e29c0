/*
 * Drives the page's database jobs through the shared desktop fixture. Each job is an anonymous
 * object whose action field picks the job, and each reply is read back as JSON. Helpers chain a
 * customer, a motorcycle and a work order, each step feeding the id returned by the one before.
 * Each test then walks one workflow: order lifecycle, stock, purchasing, payments, cash register,
 * quotes, counter sales, settings, reports, photos and closed orders. Tests share one desktop and
 * its data, so they find their own rows by id, or compare counts taken before and after, rather
 * than assume an empty database.
 */
using System.Text.Json;

namespace MotoTaller.Cliente.Tests;

/// <summary>The database jobs the page runs, each through MainWindow's message handler.</summary>
[Collection("desktop")]
public sealed class PageJobsTests
{
    readonly Desktop desktop;
    /// <summary>
    /// xUnit builds a new instance of this class for each test but reuses the collection's desktop,
    /// so CloseDialogs runs on that shared desktop before every test.
    /// </summary>
    public PageJobsTests(Desktop desktop) { this.desktop = desktop; desktop.CloseDialogs(); }

    /// <summary>
    /// The &amp;&amp; short-circuit means a reply that is not an object counts as failure without
    /// calling GetProperty; an object reply must carry ok, or GetProperty throws.
    /// </summary>
    static bool Ok(JsonElement reply) => reply.ValueKind == JsonValueKind.Object && reply.GetProperty("ok").GetBoolean();
    /// <summary>
    /// Most list jobs answer under data, while others use rows, items, quotations, events or
    /// movements, hence the key parameter.
    /// </summary>
    static IEnumerable<JsonElement> Rows(JsonElement reply, string key = "data") => reply.GetProperty(key).EnumerateArray();

    /// <summary>
    /// Returns the new motorcycle's id, which the caller passes on as motorcycleId. The default
    /// owner name is reused by the lifecycle test as the authorizer and the person the order is
    /// delivered to.
    /// </summary>
    string NewMotorcycle(string owner = "Cliente Prueba")
    {
        var customer = desktop.Created(new { action = "addCustomer", name = owner, phone = "5512345678" });
        return desktop.Created(new { action = "addMotorcycle", customerId = customer, brand = "Honda", model = "CB190", plate = "ABC12" });
    }

    /// <summary>
    /// Each order starts from a new customer and motorcycle, and its conditionNotes value is read
    /// back by the lifecycle test.
    /// </summary>
    string NewOrder() => desktop.Created(new { action = "addOrder", motorcycleId = NewMotorcycle(), description = "Ruido en el motor al acelerar", mileage = 12000, fuel = "MEDIO", conditionNotes = "Rayón en el tanque", accessories = "Casco", keysReceived = "1 llave" });

    /// <summary>
    /// The random six-character suffix keeps part names distinct across tests sharing the desktop;
    /// stock and price in cents come from the caller.
    /// </summary>
    string NewPart(int stock, long priceCents) => desktop.Created(new { action = "addPart", name = "Bujía " + Guid.NewGuid().ToString("N").Substring(0, 6), sku = "", stock, priceCents });

    [Fact]
    public void CustomersAndMotorcyclesAreAddedUpdatedAndListed()
    {
        // An update replaces both name and phone, and the customer list then shows the new name
        // under the same id.
        var customer = desktop.Created(new { action = "addCustomer", name = "María López", phone = "5511112222" });
        Assert.True(Ok(desktop.Send(new { action = "updateCustomer", id = customer, name = "María López Ruiz", phone = "5533334444" })));
        Assert.Contains(Rows(desktop.Send(new { action = "listCustomers" })), c => c.GetProperty("Id").GetString() == customer && c.GetProperty("Name").GetString() == "María López Ruiz");
        // A motorcycle can be created with an empty plate and given one later through
        // updateMotorcycle.
        var moto = desktop.Created(new { action = "addMotorcycle", customerId = customer, brand = "Yamaha", model = "FZ", plate = "" });
        Assert.True(Ok(desktop.Send(new { action = "updateMotorcycle", id = moto, customerId = customer, brand = "Yamaha", model = "FZ 2.0", plate = "XYZ9" })));
        var listed = Rows(desktop.Send(new { action = "listMotorcycles" })).Single(m => m.GetProperty("Id").GetString() == moto);
        Assert.Equal("FZ 2.0", listed.GetProperty("Model").GetString());
        // The Owner column follows the customer's current name, so the earlier rename shows here.
        Assert.Equal("María López Ruiz", listed.GetProperty("Owner").GetString());
    }

    [Fact]
    public void WorkOrderGoesFromIntakeThroughAuthorizationToDelivery()
    {
        var order = NewOrder();
        var lifecycle = desktop.Send(new { action = "getOrderLifecycle", orderId = order });
        Assert.Equal("Rayón en el tanque", lifecycle.GetProperty("conditionNotes").GetString());
        // The order is not authorized yet, so the move to EN_REPARACION is refused; the move to
        // LISTA further down succeeds once authorizeRepair has been recorded.
        Assert.False(Ok(desktop.Send(new { action = "setOrderStatus", orderId = order, status = "EN_REPARACION" })));
        Assert.True(Ok(desktop.Send(new { action = "authorizeRepair", orderId = order, authorizedBy = "Cliente Prueba", authorizationChannel = "WHATSAPP" })));
        Assert.True(Ok(desktop.Send(new { action = "addOrderNote", orderId = order, kind = "DIAGNOSTICO", note = "Cadena floja" })));
        Assert.Contains(Rows(desktop.Send(new { action = "listOrderNotes" })), n => n.GetProperty("OrderId").GetString() == order);
        Assert.True(Ok(desktop.Send(new { action = "setOrderStatus", orderId = order, status = "LISTA" })));
        Assert.True(Ok(desktop.Send(new { action = "addLabor", orderId = order, description = "Ajuste de cadena", amountCents = 20000 })));
        // The order has 20000 cents of labor and nothing paid, so delivery is refused with a
        // pending-balance error. Paying exactly 20000 by card clears the balance, and the delivery
        // is then recorded with deliveryAt.
        var refused = desktop.Send(new { action = "completeDelivery", orderId = order, deliveredTo = "Cliente Prueba" });
        Assert.Contains("saldo pendiente", refused.GetProperty("error").GetString());
        Assert.True(Ok(desktop.Send(new { action = "addPayment", orderId = order, amountCents = 20000, method = "TARJETA" })));
        Assert.True(Ok(desktop.Send(new { action = "completeDelivery", orderId = order, deliveredTo = "Cliente Prueba" })));
        Assert.NotNull(desktop.Send(new { action = "getOrderLifecycle", orderId = order }).GetProperty("deliveryAt").GetString());
        var timeline = desktop.Send(new { action = "getRepairTimeline", orderId = order });
        Assert.Equal("ENTREGADA", timeline.GetProperty("orderStatus").GetString());
        var categories = Rows(timeline, "events").Select(e => e.GetProperty("category").GetString()).ToList();
        // Subset takes the timeline's categories as the superset, so every listed category must
        // appear among the events, whatever else the timeline holds.
        Assert.Subset(new HashSet<string?>(categories), new HashSet<string?> { "RECEPCION", "INSPECCION", "AUTORIZACION", "NOTA_DIAGNOSTICO", "ESTADO", "MANO_OBRA", "PAGO", "ENTREGA" });
    }

    [Fact]
    public void PartsArePricedUsedOnOrdersAndAdjustedWithMovements()
    {
        var part = NewPart(5, 8000);
        // The sale price goes from 8000 to 9000 before the part is used, and the applied total of
        // 2 × 9000 = 18000 shows the new price is the one charged.
        Assert.True(Ok(desktop.Send(new { action = "updatePartSalePrice", partId = part, priceCents = 9000 })));
        var order = NewOrder();
        Assert.True(Ok(desktop.Send(new { action = "usePart", orderId = order, partId = part, quantity = 2 })));
        // Stock trace: 5 minus 2 used leaves 3; using 4 more is refused, adding 10 gives 13, and
        // subtracting 14 would drop below zero and is refused, so the list shows 13.
        Assert.False(Ok(desktop.Send(new { action = "usePart", orderId = order, partId = part, quantity = 4 })));
        Assert.True(Ok(desktop.Send(new { action = "adjustStock", partId = part, delta = 10, reason = "ENTRADA", notes = "Compra" })));
        Assert.False(Ok(desktop.Send(new { action = "adjustStock", partId = part, delta = -14, reason = "AJUSTE" })));
        Assert.Equal(13, Rows(desktop.Send(new { action = "listParts" })).Single(p => p.GetProperty("Id").GetString() == part).GetProperty("Stock").GetInt32());
        // The stock movement list answers under movements, with the entry's quantity and reason
        // recorded as sent.
        Assert.Contains(desktop.Send(new { action = "listStockMovements" }).GetProperty("movements").EnumerateArray(), m => m.GetProperty("quantity").GetInt32() == 10 && m.GetProperty("reason").GetString() == "ENTRADA");
        var applied = Rows(desktop.Send(new { action = "listAppliedParts" })).Single(a => a.GetProperty("Order").GetString() == order);
        Assert.Equal(18000, applied.GetProperty("Total").GetInt64());
    }

    [Fact]
    public void SuppliersAndPurchasingAreRecordedAndReported()
    {
        var supplier = desktop.Created(new { action = "addSupplier", name = "Refacciones del Norte", phone = "8180001111" });
        // The supplier list answers under rows with a lower-case id, unlike the data/Id shape of
        // the customer list.
        Assert.Contains(Rows(desktop.Send(new { action = "listSuppliers" }), "rows"), s => s.GetProperty("id").GetString() == supplier);
        // registerPartComplete creates the part with its supplier, cost, minimum stock and price
        // in one call and returns partId; the random sku suffix keeps SKUs distinct on the shared
        // data.
        var registered = desktop.Send(new { action = "registerPartComplete", name = "Kit de arrastre", sku = "KIT-" + Guid.NewGuid().ToString("N").Substring(0, 6), stock = 3, costCents = 40000, minimumStock = 2, priceCents = 65000, supplierId = supplier });
        var part = registered.GetProperty("partId").GetString();
        Assert.True(Ok(desktop.Send(new { action = "savePartPurchasing", partId = part, supplierId = supplier, costCents = 42000, minimumStock = 4, priceCents = 70000 })));
        // The report row is found by searching its raw JSON for the part id, and it must show the
        // cost and supplier set later by savePartPurchasing.
        var report = Rows(desktop.Send(new { action = "partPurchasingReport" }), "rows").Single(r => r.GetRawText().Contains(part!));
        Assert.Contains("42000", report.GetRawText());
        Assert.Contains("Refacciones del Norte", report.GetRawText());
    }

    [Fact]
    public void PaymentsGiveChangeOnlyInCashAndCostsAddUp()
    {
        var order = NewOrder();
        var part = NewPart(3, 15000);
        Assert.True(Ok(desktop.Send(new { action = "usePart", orderId = order, partId = part, quantity = 1 })));
        Assert.True(Ok(desktop.Send(new { action = "addLabor", orderId = order, description = "Cambio de bujía", amountCents = 10000 })));
        // The order costs 15000 for the part plus 10000 in labor, 25000 in all; paying 30000 by
        // card is refused because only cash may exceed the balance.
        Assert.Contains("cambio solo aplica a efectivo", desktop.Send(new { action = "addPayment", orderId = order, amountCents = 30000, method = "TARJETA" }).GetProperty("error").GetString());
        var cash = desktop.Send(new { action = "addPayment", orderId = order, amountCents = 30000, method = "EFECTIVO" });
        // In cash the same 30000 applies 25000 and returns 5000 in change, which leaves the order
        // cost row with a zero balance.
        Assert.Equal(25000, cash.GetProperty("applied").GetInt64());
        Assert.Equal(5000, cash.GetProperty("change").GetInt64());
        var costs = Rows(desktop.Send(new { action = "listOrderCosts" })).Single(c => c.GetProperty("OrderId").GetString() == order);
        Assert.Equal(25000, costs.GetProperty("OrderCost").GetInt64());
        Assert.Equal(0, costs.GetProperty("Balance").GetInt64());
        Assert.Contains(Rows(desktop.Send(new { action = "listOrderLabor" }), "rows"), l => l.GetProperty("orderId").GetString() == order);
    }

    [Fact]
    public void CashRegisterOpensTakesExpensesClosesAndKeepsHistory()
    {
        // An expense needs an open session, so this one is refused; openCash then succeeds, and a
        // second open while the session runs is refused.
        Assert.False(Ok(desktop.Send(new { action = "cashExpense", amountCents = 1000, description = "Sin caja" })));
        Assert.True(Ok(desktop.Send(new { action = "openCash", openingCents = 50000 })));
        Assert.False(Ok(desktop.Send(new { action = "openCash", openingCents = 100 })));
        var order = NewOrder();
        desktop.Send(new { action = "addLabor", orderId = order, description = "Servicio", amountCents = 12000 });
        desktop.Send(new { action = "addPayment", orderId = order, amountCents = 12000, method = "EFECTIVO" });
        Assert.True(Ok(desktop.Send(new { action = "cashExpense", amountCents = 3000, description = "Gasolina" })));
        var summary = desktop.Send(new { action = "cashSummary" });
        // Expected cash is the 50000 opening plus the 12000 cash payment minus the 3000 expense,
        // 59000. The labor and payment replies go unchecked because this total depends on both.
        Assert.Equal(59000, summary.GetProperty("expected").GetInt64());
        var session = summary.GetProperty("session").GetString();
        // Counting 58000 at close records 58000 − 59000 = −1000, and the history row is found by
        // the session id read before closing.
        Assert.True(Ok(desktop.Send(new { action = "closeCash", actualCents = 58000, notes = "Faltante" })));
        var closed = Rows(desktop.Send(new { action = "cashHistory" }), "rows").Single(r => r.GetProperty("id").GetString() == session);
        Assert.Equal(-1000, closed.GetProperty("differenceCents").GetInt64());
    }

    [Fact]
    public void QuotesAreCreatedListedAndRead()
    {
        var created = desktop.Send(new { action = "createQuote", customer = "Luis Pérez", phone = "(55) 1234-5678", motorcycle = "Italika", items = new object[] { new { description = "Balatas", quantity = 2, unitPriceCents = 25000 }, new { description = "Mano de obra", quantity = 1, unitPriceCents = 30000 } } });
        // Total is 2 × 25000 + 1 × 30000 = 80000 cents.
        Assert.Equal(80000, created.GetProperty("totalCents").GetInt64());
        var id = created.GetProperty("id").GetString();
        Assert.Contains(Rows(desktop.Send(new { action = "listQuotes" }), "quotations"), q => q.GetProperty("id").GetString() == id);
        var quote = desktop.Send(new { action = "getQuote", id }).GetProperty("quotation");
        // The phone entered with parentheses, a space and a dash is read back as digits only.
        Assert.Equal("5512345678", quote.GetProperty("phone").GetString());
        Assert.Equal(2, quote.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public void CounterSaleChecksStockAndGivesChange()
    {
        var part = NewPart(2, 12000);
        // Three units are asked for with only two in stock, so the sale fails however much cash is
        // offered.
        Assert.False(Ok(desktop.Send(new { action = "createPosSale", method = "EFECTIVO", customer = "Mostrador", cashReceivedCents = 100000, items = new[] { new { partId = part, quantity = 3 } } })));
        var sale = desktop.Send(new { action = "createPosSale", method = "EFECTIVO", customer = "Mostrador", cashReceivedCents = 30000, items = new[] { new { partId = part, quantity = 2 } } });
        // Two units at 12000 cost 24000, so 30000 received gives 6000 in change and leaves the
        // stock at 0.
        Assert.Equal(6000, sale.GetProperty("change").GetInt64());
        Assert.Equal(0, Rows(desktop.Send(new { action = "listParts" })).Single(p => p.GetProperty("Id").GetString() == part).GetProperty("Stock").GetInt32());
        var read = desktop.Send(new { action = "getPosSale", saleId = sale.GetProperty("saleId").GetString() }).GetProperty("sale");
        Assert.Equal(24000, read.GetProperty("total").GetInt64());
        // The sale list answers under items and is matched by the folio returned at creation.
        Assert.Contains(Rows(desktop.Send(new { action = "listPosSales" }), "items"), s => s.GetProperty("folio").GetString() == sale.GetProperty("folio").GetString());
    }

    [Fact]
    public void SettingsAndWorkshopProfileAreSaved()
    {
        Assert.True(Ok(desktop.Send(new { action = "saveWorkshopProfile", name = "Motos Hernández", phone = "5550001111", address = "Av. Central 10", owner = "Jorge Hernández", email = "taller@example.com" })));
        Assert.True(Ok(desktop.Send(new { action = "saveSetting", key = "defaultProductMarkupPercent", value = "35" })));
        // workshopName is refused as a plain setting, yet listSettings returns it with the value
        // saved through the workshop profile.
        Assert.False(Ok(desktop.Send(new { action = "saveSetting", key = "workshopName", value = "1" })));
        // ToDictionary throws on a repeated Key, so listSettings has to return each key once.
        var settings = Rows(desktop.Send(new { action = "listSettings" })).ToDictionary(s => s.GetProperty("Key").GetString()!, s => s.GetProperty("Value").GetString());
        Assert.Equal("Motos Hernández", settings["workshopName"]);
        Assert.Equal("35", settings["defaultProductMarkupPercent"]);
    }

    [Fact]
    public void ReportsCountTheWorkshop()
    {
        // Counts are taken relative to the value before the new order, since other tests add
        // orders to the same database; stats and workshopReport must both rise by one.
        var before = desktop.Send(new { action = "stats" }).GetProperty("orders").GetInt64();
        NewOrder();
        Assert.Equal(before + 1, desktop.Send(new { action = "stats" }).GetProperty("orders").GetInt64());
        Assert.Equal(before + 1, desktop.Send(new { action = "workshopReport" }).GetProperty("report").GetProperty("totalOrders").GetInt64());
        // The range uses today's UTC date and must hold the new order, whose RECIBIDA status
        // appears in the filtered rows; a range whose end precedes its start is refused.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var filtered = desktop.Send(new { action = "filteredReport", from = today, to = today });
        Assert.Contains(Rows(filtered.GetProperty("report"), "rows"), r => r.GetProperty("status").GetString() == "RECIBIDA");
        Assert.False(Ok(desktop.Send(new { action = "filteredReport", from = today, to = "2000-01-01" })));
        // The reply to the supplier registration goes unchecked; what matters is the audit row
        // whose details read Proveedor registrado.
        desktop.Send(new { action = "addSupplier", name = "Proveedor Auditado", phone = "" });
        Assert.Contains(Rows(desktop.Send(new { action = "adminAudit" }), "rows"), r => r.GetProperty("details").GetString() == "Proveedor registrado");
    }

    [Fact]
    public void APhonesPhotoIsListedAndReadFromThePage()
    {
        var order = NewOrder();
        // The 400-byte buffer starts with the JPEG start-of-image marker and ends in a nonzero
        // byte, so a truncated read-back would not compare equal.
        var jpeg = new byte[400]; jpeg[0] = 0xFF; jpeg[1] = 0xD8; jpeg[399] = 42;
        var photo = Guid.NewGuid().ToString();
        // The photo enters through WorkshopDb's mobile create path rather than the page, and its
        // requestId becomes the id that the page lists and reads.
        new WorkshopDb().ExecuteMobileCreate(JsonSerializer.Serialize(new { action = "addPhoto", requestId = photo, orderId = order, category = "RECEPCION", note = "Frente", imageBase64 = Convert.ToBase64String(jpeg) }));
        Assert.Contains(Rows(desktop.Send(new { action = "listPhotos" }), "rows"), p => p.GetProperty("id").GetString() == photo && p.GetProperty("orderId").GetString() == order);
        Assert.Equal(jpeg, Convert.FromBase64String(desktop.Send(new { action = "getPhoto", photoId = photo }).GetProperty("jpegBase64").GetString()!));
    }

    [Fact]
    public void ClosedOrdersRefuseStatusAndMoneyChanges()
    {
        var order = NewOrder();
        var part = NewPart(5, 1000);
        // ENTREGADA cannot be set as a plain status; the error points to the job that completes
        // delivery.
        Assert.Contains("Finalizar entrega", desktop.Send(new { action = "setOrderStatus", orderId = order, status = "ENTREGADA" }).GetProperty("error").GetString());
        // Once the order is cancelled, further status changes, labor, part use and authorization
        // are all refused.
        Assert.True(Ok(desktop.Send(new { action = "setOrderStatus", orderId = order, status = "CANCELADA" })));
        Assert.False(Ok(desktop.Send(new { action = "setOrderStatus", orderId = order, status = "RECIBIDA" })));
        Assert.False(Ok(desktop.Send(new { action = "addLabor", orderId = order, description = "Tarde", amountCents = 100 })));
        Assert.False(Ok(desktop.Send(new { action = "usePart", orderId = order, partId = part, quantity = 1 })));
        Assert.False(Ok(desktop.Send(new { action = "authorizeRepair", orderId = order, authorizedBy = "Nadie", authorizationChannel = "OTRO" })));
        // The refused usePart did not touch stock, which stays at its starting 5 units.
        Assert.Equal(5, Rows(desktop.Send(new { action = "listParts" })).Single(p => p.GetProperty("Id").GetString() == part).GetProperty("Stock").GetInt32());
    }
}
