/*
 * Hosts the cashier's start window, which edits and stores the server URL and device key, runs
 * synchronization through ApiClient, and opens the operations dialog once a branch catalog exists
 * locally. LocalStore is the shared state. The summary line is reread from it after every sync and
 * after the operations dialog closes, showing branch, operator, cash status, pending and conflict
 * counts. When the window is first shown it syncs automatically if the client reports being
 * configured, then may move straight into operations. Closing warns when operations are still
 * queued locally.
 */
using Ludoteca.Cashier.Data;
using Ludoteca.Cashier.Services;

namespace Ludoteca.Cashier;

public sealed class MainForm : Form
{
    private readonly LocalStore _store;
    private readonly ApiClient _api;
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(720, 0) };
    private readonly Label _summary = new() { AutoSize = true };
    private readonly TextBox _url = new() { Width = 560 };
    private readonly TextBox _key = new() { Width = 560, UseSystemPasswordChar = true };
    private readonly Button _sync = new() { Text = "Sincronizar ahora", AutoSize = true };

    /// <summary>
    /// openPanelAfterSync controls only the automatic move into operations from the Shown handler;
    /// the open button works either way.
    /// </summary>
    public MainForm(LocalStore store, ApiClient api, bool openPanelAfterSync = true)
    {
        _store = store;
        _api = api;
        Text = "Ludoteca - Cajero offline";
        Width = 920;
        Height = 640;
        MinimumSize = new Size(760, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(244, 247, 251);
        // Stored values prefill the fields; with no saved URL a placeholder address is shown
        // instead.
        _url.Text = _store.ApiUrl ?? "https://ludo.example";
        _key.Text = _store.ApiKey ?? "";

        var openButton = PrimaryButton("Abrir operación", Color.FromArgb(22, 163, 74));
        openButton.Click += (_, _) => OpenOperations();
        var saveButton = PrimaryButton("Guardar conexión", Color.FromArgb(79, 70, 229));
        saveButton.Click += (_, _) => SaveConnection();
        _sync.Height = 42;
        _sync.Padding = new Padding(14, 5, 14, 5);
        // The async lambda keeps the UI thread responsive during sync; Sync catches its own
        // exceptions, so none escape the event handler.
        _sync.Click += async (_, _) => await Sync();

        var title = new Label { Text = "CAJERO OFFLINE", Font = new Font("Segoe UI", 25F, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42), AutoSize = true };
        var subtitle = new Label { Text = "Opera sin internet y sincroniza caja, entradas, tiempo, recargas y ventas cuando vuelva la conexión.", ForeColor = Color.FromArgb(71, 85, 105), AutoSize = true, MaximumSize = new Size(740, 0), Margin = new Padding(0, 4, 0, 22) };
        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(42), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = BackColor };
        root.Controls.Add(title);
        root.Controls.Add(subtitle);
        root.Controls.Add(FieldLabel("URL del servidor"));
        root.Controls.Add(_url);
        root.Controls.Add(FieldLabel("Clave única de este equipo"));
        root.Controls.Add(_key);
        var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 14, 0, 18) };
        actions.Controls.Add(saveButton);
        actions.Controls.Add(_sync);
        actions.Controls.Add(openButton);
        root.Controls.Add(actions);
        root.Controls.Add(_summary);
        root.Controls.Add(_status);
        root.Controls.Add(new Label { Text = $"Datos locales: {_store.DatabasePath}", ForeColor = Color.FromArgb(100, 116, 139), AutoSize = true, Margin = new Padding(0, 28, 0, 0) });
        Controls.Add(root);

        // Runs after the form is visible, so the labels can update while the initial sync awaits.
        // Operations open whenever a cached branch exists, even if this sync failed, so work can
        // continue offline from the last downloaded catalog.
        Shown += async (_, _) =>
        {
            RefreshSummary();
            if (_api.Configured) await Sync(showSuccess: false);
            if (openPanelAfterSync && _store.GetBranch() is not null) OpenOperations();
        };
    }

    private static Label FieldLabel(string text) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        AutoSize = true,
        Margin = new Padding(0, 8, 0, 4)
    };

    private static Button PrimaryButton(string text, Color color) => new()
    {
        Text = text,
        AutoSize = true,
        Height = 42,
        BackColor = color,
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        Padding = new Padding(14, 5, 14, 5)
    };

    /// <summary>
    /// Accepts only an absolute http or https URL and a non-blank key, and returns false without
    /// saving so that callers can stop.
    /// </summary>
    private bool SaveConnection()
    {
        if (!Uri.TryCreate(_url.Text.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrWhiteSpace(_key.Text))
        {
            SetStatus("Captura una URL válida y la clave del equipo.", error: true);
            return false;
        }
        _store.SaveConnection(_url.Text, _key.Text);
        SetStatus("Conexión guardada de forma protegida para este usuario de Windows.");
        return true;
    }

    /// <summary>
    /// Each sync first saves the current field values, so edits take effect without pressing the
    /// save button. Invalid fields stop the sync before the button is disabled. Any exception,
    /// including a network failure, is shown as offline mode, and the finally block restores the
    /// button in every case.
    /// </summary>
    private async Task Sync(bool showSuccess = true)
    {
        try
        {
            if (!SaveConnection()) return;
            _sync.Enabled = false;
            _sync.Text = "Sincronizando...";
            SetStatus("Enviando pendientes y descargando el estado actualizado...");
            var result = await _api.SyncAsync();
            RefreshSummary();
            // A nonzero conflict count shows the status in the error color, and the sound plays
            // only for a manual sync with no conflicts.
            SetStatus($"Sincronización completa con {result.Branch}. Procesadas: {result.Processed}. Pendientes: {result.Pending}. Conflictos: {result.Conflicts}.", result.Conflicts > 0);
            if (showSuccess && result.Conflicts == 0) System.Media.SystemSounds.Asterisk.Play();
        }
        catch (Exception exception)
        {
            SetStatus($"Modo offline: {exception.Message}", error: true);
        }
        finally
        {
            _sync.Enabled = true;
            _sync.Text = "Sincronizar ahora";
        }
    }

    private void OpenOperations()
    {
        if (_store.GetBranch() is null)
        {
            MessageBox.Show("Realiza una primera sincronización para descargar la sucursal y sus precios.", "Catálogo requerido", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The dialog is modal and disposed on return; the summary is then refreshed to pick up
        // changes made inside it.
        using var dialog = new OperationsForm(_store, _api);
        dialog.ShowDialog(this);
        RefreshSummary();
    }

    private void RefreshSummary()
    {
        var branch = _store.GetBranch();
        _summary.Text = branch is null
            ? "Sin catálogo descargado."
            : $"{branch.Name}  |  Operador: {_store.GetSetting("operator_name") ?? "-"}  |  Caja: {(_store.CashOpen() ? "ABIERTA" : "CERRADA")}  |  Pendientes: {_store.PendingCount()}  |  Conflictos: {_store.ConflictCount()}";
        // ConflictCount is queried again here only to choose the color: red when any conflicts
        // exist, blue otherwise.
        _summary.ForeColor = _store.ConflictCount() > 0 ? Color.FromArgb(185, 28, 28) : Color.FromArgb(30, 64, 175);
    }

    private void SetStatus(string text, bool error = false)
    {
        // The timestamp uses local machine time, e.g. "14:05:09  Conexión guardada...".
        _status.Text = $"{DateTime.Now:HH:mm:ss}  {text}";
        _status.ForeColor = error ? Color.FromArgb(185, 28, 28) : Color.FromArgb(21, 128, 61);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        var pending = _store.PendingCount();
        // Pending operations stay in the local store either way. Choosing No sets Cancel so the
        // window stays open, and the base call still raises FormClosing with that choice.
        if (pending > 0 && MessageBox.Show($"Hay {pending} operaciones pendientes. Se conservarán en este equipo. ¿Cerrar?", "Operaciones pendientes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            e.Cancel = true;
        base.OnFormClosing(e);
    }
}
