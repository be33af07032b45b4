using Ludoteca.Cashier.Data;

namespace Ludoteca.Cashier;

/// <summary>
/// Collects the entry of a known family: the children who go in, who drops them off, the charge
/// mode and optional daycare; the caller passes them to LocalStore.AddRegisteredEntry. Its static
/// helpers build the controls that the other dialogs share.
/// </summary>
public sealed class RegisteredEntryDialog : Form
{
  private readonly CheckedListBox _children = new() { Width = 390, Height = 110, CheckOnClick = true };
  private readonly TextBox _person = new() { Width = 390 };
  private readonly ComboBox _mode = Combo();
  private readonly CheckedListBox _daycare = new() { Width = 390, Height = 90, CheckOnClick = true };
  private readonly ComboBox _method = PaymentCombo();
  private readonly NumericUpDown _received = Money();

  public int ClientId { get; }
  public IReadOnlyList<int> ChildIds => Checked(_children);
  public string Person => _person.Text.Trim();
  /// <summary>
  /// "saldo" takes the time from the family balance; "salida" bills it at exit.
  /// </summary>
  public string Mode => _mode.SelectedItem is Choice<string> choice ? choice.Value : "saldo";
  public IReadOnlyList<int> DaycareChildIds => Checked(_daycare);
  public string DaycareMethod => _method.Text;
  public decimal? DaycareReceived => _method.Text == "efectivo" ? _received.Value : null;

  public RegisteredEntryDialog(LocalStore store, int clientId, int? childId = null)
  {
    ClientId = clientId;
    var client = store.Clients().Single(x => x.Id == clientId);
    var branch = store.GetBranch();
    Text = "Entrada de " + client.Name;
    Width = 520;
    Height = 720;
    StartPosition = FormStartPosition.CenterParent;
    Font = new("Segoe UI", 10);
    var family = new Label
    {
      Text = $"{client.Name}\n{client.Phone}\nSaldo familiar: {client.AvailableMinutes} min",
      AutoSize = true,
      Font = new("Segoe UI", 12, FontStyle.Bold)
    };
    foreach (var child in store.Children(clientId))
    {
      var item = new Choice<int>(child.Id, child.Name);
      _children.Items.Add(item, child.Id == childId);
      _daycare.Items.Add(item);
    }
    _mode.Items.Add(new Choice<string>("saldo", "Descontar del saldo familiar"));
    _mode.Items.Add(new Choice<string>("salida", "Cobrar al salir"));
    _mode.SelectedIndex = client.AvailableMinutes > 0 ? 0 : 1;
    var daycarePrice = branch is { DaycareEnabled: true } ? branch.DaycarePrice : 0;

    var confirm = Primary("Registrar entrada");
    confirm.Click += (_, _) =>
    {
      if (ChildIds.Count == 0 || Person.Length == 0)
      {
        MessageBox.Show("Marca al menos un niño e indica quién los entrega.");
        return;
      }
      if (DaycareChildIds.Any(id => !ChildIds.Contains(id)))
      {
        MessageBox.Show("La guardería solo aplica a los niños que entran.");
        return;
      }
      if (DaycareMethod == "efectivo" && _received.Value < DaycareChildIds.Count * daycarePrice)
      {
        MessageBox.Show("El efectivo recibido es insuficiente.");
        return;
      }
      DialogResult = DialogResult.OK;
    };
    var panel = Stack();
    Add(panel, "Familia", family, "Niños que entran", _children, "Persona que entrega", _person, "Modalidad de cobro", _mode);
    if (daycarePrice > 0)
      Add(panel, $"Guardería ({daycarePrice:C2} por niño)", _daycare, "Método de pago", _method, "Efectivo recibido", _received);
    Add(panel, "", confirm);
    Controls.Add(panel);
  }

  private static List<int> Checked(CheckedListBox list) => list.CheckedItems.Cast<Choice<int>>().Select(x => x.Value).ToList();

  /// <summary>
  /// A drop-down list of the payment methods, with "efectivo" chosen.
  /// </summary>
  public static ComboBox PaymentCombo()
  {
    var combo = Combo();
    combo.Items.AddRange(["efectivo", "tarjeta", "transferencia"]);
    combo.SelectedIndex = 0;
    return combo;
  }

  public static ComboBox Combo() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 390 };

  public static NumericUpDown Money() => new() { DecimalPlaces = 2, Maximum = 1000000, Increment = 10, Width = 180, ThousandsSeparator = true };

  public static Button Primary(string text)
  {
    var button = new Button
    {
      Text = text,
      AutoSize = true,
      Height = 44,
      Padding = new Padding(14, 5, 14, 5),
      Margin = new Padding(0, 16, 0, 0),
      BackColor = Color.FromArgb(37, 99, 235),
      ForeColor = Color.White,
      FlatStyle = FlatStyle.Flat,
      Font = new("Segoe UI", 10, FontStyle.Bold)
    };
    button.FlatAppearance.BorderSize = 0;
    return button;
  }

  /// <summary>
  /// The top-down panel that a dialog fills and adds to its Controls.
  /// </summary>
  public static FlowLayoutPanel Stack() => new()
  {
    Dock = DockStyle.Fill,
    FlowDirection = FlowDirection.TopDown,
    WrapContents = false,
    AutoScroll = true,
    Padding = new Padding(24, 16, 24, 16)
  };

  /// <summary>
  /// Takes label and control pairs: each control goes under its label, and an empty label adds the
  /// control alone.
  /// </summary>
  public static void Add(Control panel, params object[] items)
  {
    for (var index = 0; index + 1 < items.Length; index += 2)
    {
      if (items[index] is string { Length: > 0 } label)
      {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Font = new("Segoe UI", 10, FontStyle.Bold), Margin = new Padding(0, 10, 0, 3) });
      }
      panel.Controls.Add((Control)items[index + 1]);
    }
  }

  /// <summary>
  /// A read-only grid with one text column per header, filled row by row by its caller.
  /// </summary>
  public static DataGridView Grid(params string[] headers)
  {
    var grid = new DataGridView
    {
      ReadOnly = true,
      AllowUserToAddRows = false,
      AllowUserToDeleteRows = false,
      RowHeadersVisible = false,
      MultiSelect = false,
      SelectionMode = DataGridViewSelectionMode.FullRowSelect,
      AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
      BackgroundColor = Color.White
    };
    foreach (var header in headers) grid.Columns.Add(header, header);
    return grid;
  }
}
