/*
 * xUnit checks of the entry, family registration and search rules on a store built by
 * TestStore.WithCatalog. The expected numbers match the SelfTest catalog: family 10 with 120
 * minutes and children 20 and 21, package 100 at 65 for 30 minutes, and daycare at 45.
 */
namespace Ludoteca.Cashier.Tests;

public sealed class EntryTests
{
    [Fact]
    public void RegisteredEntrySplitsTheBalanceChargesDaycareAndRefusesAChildInside()
    {
        using var store = TestStore.WithCatalog();
        store.OpenCash(100);
        // The family's 120 minutes are split over two children, giving 60 each. Cash expected is
        // the 100 opening plus 45 for child 20's daycare, which is 145, paid with 50 received.
        store.AddRegisteredEntry(10, [20, 21], "Abuela", "saldo", [20], "efectivo", 50);
        var visits = store.ActiveVisits();
        Assert.All(visits, visit => Assert.Equal(60, visit.AssignedMinutes));
        Assert.True(visits.Single(visit => visit.ChildId == 20).Daycare);
        Assert.False(visits.Single(visit => visit.ChildId == 21).Daycare);
        Assert.Equal(145, store.CashExpected());
        // Child 21 is still inside from the entry above, so a second entry for it is refused.
        var error = Assert.Throws<InvalidOperationException>(() => store.AddRegisteredEntry(10, [21], "Abuela", "saldo"));
        Assert.Contains("ya está en Sucursal QA", error.Message);
    }

    [Fact]
    public void QuickEntryChargesPackagesAndDaycareAndRefusesAPhoneInside()
    {
        using var store = TestStore.WithCatalog();
        store.OpenCash(0);
        // Two packages at 65 plus one daycare at 45 give 175, and the register opened at 0.
        store.AddQuickEntry("Ana", "443 555 0101", [("Luis", 100, true), ("Eva", 100, false)], "efectivo", 200);
        Assert.Equal(175, store.CashExpected());
        Assert.All(store.ActiveVisits(), visit => Assert.True(visit.QuickEntry && visit.AssignedMinutes == 30 && visit.ClientId is null));
        // The same phone with different spacing is expected to be refused, because a visit with
        // that phone is still active.
        Assert.Throws<InvalidOperationException>(() => store.AddQuickEntry("Ana", "4435550101", [("Leo", 100, false)], "tarjeta", null));
    }

    [Fact]
    public void NewFamilyGetsTemporaryIdsAndAKnownPhoneIsRefused()
    {
        using var store = TestStore.WithCatalog();
        var family = store.RegisterFamily("María", "Prueba", "443-123-4567", ["Sofía", "Luis"]);
        // Temporary ids are negative and count down. The first family gets -1 and its children -1
        // and -2, the next family gets -2, and each family adds one pending operation.
        Assert.Equal(-1, family);
        Assert.Equal([-2, -1], store.Children(family).Select(child => child.Id).OrderBy(id => id));
        Assert.Equal(-2, store.RegisterFamily("Otra", "Familia", "4437654321", ["Niña"]));
        Assert.Equal(2, store.PendingCount());
        // "443 000 0010" is expected to match the seeded family's phone 4430000010, so the family
        // is refused.
        Assert.Throws<InvalidOperationException>(() => store.RegisterFamily("Copia", "QA", "443 000 0010", ["Niño"]));
    }

    [Fact]
    public void SearchIgnoresAccentsAndShowsWhereAChildIs()
    {
        using var store = TestStore.WithCatalog();
        // No register is opened here; a balance-mode entry with no daycare is expected to pass
        // without one.
        store.AddRegisteredEntry(10, [20], "Papá", "saldo");
        // "jose" is expected to find "José", so the search ignores both accents and case.
        var child = Assert.Single(EntrySearch.Children(store.Clients(), store.Children(), store.ActiveVisits(false), "jose"));
        Assert.Equal("José QA", child.Child);
        Assert.Equal("Dentro en Sucursal QA", child.Status);
        Assert.NotNull(child.ActiveVisitId);
        var family = Assert.Single(EntrySearch.Families(store.Clients(), store.Children(), store.ActiveVisits(false), "4430000010"));
        Assert.Equal("José QA en Sucursal QA", family.Status);
    }
}
