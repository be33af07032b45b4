using Ludoteca.Cashier.Data;

// The tests that open windows share Mono's one WinForms thread state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
