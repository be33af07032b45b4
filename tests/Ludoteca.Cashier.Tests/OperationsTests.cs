/*
 * Checks the cashier's local operations against a fresh database loaded with the QA catalog:
 * pricing and settling exits, recharging minutes and loyalty rewards, daycare charges, the
 * register's open-and-close cycle and product sales. Each test builds its own store through
 * TestStore.WithCatalog and disposes it, so no state carries from one test to the next.
 */
namespace Ludoteca.Cashier.Tests;

public sealed class OperationsTests
{
    [Fact]
    public void ExitPricesExtraTimeByTiersDebitsTheFamilyAndRefusesTwoFamilies()
    {
        using var store = TestStore.WithCatalog();
        store.OpenCash(0);
        // Entry calls return one visit id per child, and Single() asserts that exactly one came
        // back; child 20 enters with "saldo" and child 21 with "salida".
        var balance = store.AddRegisteredEntry(10, [20], "Papá", "saldo").Single();
        var billed = store.AddRegisteredEntry(10, [21], "Papá", "salida").Single();
        // The entry time is read back so the quotes below use exact offsets from it instead of the
        // clock.
        var entered = store.ActiveVisits().Single(visit => visit.LocalId == balance).EnteredAt;
        // 120 balance minutes and 10 of tolerance: nothing is billed at minute 125; at minute 200
        // the 80 extra minutes are 60 at 2.00 and 20 at 1.50.
        Assert.Equal(0, store.QuoteExit([balance], entered.AddMinutes(125)).Total);
        Assert.Equal(150, store.QuoteExit([balance], entered.AddMinutes(200)).Total);
        // A second family is registered so that its visit can be mixed with family 10's in one
        // exit.
        var family = store.RegisterFamily("Otra", "Familia", "4439990000", ["Niña"]);
        var other = store.AddRegisteredEntry(family, [store.Children(family).Single().Id], "Tía", "salida").Single();
        // Quoting visits that belong to two different families in one exit is refused with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => store.QuoteExit([balance, other]));

        // Both of family 10's visits leave in one exit; the assertions then check the family's
        // balance, the register's expected cash and which visits remain active.
        store.Exit([balance, billed], "Papá", "efectivo", 10);
        Assert.Equal(119, store.Clients().Single(client => client.Id == 10).AvailableMinutes);
        Assert.Equal(2, store.CashExpected());
        // Only the other family's visit is still active.
        Assert.Equal([other], store.ActiveVisits().Select(visit => visit.LocalId));
    }

    [Fact]
    public void AQueuedExitOfAServerVisitOutlivesACatalogSync()
    {
        using var store = TestStore.WithCatalog();
        var catalog = SelfTest.Catalog();
        // The catalog lists visit 7 as active on the server, so after the first replace it appears
        // as a local active visit.
        catalog.ActiveVisits = [new() { Id = 7, BranchId = 1, BranchName = "Sucursal QA", ClientId = 10, ChildId = 20, ChildName = "José QA", Guardian = "Papá", EnteredAtUtc = DateTimeOffset.UtcNow, AssignedMinutes = 60, ToleranceMinutes = 10 }];
        store.ReplaceCatalog(catalog);
        // The exit is recorded locally while the server still reports the visit as active.
        store.Exit([store.ActiveVisits().Single().LocalId], "Papá", "efectivo", 0);
        // Replacing the catalog again with the same active visit must not bring it back, so the
        // queued exit outlasts the synced list.
        store.ReplaceCatalog(catalog);
        Assert.Empty(store.ActiveVisits());
    }

    [Fact]
    public void TopUpCreditsMinutesAndTheFifthRechargeGivesThirty()
    {
        using var store = TestStore.WithCatalog();
        store.OpenCash(0);
        var package = new Dictionary<int, int> { [100] = 1 };
        // Product 100 is bought once by card with no cash tendered, which leaves family 10 at 150
        // minutes.
        store.RechargePackages(10, null, package, "tarjeta", null);
        Assert.Equal(150, store.Clients().Single(client => client.Id == 10).AvailableMinutes);
        store.RechargePackages(10, null, package, "tarjeta", null);
        store.RechargePackages(10, null, package, "tarjeta", null);
        var family = store.Clients().Single(client => client.Id == 10);
        // After three purchases the family has 240 minutes, its loyalty progress is back at 0 and
        // one reward has been granted; the newest receipt carries the reward line.
        Assert.Equal((240, 0, 1), (family.AvailableMinutes, family.LoyaltyProgress, family.LoyaltyRewards));
        Assert.Contains("GANASTE 30 MINUTOS", store.TodaysReceipts().First().Body);

        // "+ Tiempo" on a walk-in card: the dialog names no family, so the visit is recharged alone.
        var walkIn = store.AddQuickEntry("Ana", "4435550101", [("Luis", 100, false)], "tarjeta", null).Single();
        // The dialog is built on the walk-in visit, and its ClientId is the family passed to the
        // recharge.
        using var dialog = new PackageDialog(store, store.ActiveVisits().Single());
        store.RechargePackages(dialog.ClientId, walkIn, package, "efectivo", 65);
        // The minutes went to the walk-in visit, which now has 60 assigned, while family 10's
        // balance stays at 240.
        Assert.Equal(60, store.ActiveVisits().Single().AssignedMinutes);
        Assert.Equal(240, store.Clients().Single(client => client.Id == 10).AvailableMinutes);
    }

    [Fact]
    public void DaycareIsChargedOnceAndSkipsVisitsThatHaveIt()
    {
        using var store = TestStore.WithCatalog();
        store.OpenCash(0);
        // Two children enter on the balance, and daycare for child 20 is bought at entry for 45 in
        // cash.
        var visits = store.AddRegisteredEntry(10, [20, 21], "Papá", "saldo", [20], "efectivo", 45);
        // Asking for daycare on both visits charges only child 21's, because child 20 already has
        // it.
        store.AddDaycare(visits, "efectivo", 45);
        // With the register opened at 0, the two daycare charges of 45 each give 90 in expected
        // cash.
        Assert.Equal(90, store.CashExpected());
        Assert.All(store.ActiveVisits(), visit => Assert.True(visit.Daycare));
        // Once every listed visit has daycare, another request is refused.
        Assert.Throws<InvalidOperationException>(() => store.AddDaycare(visits, "efectivo", 45));
    }

    [Fact]
    public void RegisterOpensTakesACashOutAndClosesWithItsDifference()
    {
        using var store = TestStore.WithCatalog();
        store.OpenCash(500);
        // A register that is already open cannot be opened again.
        Assert.Throws<InvalidOperationException>(() => store.OpenCash(100));
        store.AddExpense("Retiro", "Garrafones de agua", 120, "F-1");
        // A card sale adds nothing to the cash drawer.
        store.RecordSale(new Dictionary<int, int> { [200] = 1 }, null, "tarjeta", null);
        // Expected cash is the 500 opening minus the 120 withdrawn, which is 380; counting 375
        // leaves a difference of -5.
        Assert.Equal((380m, -5m), store.CloseCash(375, "Faltan cinco"));
        Assert.False(store.CashOpen());
    }

    [Fact]
    public void SaleLowersStockRefusesTooLittleCashAndListsTodaysTickets()
    {
        using var store = TestStore.WithCatalog();
        store.OpenCash(0);
        var items = new Dictionary<int, int> { [200] = 2 };
        // Thirty in cash does not cover two units of product 200, so the sale is refused.
        Assert.Throws<InvalidOperationException>(() => store.RecordSale(items, null, "efectivo", 30));
        // Paid with 50 for client 10, the sale takes stock from 10 to 8, and the drawer opened at
        // 0 expects 40, which is the sale total and not the 50 handed over.
        store.RecordSale(items, 10, "efectivo", 50);
        Assert.Equal(8, store.Products().Single().Stock);
        Assert.Equal(40, store.CashExpected());
        // Receipts are listed newest first: the sale, then the opening.
        Assert.Equal(["venta", "apertura"], store.TodaysReceipts().Select(receipt => receipt.Type));
    }
}
