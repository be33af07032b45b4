/*
 * Builds five tabs around one LocalStore and one ApiClient. Each action either opens a dialog and
 * passes its values to a store call through Run, or calls the store directly inside Run. Run shows
 * a rejected call's message and then calls RefreshAll, which rebuilds every tab from the store. It
 * also compares the first receipt id before and after the call to decide whether to preview a new
 * ticket. A one-second timer only recomputes times on the existing cards, and cards are recreated
 * only in RefreshAll.
 */
using Ludoteca.Cashier.Data;
using Ludoteca.Cashier.Services;

namespace Ludoteca.Cashier;

/// <summary>
/// The cashier's working window: live panel, register, point of sale, reprints and sync, in that
/// tab order. Every charge goes through LocalStore; the window then refreshes and previews the
/// ticket just made.
/// </summary>
public sealed class OperationsForm : Form
{
  private readonly LocalStore _store;
  private readonly ApiClient _api;
  private readonly FlowLayoutPanel _cards = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(241, 245, 249) };
  /// <summary>
  /// Pairs each visit loaded at the last refresh with its card. Exit reads Card.Selected here to
  /// turn checked cards into visit ids, and UpdateCards recomputes each card's times from its
  /// paired visit.
  /// </summary>
  private readonly List<(VisitItem Visit, VisitCard Card)> _visits = [];
  /// <summary>
  /// A WinForms timer raises Tick on the UI thread, so UpdateCards can touch the cards directly. It
  /// is not in Controls, so Dispose releases it.
  /// </summary>
  private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };
  private readonly Label _cashState = new() { AutoSize = true, Font = new("Segoe UI", 12, FontStyle.Bold) };
  private readonly NumericUpDown _opening = RegisteredEntryDialog.Money();
  private readonly ComboBox _expenseCategory = RegisteredEntryDialog.Combo();
  private readonly TextBox _expenseConcept = new() { Width = 390 };
  private readonly NumericUpDown _expenseAmount = RegisteredEntryDialog.Money();
  private readonly TextBox _expenseReference = new() { Width = 390 };
  private readonly NumericUpDown _counted = RegisteredEntryDialog.Money();
  private readonly TextBox _observations = new() { Width = 390 };
  /// <summary>
  /// Only the Cantidad column, added in SalePanel, is left editable; RefreshAll refills the rows
  /// with a quantity of 0.
  /// </summary>
  private readonly DataGridView _products = new()
  {
    Width = 900,
    Height = 320,
    AllowUserToAddRows = false,
    RowHeadersVisible = false,
    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
  };
  private readonly ComboBox _saleClient = RegisteredEntryDialog.Combo();
  private readonly ComboBox _saleMethod = RegisteredEntryDialog.PaymentCombo();
  private readonly NumericUpDown _saleReceived = RegisteredEntryDialog.Money();
  private readonly DataGridView _receipts = RegisteredEntryDialog.Grid("Hora", "Folio", "Tipo");
  /// <summary>
  /// Mirrors the _receipts grid row for row, so Reprint can index it by the grid's current row. Run
  /// treats its first element as the newest receipt.
  /// </summary>
  private readonly List<ReceiptItem> _receiptRows = [];
  private readonly Label _syncState = new() { AutoSize = true, MaximumSize = new Size(900, 0) };
  private readonly Label _syncCounts = new() { AutoSize = true, Font = new("Segoe UI", 12, FontStyle.Bold) };
  private readonly DataGridView _review = RegisteredEntryDialog.Grid("Tipo", "Estado", "Intentos", "Último error", "Creada");

  public OperationsForm(LocalStore store, ApiClient api)
  {
    _store = store;
    _api = api;
    Text = "Ludoteca - Operación";
    Width = 1220;
    Height = 780;
    StartPosition = FormStartPosition.CenterParent;
    Font = new("Segoe UI", 10);
    var tabs = new TabControl { Dock = DockStyle.Fill };
    tabs.TabPages.Add(Page("Panel en vivo", LivePanel()));
    tabs.TabPages.Add(Page("Caja", CashPanel()));
    tabs.TabPages.Add(Page("POS", SalePanel()));
    tabs.TabPages.Add(Page("Reimpresiones", ReceiptPanel()));
    tabs.TabPages.Add(Page("Sincronización", SyncPanel()));
    Controls.Add(tabs);
    _clock.Tick += (_, _) => UpdateCards();
    // Cards exist before the clock starts, so the first tick has something to update.
    RefreshAll();
    _clock.Start();
  }

  private static TabPage Page(string title, Control content)
  {
    var page = new TabPage(title);
    page.Controls.Add(content);
    return page;
  }

  private static Button ActionButton(string text, Action action)
  {
    var button = RegisteredEntryDialog.Primary(text);
    // Replaces the top margin of 16 from Primary with zero, and adds 8 on the right so toolbar
    // buttons sit in one row with a gap.
    button.Margin = new Padding(0, 0, 8, 0);
    button.Click += (_, _) => action();
    return button;
  }

  private Control LivePanel()
  {
    var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(8, 10, 8, 0) };
    toolbar.Controls.AddRange(
    [
      ActionButton("Entrada por familia", () => RegisteredEntry(false)),
      ActionButton("Entrada por niño", () => RegisteredEntry(true)),
      ActionButton("Entrada rápida", QuickEntry),
      ActionButton("Nueva familia", NewFamily),
      ActionButton("Recargar saldo", () => Recharge(null))
    ]);
    var panel = new Panel { Dock = DockStyle.Fill };
    panel.Controls.Add(_cards);
    // The fill control is added before the top toolbar, so the toolbar claims its strip first and
    // the cards fill what is left.
    panel.Controls.Add(toolbar);
    return panel;
  }

  private Control CashPanel()
  {
    // CashPanel runs only once, from the constructor, so the categories are added once and the
    // first is preselected.
    _expenseCategory.Items.AddRange(["Gasto operativo", "Compra de insumos", "Retiro", "Otro"]);
    _expenseCategory.SelectedIndex = 0;
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel,
      "Estado", _cashState,
      "Fondo inicial", _opening,
      "", ActionButton("Abrir caja", () => Run(() => _store.OpenCash(_opening.Value))),
      "Salida de dinero: categoría", _expenseCategory,
      "Concepto", _expenseConcept,
      "Monto", _expenseAmount,
      "Referencia", _expenseReference,
      "", ActionButton("Registrar salida de dinero", () => Run(() => _store.AddExpense(_expenseCategory.Text, _expenseConcept.Text, _expenseAmount.Value, _expenseReference.Text))),
      "Cierre: efectivo contado", _counted,
      "Observaciones", _observations,
      "", ActionButton("Cerrar caja", CloseCash));
    return panel;
  }

  private Control SalePanel()
  {
    _products.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false, ReadOnly = true });
    // The hidden Id column comes first, so each row added in RefreshAll starts with the product
    // id.
    foreach (var name in new[] { "Producto", "Precio", "Existencia" }) _products.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = name, ReadOnly = true });
    _products.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cantidad", HeaderText = "Cantidad" });
    // The received amount is editable only for cash. Sell also passes null for other methods, so a
    // value left in the disabled box is ignored.
    _saleMethod.SelectedIndexChanged += (_, _) => _saleReceived.Enabled = _saleMethod.Text == "efectivo";
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel,
      "Productos", _products,
      "Familia (opcional)", _saleClient,
      "Método de pago", _saleMethod,
      "Efectivo recibido", _saleReceived,
      "", ActionButton("Cobrar venta", Sell));
    return panel;
  }

  private Control ReceiptPanel()
  {
    _receipts.Width = 700;
    _receipts.Height = 480;
    // Skips the header row, whose RowIndex is -1.
    _receipts.CellDoubleClick += (_, args) => { if (args.RowIndex >= 0) Reprint(); };
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel, "Tickets de hoy", _receipts, "", ActionButton("Ver e imprimir ticket", Reprint));
    return panel;
  }

  private Control SyncPanel()
  {
    _review.Width = 1100;
    _review.Height = 420;
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel,
      "", ActionButton("Sincronizar ahora", async () => await Sync()),
      "", _syncState,
      "", _syncCounts,
      "Operaciones en revisión", _review);
    return panel;
  }

  /// <summary>
  /// Runs one store call, shows the message of its InvalidOperationException, refreshes every tab
  /// and previews the newest ticket when the call made one.
  /// </summary>
  private void Run(Action action)
  {
    // The id is null when there are no receipts yet, so any receipt created by the call then
    // counts as new.
    var last = _receiptRows.FirstOrDefault()?.Id;
    try { action(); }
    catch (InvalidOperationException error) { MessageBox.Show(this, error.Message, "Ludoteca", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    RefreshAll();
    var receipt = _receiptRows.FirstOrDefault();
    // For example, if the first id is 41 before a sale and the sale writes receipt 42, then 42 is
    // previewed; a failed or receipt-free call leaves 41 first, and nothing opens.
    if (receipt is not null && receipt.Id != last) TicketPrinter.Preview(this, receipt, _store.GetBranch());
  }

  private void RegisteredEntry(bool byChild)
  {
    using var search = new EntrySearchDialog(_store, byChild);
    if (search.ShowDialog(this) != DialogResult.OK) return;
    using var dialog = new RegisteredEntryDialog(_store, search.ClientId, search.ChildId);
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    // Run executes synchronously before the using declarations dispose both dialogs, so their
    // properties are still readable inside the lambda.
    Run(() => _store.AddRegisteredEntry(dialog.ClientId, dialog.ChildIds, dialog.Person, dialog.Mode, dialog.DaycareChildIds, dialog.DaycareMethod, dialog.DaycareReceived));
  }

  private void QuickEntry()
  {
    using var dialog = new QuickEntryDialog(_store);
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    Run(() => _store.AddQuickEntry(dialog.Guardian, dialog.Phone, dialog.Children, dialog.PaymentMethod, dialog.Received));
  }

  private void NewFamily()
  {
    using var dialog = new NewFamilyDialog();
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    Run(() => _store.RegisterFamily(dialog.FirstName, dialog.LastName, dialog.Phone, dialog.ChildNames));
  }

  /// <summary>
  /// With a visit, its time is topped up: a walk-in visit has no family and is recharged alone
  /// with client id 0.
  /// </summary>
  private void Recharge(VisitItem? visit)
  {
    using var dialog = new PackageDialog(_store, visit);
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    // From the toolbar, visit is null and the dialog's ClientId selects what to recharge; from a
    // card, the visit's LocalId is passed too.
    Run(() => _store.RechargePackages(dialog.ClientId, visit?.LocalId, dialog.Selections, dialog.PaymentMethod, dialog.Received));
  }

  private void Daycare(VisitItem visit)
  {
    // Falls back to a price of 0 when the store has no branch.
    var price = _store.GetBranch()?.DaycarePrice ?? 0;
    using var dialog = new ServicePaymentDialog("Guardería", $"Guardería para {visit.ChildName}", price);
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    Run(() => _store.AddDaycare([visit.LocalId], dialog.PaymentMethod, dialog.Received));
  }

  /// <summary>
  /// Takes the checked cards, or this card alone when none is checked.
  /// </summary>
  private void Exit(VisitItem visit)
  {
    // Ids come from the cards built at the last refresh, in card order.
    var ids = _visits.Where(x => x.Card.Selected).Select(x => x.Visit.LocalId).ToList();
    if (ids.Count == 0) ids.Add(visit.LocalId);
    // QuoteExit and Exit both run inside Run, so a rejection from either is shown. Cancelling the
    // exit dialog still refreshes, with no receipt and so no preview.
    Run(() =>
    {
      using var dialog = new ExitDialog(_store.QuoteExit(ids));
      if (dialog.ShowDialog(this) == DialogResult.OK) _store.Exit(ids, dialog.PickedUpBy, dialog.PaymentMethod, dialog.Received);
    });
  }

  private void CloseCash() => Run(() =>
  {
    var (expected, difference) = _store.CloseCash(_counted.Value, _observations.Text);
    MessageBox.Show(this, $"Efectivo esperado: {expected:C2}\nEfectivo contado: {_counted.Value:C2}\nDiferencia: {difference:C2}", "Cierre de caja");
  });

  private void Sell()
  {
    // Commits a quantity cell still being typed, so ReadSelections sees the value on screen.
    _products.EndEdit();
    var items = PackageDialog.ReadSelections(_products);
    // "Sin familia" carries 0, and it and any missing selection become a null client.
    var clientId = _saleClient.SelectedItem is Choice<int> { Value: not 0 } choice ? choice.Value : (int?)null;
    Run(() => _store.RecordSale(items, clientId, _saleMethod.Text, _saleMethod.Text == "efectivo" ? _saleReceived.Value : null));
  }

  private void Reprint()
  {
    var index = _receipts.CurrentRow?.Index ?? -1;
    // Ignores a missing current row or an index past the loaded receipts.
    if (index >= 0 && index < _receiptRows.Count) TicketPrinter.Preview(this, _receiptRows[index], _store.GetBranch());
  }

  private async Task Sync()
  {
    _syncState.Text = "Sincronizando...";
    try
    {
      // The await resumes on the UI thread, so the label can be set directly after it.
      var result = await _api.SyncAsync();
      _syncState.Text = $"Sincronización completa con {result.Branch}. Procesadas: {result.Processed}. Pendientes: {result.Pending}. Conflictos: {result.Conflicts}.";
    }
    catch (Exception error)
    {
      _syncState.Text = $"Modo offline: {error.Message}";
    }
    // Runs after success or failure, so the pending and conflict counts are always reloaded.
    RefreshAll();
  }

  private void RefreshAll()
  {
    // Controls.Clear removes cards without disposing them, so the old cards are disposed here
    // first.
    foreach (var (_, card) in _visits) card.Dispose();
    _visits.Clear();
    _cards.Controls.Clear();
    foreach (var visit in _store.ActiveVisits())
    {
      // Each iteration's visit is a fresh variable, so every card's callbacks act on its own
      // visit.
      var card = new VisitCard(() => Recharge(visit), () => Daycare(visit), () => Exit(visit));
      _visits.Add((visit, card));
      _cards.Controls.Add(card);
    }
    UpdateCards();

    var cash = _store.CurrentCash();
    _cashState.Text = cash is { } open
      ? $"Caja abierta desde {open.OpenedAt.ToLocalTime():dd/MM/yyyy HH:mm}\nFondo inicial: {open.Opening:C2}\nEfectivo esperado: {_store.CashExpected():C2}"
      : "Caja cerrada";

    _products.Rows.Clear();
    foreach (var product in _store.Products()) _products.Rows.Add(product.Id, product.Name, product.Price.ToString("C2"), product.Stock, 0);
    _saleClient.Items.Clear();
    _saleClient.Items.Add(new Choice<int>(0, "Sin familia"));
    foreach (var client in _store.Clients()) _saleClient.Items.Add(new Choice<int>(client.Id, $"{client.Name} · {client.Phone}"));
    // Resets the sale to "Sin familia" after every refresh, including after a sale.
    _saleClient.SelectedIndex = 0;

    _receiptRows.Clear();
    _receiptRows.AddRange(_store.TodaysReceipts());
    _receipts.Rows.Clear();
    foreach (var receipt in _receiptRows) _receipts.Rows.Add(receipt.CreatedAt.ToLocalTime().ToString("HH:mm"), receipt.Folio, receipt.Type);

    _syncCounts.Text = $"Pendientes: {_store.PendingCount()}  ·  Conflictos: {_store.ConflictCount()}";
    _review.Rows.Clear();
    foreach (var operation in _store.OperationsForReview()) _review.Rows.Add(operation.Type, operation.Status, operation.Attempts, operation.LastError, operation.CreatedAt.ToLocalTime().ToString("dd/MM HH:mm"));
  }

  private void UpdateCards()
  {
    var now = DateTimeOffset.UtcNow;
    // One timestamp is shared by all cards, so visits updated in the same tick are timed against
    // the same instant.
    foreach (var (visit, card) in _visits) card.UpdateVisit(visit, TimeCalculator.Calculate(visit, now));
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing) _clock.Dispose();
    base.Dispose(disposing);
  }
}
