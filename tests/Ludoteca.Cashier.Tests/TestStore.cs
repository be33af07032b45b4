using Ludoteca.Cashier.Data;

namespace Ludoteca.Cashier.Tests;

internal static class TestStore
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ludoteca-cashier-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// A fresh local database holding the QA catalog, as after a first sync.
    /// </summary>
    public static LocalStore WithCatalog()
    {
        var store = new LocalStore(Path.Combine(NewFolder(), "cashier.sqlite"));
        store.ReplaceCatalog(SelfTest.Catalog());
        return store;
    }
}
