/*
 * Sends a local queue of pending operations to a remote HTTP API and then downloads a fresh
 * catalog. SyncAsync lets only one sync run at a time. It posts queued operations one by one to
 * the "sincronizar" action and records each server verdict in the LocalStore. It stops at the
 * first operation the server does not process, or as soon as a conflict exists. It then fetches
 * the catalog, which replaces the local copy only when no operations are pending or in conflict.
 */
using System.Text;
using System.Text.Json;
using Ludoteca.Cashier.Data;

namespace Ludoteca.Cashier.Services;

public sealed class ApiClient : IDisposable
{
    private readonly LocalStore _store;
    private readonly HttpClient _http;
    /// <summary>
    /// A single-slot semaphore makes concurrent SyncAsync callers wait, so two syncs never claim
    /// the same queued operation.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public ApiClient(LocalStore store, HttpMessageHandler? handler = null)
    {
        _store = store;
        // The optional handler replaces the default network stack; this client owns the HttpClient
        // and disposes it in Dispose.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// True only for an absolute http or https URL together with a non-blank key.
    /// </summary>
    public bool Configured =>
        Uri.TryCreate(_store.ApiUrl, UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https" &&
        !string.IsNullOrWhiteSpace(_store.ApiKey);

    public async Task<SyncResult> SyncAsync(CancellationToken cancellationToken = default)
    {
        await _syncLock.WaitAsync(cancellationToken);
        try { return await SyncCore(cancellationToken); }
        finally { _syncLock.Release(); }
    }

    private async Task<SyncResult> SyncCore(CancellationToken cancellationToken)
    {
        if (!Configured)
            throw new InvalidOperationException("Configura la URL HTTPS y la clave del equipo.");

        ConfigureHeaders();
        // Operations left marked as sending by an interrupted earlier run return to pending, so
        // the loop can pick them up again.
        _store.RestoreSendingToPending();
        int processed = 0;

        // The conflict check runs before every send, so one conflicting result blocks the rest of
        // the queue.
        while (_store.ConflictCount() == 0)
        {
            var operation = _store.PendingOperations(1).FirstOrDefault();
            if (operation is null) break;

            // The operation is marked as sending before the POST; the catch below puts it back to
            // pending if anything throws.
            _store.MarkSending([operation.Id]);
            try
            {
                var batch = new[]
                {
                    new
                    {
                        id = operation.Id,
                        tipo = operation.Type,
                        carga = JsonSerializer.Deserialize<JsonElement>(operation.Payload)
                    }
                };

                using var content = new StringContent(JsonSerializer.Serialize(new { operaciones = batch }, _json), Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(Endpoint("sincronizar"), content, cancellationToken);
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                if (!response.IsSuccessStatusCode)
                    throw ApiError(response.StatusCode, body);

                using var document = JsonDocument.Parse(body);
                var results = document.RootElement.GetProperty("operaciones").EnumerateArray().ToArray();
                // The reply must contain exactly one result, and its id must match the operation
                // sent; anything else is treated as an unconfirmed send.
                if (results.Length != 1 ||
                    results[0].GetProperty("id").GetString() != operation.Id)
                {
                    throw new InvalidOperationException("El servidor no confirmó la operación enviada.");
                }

                var item = results[0];
                // A missing or null estado counts as "error".
                var status = item.GetProperty("estado").GetString() ?? "error";
                var error = item.TryGetProperty("error", out var errorValue) && errorValue.ValueKind == JsonValueKind.String
                    ? errorValue.GetString()
                    : null;
                var resultPayload = item.TryGetProperty("resultado", out var resultValue)
                    ? resultValue.GetRawText()
                    : null;
                _store.MarkOperation(operation.Id, status, error, resultPayload);
                // Any status other than "procesada" is still stored, but it ends the loop; only
                // processed operations are counted.
                if (status != "procesada") break;
                processed++;
            }
            catch
            {
                _store.RestoreSendingToPending();
                throw;
            }
        }

        var catalog = await DownloadCatalog(cancellationToken);
        // The catalog is downloaded in every case, but it replaces local data only when the queue
        // is empty and no conflicts remain; otherwise it only feeds the branch, operator and
        // server time in the result.
        if (_store.PendingCount() == 0 && _store.ConflictCount() == 0)
            _store.ReplaceCatalog(catalog);
        return new SyncResult(processed, _store.PendingCount(), _store.ConflictCount(),
            catalog.Branch.Name, catalog.Operator.Name, catalog.ServerUtc);
    }

    private async Task<CatalogEnvelope> DownloadCatalog(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(Endpoint("catalogo"), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw ApiError(response.StatusCode, body);

        using var document = JsonDocument.Parse(body);
        if (!document.RootElement.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new InvalidOperationException("El servidor no entregó un catálogo válido.");

        var catalogJson = document.RootElement.GetProperty("catalogo");
        return JsonSerializer.Deserialize<CatalogEnvelope>(catalogJson, _json)
            ?? throw new InvalidOperationException("No se pudo leer el catálogo del servidor.");
    }

    private void ConfigureHeaders()
    {
        // Removing the header first keeps a single value with the current key, even when the key
        // changes between syncs.
        _http.DefaultRequestHeaders.Remove("X-API-Key");
        _http.DefaultRequestHeaders.Add("X-API-Key", _store.ApiKey);
    }

    /// <summary>
    /// Trailing slashes are trimmed from the base URL, so a base ending in "/" does not produce a
    /// double slash before api.php.
    /// </summary>
    private string Endpoint(string action) =>
        _store.ApiUrl.TrimEnd('/') + "/api.php?accion=" + Uri.EscapeDataString(action);

    private static Exception ApiError(System.Net.HttpStatusCode status, string body)
    {
        try
        {
            // A JSON body with an error property yields a message that includes the status. Parse
            // failures, and an error value that is not a string, fall through to the generic
            // HttpRequestException.
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error))
                return new InvalidOperationException($"Servidor ({(int)status}): {error.GetString()}");
        }
        catch { }
        return new HttpRequestException($"El servidor respondió {(int)status}.");
    }

    public void Dispose() => _http.Dispose();
}

public sealed record SyncResult(int Processed, int Pending, int Conflicts, string Branch, string Operator, DateTimeOffset ServerTime);
