/*
 * Runs the offline-then-sync cycle against a local Python test server. Work done in LocalStore is
 * queued, ApiClient.SyncAsync pushes it, and the server ids and balances come back in the same
 * sync. The server runs as a child process on a free port and is killed when the test ends,
 * whatever the outcome.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ludoteca.Cashier.Data;
using Ludoteca.Cashier.Services;

namespace Ludoteca.Cashier.Tests;

/// <summary>
/// Drives LocalStore and ApiClient against the central-server stand-in, stubs/server.py.
/// </summary>
public sealed class StubServerTests
{
    [Fact]
    public async Task OfflineWorkSyncsWithTheStandIn()
    {
        // Binding to port 0 lets the OS pick a free port, and the listener is stopped at once so
        // the server can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "server.py"))) directory = directory.Parent!;
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(directory.FullName, "stubs", "server.py")}\" {port} clave-de-prueba")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        try
        {
            // Reading the first output line blocks until the server prints its banner, so no
            // request is sent before the server is up.
            Assert.StartsWith("Servidor de prueba", server.StandardOutput.ReadLine());
            using var store = new LocalStore(Path.Combine(TestStore.NewFolder(), "cashier.sqlite"));
            store.SaveConnection($"http://127.0.0.1:{port}", "clave-de-prueba");
            using var api = new ApiClient(store);
            // A first sync with nothing queued fills in the branch from the server.
            await api.SyncAsync();
            Assert.Equal("Ludoteca Centro", store.GetBranch()?.Name);

            // The family, the register opening, the recharge and the entry are all created locally
            // before the next sync.
            var family = store.RegisterFamily("Rosa", "Díaz", "4437770000", ["Iván"]);
            store.OpenCash(100);
            store.RechargePackages(family, null, new Dictionary<int, int> { [1] = 2 }, "efectivo", 200);
            var visit = store.AddRegisteredEntry(family, [store.Children(family).Single().Id], "Rosa", "saldo").Single();
            var result = await api.SyncAsync();
            // All four queued operations are accepted, and none is left pending or in conflict.
            Assert.Equal((4, 0, 0), (result.Processed, result.Pending, result.Conflicts));
            var client = store.Clients().Single(x => x.Phone == "4437770000");
            // After the sync the family carries the id assigned by the server, which is positive.
            Assert.True(client.Id > 0);
            Assert.Equal(60, client.AvailableMinutes);
            Assert.NotNull(store.ActiveVisits().Single(x => x.LocalId == visit).ServerId);

            // The exit is queued and then synced; afterwards the visit is gone and the balance has
            // dropped from 60 to 59 minutes.
            store.Exit([visit], "Rosa", "efectivo", 0);
            await api.SyncAsync();
            Assert.Empty(store.ActiveVisits());
            Assert.Equal(59, store.Clients().Single(x => x.Id == client.Id).AvailableMinutes);
            Assert.Equal(230, store.CashExpected());
        }
        finally { server.Kill(); }
    }
}
