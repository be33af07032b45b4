/*
 * Runs end-to-end checks of offline sales, offline family registration and later synchronization,
 * using an in-process HttpMessageHandler in place of a network. The handler and the test share one
 * catalog object, so a registration handled by the handler shows up in the next catalog download.
 * Each scenario writes through LocalStore, syncs through ApiClient, and then checks pending
 * counts, expected cash and the ids that come back. Run must be given a writable directory, since
 * each scenario creates its own SQLite file there. Check throws on the first expectation that
 * fails, so a full run prints SYNC_TEST_RESULT=OK only when every step passed.
 */
using System.Text.Json;
using Ludoteca.Cashier.Data;
using Ludoteca.Cashier.Services;

namespace Ludoteca.Cashier;

internal static class SyncTest
{
    /// <summary>
    /// Answers a POST as a batch of queued operations and any other request as a catalog download
    /// of the shared catalog instance.
    /// </summary>
    private sealed class FakeServer(CatalogEnvelope catalog) : HttpMessageHandler
    {
        /// <summary>
        /// When set, every request throws HttpRequestException before it is counted or read, which
        /// simulates a lost connection.
        /// </summary>
        public bool Fail;
        /// <summary>
        /// When set, each register_family operation gets estado "error" and leaves the catalog
        /// untouched, so the client has to hold back operations that depend on it.
        /// </summary>
        public bool RejectFamily;
        /// <summary>
        /// Counts upload batches that reached the handler, which lets tests show that repeated
        /// syncs do not resend work already applied.
        /// </summary>
        public int Posts;
        /// <summary>
        /// Runs on each non-POST request before the catalog is serialized, so a test can change
        /// local state in the middle of a download.
        /// </summary>
        public Action? OnCatalog;
        /// <summary>
        /// Keeps every operation type in arrival order, across all batches.
        /// </summary>
        public List<string> OperationTypes { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken token)
        {
            if (Fail) throw new HttpRequestException("QA sin conexión");
            if (request.Method == HttpMethod.Post)
            {
                Posts++;
                var payload = await request.Content!.ReadAsStringAsync(token);
                using var document = JsonDocument.Parse(payload);
                var results = new List<object>();
                // Writes one result per operation, in request order, each echoing its id so the
                // client can match answers to its queue.
                foreach (var operation in document.RootElement.GetProperty("operaciones").EnumerateArray())
                {
                    var type = operation.GetProperty("tipo").GetString() ?? "";
                    OperationTypes.Add(type);
                    if (type == "register_family" && RejectFamily)
                    {
                        results.Add(new
                        {
                            id = operation.GetProperty("id").GetString(),
                            estado = "error",
                            error = "Teléfono duplicado",
                            resultado = new { }
                        });
                        continue;
                    }

                    object result = new { };
                    if (type == "register_family")
                    {
                        var data = operation.GetProperty("carga");
                        // Pairs each local child id with a server id by position, so two children
                        // become 200 and 201.
                        var children = data.GetProperty("ninos").EnumerateArray()
                            .Select((x, index) => new
                            {
                                local_child_id = x.GetProperty("id").GetInt32(),
                                id = 200 + index
                            }).ToArray();
                        // Changes the shared catalog so the next download returns the family under
                        // id 99, replacing the client's temporary negative id.
                        catalog.Clients.Add(new ClientDto
                        {
                            Id = 99,
                            FirstName = data.GetProperty("nombre").GetString() ?? "",
                            LastName = data.GetProperty("apellido").GetString() ?? "",
                            Phone = data.GetProperty("telefono").GetString() ?? ""
                        });
                        foreach (var child in data.GetProperty("ninos").EnumerateArray()
                            .Select((x, index) => new
                            {
                                id = 200 + index,
                                name = x.GetProperty("nombre").GetString() ?? ""
                            }))
                            catalog.Children.Add(new ChildDto
                            {
                                Id = child.id,
                                ClientId = 99,
                                FirstName = child.name
                            });
                        result = new
                        {
                            local_client_id = data.GetProperty("cliente_id").GetInt32(),
                            cliente_id = 99,
                            ninos = children
                        };
                    }
                    if (type == "recharge_packages")
                    {
                        // Adds 30 minutes only once family 99 exists, matching the 30 minutes the
                        // local recharge already credited.
                        if (catalog.Clients.Any(x => x.Id == 99))
                            catalog.Clients.Single(x => x.Id == 99).AvailableMinutes += 30;
                    }
                    results.Add(new
                    {
                        id = operation.GetProperty("id").GetString(),
                        estado = "procesada",
                        resultado = result
                    });
                }
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(new
                    {
                        ok = true,
                        operaciones = results
                    }), System.Text.Encoding.UTF8, "application/json")
                };
            }
            // The callback runs before serialization, so anything it records locally is not yet in
            // the returned catalog.
            OnCatalog?.Invoke();
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent(JsonSerializer.Serialize(new
                {
                    ok = true,
                    catalogo = catalog
                }), System.Text.Encoding.UTF8, "application/json")
            };
        }
    }

    public static async Task Run(string directory)
    {
        // The offline-family scenario runs first and uses its own database files.
        await TestNewFamilyOffline(directory);

        using var store = new LocalStore(Path.Combine(directory, "sync.sqlite"));
        // The .invalid host never resolves, but the handler catches every request first.
        store.SaveConnection("https://qa.invalid", "ludo_" + new string('a', 64));
        var catalog = SelfTest.Catalog();
        catalog.Cash = new()
        {
            Id = 42,
            OpeningAmount = 100,
            ExpectedCash = 350,
            OpenedAt = DateTimeOffset.UtcNow.AddHours(-1).ToString("O")
        };
        store.ReplaceCatalog(catalog);
        Check(store.CashExpected() == 350, "caja incluye movimientos web");

        // The handler holds the same catalog object, so later edits to catalog.Cash change what
        // the next download reports.
        using var handler = new FakeServer(catalog);
        using var api = new ApiClient(store, handler);
        // A cash sale of 20 raises expected cash from 350 to 370.
        store.RecordSale(new Dictionary<int, int> { [200] = 1 }, null, "efectivo", 20);
        Check(store.CashExpected() == 370, "caja suma movimiento local al total web");
        handler.Fail = true;
        try
        {
            await api.SyncAsync();
            // Reached only if SyncAsync finished without letting the connection error through.
            throw new Exception("Debio fallar la conexion");
        }
        catch (HttpRequestException) { }
        Check(store.PendingCount() == 1 && store.CashExpected() == 370, "desconexion conserva movimiento y efectivo");
        handler.Fail = false;
        // The server total now includes the uploaded sale, so after download the local figure must
        // stay at 370 and not count the 20 twice (390).
        catalog.Cash.ExpectedCash = 370;
        await api.SyncAsync();
        Check(store.PendingCount() == 0 && store.CashExpected() == 370, "reconexion sincroniza sin duplicar dinero");
        // The callback clears itself, so it fires on one download only. The sale it records lands
        // after the upload and must stay pending on top of the server total: 370 + 20 = 390.
        handler.OnCatalog = () =>
        {
            handler.OnCatalog = null;
            store.RecordSale(new Dictionary<int, int> { [200] = 1 }, null, "efectivo", 20);
        };
        await api.SyncAsync();
        Check(store.PendingCount() == 1 && store.CashExpected() == 390, "descarga no pisa una venta creada durante sincronizacion");
        catalog.Cash.ExpectedCash = 390;
        // The first call uploads the second sale. The second call must find nothing pending, so
        // Posts stops at two.
        await api.SyncAsync();
        await api.SyncAsync();
        Check(handler.Posts == 2 && store.PendingCount() == 0 && store.CashExpected() == 390,
            "sincronizar repetidamente no reenvia ventas aplicadas");
        Console.WriteLine("SYNC_TEST_RESULT=OK");
    }

    private static async Task TestNewFamilyOffline(string directory)
    {
        using var store = new LocalStore(Path.Combine(directory, "new-family.sqlite"));
        store.SaveConnection("https://qa.invalid", "ludo_" + new string('b', 64));
        var catalog = SelfTest.Catalog();
        catalog.Cash = new()
        {
            Id = 55,
            OpeningAmount = 0,
            ExpectedCash = 0,
            OpenedAt = DateTimeOffset.UtcNow.ToString("O")
        };
        store.ReplaceCatalog(catalog);
        // A family registered offline is given a negative temporary id, and its children are
        // stored locally under that id.
        var familyId = store.RegisterFamily("María", "Prueba", "4431234567", ["Sofía", "Luis"]);
        Check(familyId < 0 && store.Children(familyId).Count == 2, "familia y niños nuevos quedan disponibles sin red");
        // Recharges package 100 for the temporary family, then checks it for 30 minutes and
        // expected cash of 65.
        store.RechargePackages(familyId, null, new Dictionary<int, int> { [100] = 1 }, "efectivo", 100);
        Check(store.Clients().Single(x => x.Id == familyId).AvailableMinutes == 30 &&
              store.CashExpected() == 65, "recarga offline acredita minutos y efectivo a familia temporal");
        using var handler = new FakeServer(catalog);
        using var api = new ApiClient(store, handler);
        handler.Fail = true;
        try
        {
            await api.SyncAsync();
            throw new Exception("Debio fallar la conexion");
        }
        catch (HttpRequestException) { }
        // The registration and the recharge both stay queued, and the receipt is still listed
        // among today's receipts.
        Check(store.PendingCount() == 2 && store.TodaysReceipts().Any(x => x.Type == "recarga"),
            "sin red conserva alta, cobro y ticket");
        handler.Fail = false;
        await api.SyncAsync();
        // The registration must reach the server before the recharge that refers to its id.
        Check(handler.OperationTypes.SequenceEqual(["register_family", "recharge_packages"]) &&
              store.PendingCount() == 0, "reconexion envía alta antes que recarga sin duplicar");
        Check(store.Clients().Any(x => x.Id == 99 && x.AvailableMinutes == 30) &&
              store.Children(99).Count == 2, "catálogo reemplaza identificadores temporales");
        // The total POST count must stay at two after this extra sync, so it must send nothing
        // new.
        await api.SyncAsync();
        Check(handler.Posts == 2, "segunda sincronización no repite cobro");

        using var rejectedStore = new LocalStore(Path.Combine(directory, "rejected-family.sqlite"));
        rejectedStore.SaveConnection("https://qa.invalid", "ludo_" + new string('c', 64));
        rejectedStore.ReplaceCatalog(SelfTest.Catalog());
        var rejectedFamily = rejectedStore.RegisterFamily("Otra", "Familia",
            "4437654321", ["Niña"]);
        // This store has no cash session from the catalog, so one is opened with 0 before the card
        // recharge, which passes a null amount.
        rejectedStore.OpenCash(0);
        rejectedStore.RechargePackages(rejectedFamily, null, new Dictionary<int, int> { [100] = 1 },
            "tarjeta", null);
        // Uses a fresh catalog because a rejected registration never adds a family.
        using var rejectedHandler = new FakeServer(SelfTest.Catalog())
        {
            RejectFamily = true
        };
        using var rejectedApi = new ApiClient(rejectedStore, rejectedHandler);
        await rejectedApi.SyncAsync();
        await rejectedApi.SyncAsync();
        // After two syncs the rejection should give exactly one conflict, keep both operations
        // pending, and never send the dependent recharge.
        Check(rejectedStore.ConflictCount() == 1 && rejectedStore.PendingCount() == 2 &&
            rejectedHandler.OperationTypes.SequenceEqual(["register_family"]),
            "alta rechazada detiene cobros dependientes");
    }

    /// <summary>
    /// Stops the run at the first false expectation; otherwise prints an OK line with the message.
    /// </summary>
    private static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
        Console.WriteLine("OK - " + message);
    }
}
