using Ludoteca.Cashier.Data;
using Ludoteca.Cashier.Services;

namespace Ludoteca.Cashier;

internal static class Program
{
    /// <summary>
    /// "--visual-qa [folder]" and "--sync-test [folder]" run the self-checks; with no argument the
    /// cashier window starts on the default local database.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var folder = args.Length > 1 ? args[1] : null;
        if (args.FirstOrDefault() == "--sync-test")
        {
            folder ??= Path.Combine(Path.GetTempPath(), "ludoteca-cashier-sync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try { SyncTest.Run(folder).GetAwaiter().GetResult(); return 0; }
            catch (Exception error) { Console.Error.WriteLine("SYNC_TEST_RESULT=ERROR\n" + error); return 1; }
        }
        // Mono opens the display here, so the sync self-check above runs without one.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.FirstOrDefault() == "--visual-qa") return VisualQa.Run(folder);
        using var store = new LocalStore();
        using var api = new ApiClient(store);
        Application.Run(new MainForm(store, api));
        return 0;
    }
}
