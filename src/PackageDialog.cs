/*
 * Lets the cashier buy quantities of catalog packages for one family, either as a balance top-up
 * or as extra time for a visit. It shows a running total and change, and returns the chosen
 * quantities to the caller. The constructor keys the store's packages by Id and builds one grid
 * row per package. Each edit and each payment change calls UpdateTotals, which reads the grid
 * through ReadSelections and prices it from that dictionary. Confirm repeats the checks and then
 * publishes Selections with DialogResult.OK. Callers should read Selections, ClientId,
 * PaymentMethod and Received only after an OK result.
 */
using Ludoteca.Cashier.Data;

namespace Ludoteca.Cashier;

public sealed class PackageDialog : Form
{
  private readonly DataGridView _grid = new()
  {
    Width = 620,
    Height = 260,
    AllowUserToAddRows = false,
    RowHeadersVisible = false,
    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
  };
  /// <summary>
  /// Package lookup by Id. Both totals use it to price the ids read back from the grid's hidden Id
  /// column.
  /// </summary>
  private readonly Dictionary<int, PackageItem> _packages;
  private readonly ComboBox _client = RegisteredEntryDialog.Combo();
  private readonly ComboBox _method = RegisteredEntryDialog.PaymentCombo();
  private readonly NumericUpDown _received = RegisteredEntryDialog.Money();
  private readonly Label _total = new()
  {
    AutoSize = true,
    Font = new("Segoe UI", 16, FontStyle.Bold),
    ForeColor = Color.FromArgb(15, 23, 42)
  };
  private readonly Label _change = new()
  {
    AutoSize = true,
    Font = new("Segoe UI", 11, FontStyle.Bold),
    ForeColor = Color.FromArgb(21, 128, 61)
  };

  /// <summary>
  /// Package id to quantity. It holds only quantities above zero and stays empty until Confirm
  /// succeeds.
  /// </summary>
  public Dictionary<int, int> Selections { get; private set; } = new();
  /// <summary>
  /// Returns 0 when no family is selected, for example when the store has no clients.
  /// </summary>
  public int ClientId => _client.SelectedItem is Choice<int> choice ? choice.Value : 0;
  public string PaymentMethod => _method.Text;
  /// <summary>
  /// Null for any method other than "efectivo", so callers record received cash only for that
  /// method.
  /// </summary>
  public decimal? Received => _method.Text == "efectivo" ? _received.Value : null;

  public PackageDialog(LocalStore store, VisitItem? visit)
  {
    _packages = store.Packages().ToDictionary(package => package.Id);
    Text = visit is null ? "Recargar saldo familiar" : $"Agregar tiempo a {visit.ChildName}";
    Width = 700;
    Height = 720;
    StartPosition = FormStartPosition.CenterParent;
    Font = new("Segoe UI", 10);

    foreach (var client in store.Clients())
    {
      _client.Items.Add(new Choice<int>(client.Id, $"{client.Name} · {client.AvailableMinutes} min · Frecuente {client.LoyaltyProgress}/5"));
    }

    // With a visit, the family is fixed to the visit's client and the combo is locked. Without
    // one, the first client is preselected if any exist.
    if (visit is not null)
    {
      for (var index = 0; index < _client.Items.Count; index++)
      {
        if (_client.Items[index] is Choice<int> item && item.Value == visit.ClientId)
        {
          _client.SelectedIndex = index;
        }
      }
      _client.Enabled = false;
    }
    else if (_client.Items.Count > 0)
    {
      _client.SelectedIndex = 0;
    }

    // The hidden Id column carries each package's key, so ReadSelections can map a row back to
    // _packages.
    _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false, ReadOnly = true });
    _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Paquete", HeaderText = "Paquete", ReadOnly = true });
    _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Minutos", HeaderText = "Minutos", ReadOnly = true });
    _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Precio", HeaderText = "Precio", ReadOnly = true });
    _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cantidad", HeaderText = "Cantidad" });
    foreach (var package in _packages.Values)
    {
      _grid.Rows.Add(package.Id, package.Name, package.Minutes, package.Price.ToString("C2"), 0);
    }
    _grid.CellEndEdit += (_, _) => UpdateTotals();
    // Rejects a Cantidad edit unless it parses as an integer from 0 to 20. Cancelling keeps the
    // cell in edit mode and shows the row error until a valid value is entered.
    _grid.CellValidating += (_, args) =>
    {
      if (_grid.Columns[args.ColumnIndex].Name != "Cantidad")
      {
        return;
      }
      if (int.TryParse(Convert.ToString(args.FormattedValue), out var quantity) && quantity is >= 0 and <= 20)
      {
        return;
      }
      args.Cancel = true;
      _grid.Rows[args.RowIndex].ErrorText = "Ingresa una cantidad de 0 a 20.";
    };
    _grid.CellValidated += (_, args) => _grid.Rows[args.RowIndex].ErrorText = "";
    _method.SelectedIndexChanged += (_, _) =>
    {
      _received.Enabled = _method.Text == "efectivo";
      UpdateTotals();
    };
    _received.ValueChanged += (_, _) => UpdateTotals();

    var pay = RegisteredEntryDialog.Primary(visit is null ? "Cobrar y recargar saldo" : "Cobrar y agregar tiempo");
    pay.Click += (_, _) => Confirm();
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel,
      "Familia", _client,
      "Paquetes", _grid,
      "",
      _total,
      "",
      _change,
      "Método de pago", _method,
      "Efectivo recibido", _received,
      "",
      pay);
    Controls.Add(panel);
    UpdateTotals();
  }

  /// <summary>
  /// Rows whose quantity is blank, non-numeric or 0 are left out, so an untouched grid yields an
  /// empty dictionary.
  /// </summary>
  internal static Dictionary<int, int> ReadSelections(DataGridView grid)
  {
    var values = new Dictionary<int, int>();
    foreach (DataGridViewRow row in grid.Rows)
    {
      var quantity = int.TryParse(Convert.ToString(row.Cells["Cantidad"].Value), out var parsed) ? parsed : 0;
      if (quantity > 0)
      {
        values[Convert.ToInt32(row.Cells["Id"].Value)] = quantity;
      }
    }

    return values;
  }

  /// <summary>
  /// Example: two packages at 150 and one at 90 give a total of 390. With "efectivo" and 500
  /// received, the change shown is 110. Max clamps the change to 0 while the amount received is
  /// still short.
  /// </summary>
  private void UpdateTotals()
  {
    var selections = ReadSelections(_grid);
    var total = selections.Sum(item => _packages[item.Key].Price * item.Value);
    _total.Text = $"TOTAL: {total:C2}";
    _change.Text = _method.Text == "efectivo" ? $"Cambio: {Math.Max(0, _received.Value - total):C2}" : "Pago sin efectivo";
  }

  private void Confirm()
  {
    // EndEdit commits a cell still being edited. If that value fails validation, it returns false
    // and the dialog stays open with the row error shown.
    if (!_grid.EndEdit())
    {
      return;
    }
    var selections = ReadSelections(_grid);
    // When a visit has locked the combo, the missing-family check is skipped.
    if (selections.Count == 0 || (ClientId == 0 && _client.Enabled))
    {
      MessageBox.Show("Selecciona una familia y al menos un paquete. Si no aparecen paquetes, sincroniza el catálogo primero.");
      return;
    }
    if (selections.Values.Any(quantity => quantity > 20))
    {
      MessageBox.Show("La cantidad máxima por paquete es 20.");
      return;
    }
    var total = selections.Sum(item => _packages[item.Key].Price * item.Value);
    // Cash must cover the full total. Other methods are not compared with any amount.
    if (PaymentMethod == "efectivo" && _received.Value < total)
    {
      MessageBox.Show("El efectivo recibido es insuficiente.");
      return;
    }
    Selections = selections;
    DialogResult = DialogResult.OK;
  }
}
