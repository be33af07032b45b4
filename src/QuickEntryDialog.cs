/*
 * Keeps up to ten child rows, each a name box, a package combo and a daycare checkbox held in
 * _children. Children, Total and the pay check all read those controls live, so every edit
 * recomputes the total label from what is on screen. The daycare price is zero when the branch is
 * missing or has daycare off, and then each row's checkbox is disabled.
 */
using Ludoteca.Cashier.Data;

namespace Ludoteca.Cashier;

/// <summary>
/// A walk-in entry with no family record: a guardian, a phone and, for each child, a name, a
/// package and daycare; the caller passes them to LocalStore.AddQuickEntry.
/// </summary>
public sealed class QuickEntryDialog : Form
{
  private readonly TextBox _guardian = new() { Width = 390 };
  private readonly TextBox _phone = new() { Width = 390 };
  private readonly FlowLayoutPanel _rows = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
  /// <summary>
  /// The controls of one row stay together in each tuple. Rows are only ever added, never removed.
  /// </summary>
  private readonly List<(TextBox Name, ComboBox Package, CheckBox Daycare)> _children = [];
  private readonly List<PackageItem> _packages;
  private readonly decimal _daycarePrice;
  private readonly ComboBox _method = RegisteredEntryDialog.PaymentCombo();
  private readonly NumericUpDown _received = RegisteredEntryDialog.Money();
  private readonly Label _total = new() { AutoSize = true, Font = new("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.FromArgb(15, 23, 42) };

  public string Guardian => _guardian.Text.Trim();
  public string Phone => _phone.Text.Trim();
  /// <summary>
  /// A row with a blank name is left out entirely, even with a package chosen. A row with no
  /// selected package gets PackageId 0, which the pay check refuses.
  /// </summary>
  public IReadOnlyList<(string Name, int PackageId, bool Daycare)> Children => _children
    .Where(x => x.Name.Text.Trim().Length > 0)
    .Select(x => (x.Name.Text.Trim(), x.Package.SelectedItem is Choice<int> choice ? choice.Value : 0, x.Daycare.Checked))
    .ToList();
  public string PaymentMethod => _method.Text;
  /// <summary>
  /// Null for tarjeta or transferencia, so the box's value reaches the caller only for cash.
  /// </summary>
  public decimal? Received => _method.Text == "efectivo" ? _received.Value : null;
  /// <summary>
  /// Sums each named child's package price plus the daycare price when checked. With two 65
  /// packages and daycare at 45 on one child, this gives 65 + 45 + 65 = 175. A package id not found
  /// in _packages adds 0.
  /// </summary>
  private decimal Total => Children.Sum(x => (_packages.FirstOrDefault(p => p.Id == x.PackageId)?.Price ?? 0) + (x.Daycare ? _daycarePrice : 0));

  public QuickEntryDialog(LocalStore store)
  {
    _packages = store.Packages();
    var branch = store.GetBranch();
    // The property pattern also handles a null branch, leaving the price at 0.
    _daycarePrice = branch is { DaycareEnabled: true } ? branch.DaycarePrice : 0;
    Text = "Entrada rápida";
    Width = 640;
    Height = 720;
    StartPosition = FormStartPosition.CenterParent;
    Font = new("Segoe UI", 10);
    var addChild = new Button { Text = "+ Agregar niño", AutoSize = true };
    addChild.Click += (_, _) => AddChild();
    _method.SelectedIndexChanged += (_, _) => _received.Enabled = _method.Text == "efectivo";
    var pay = RegisteredEntryDialog.Primary("Cobrar y registrar entrada");
    pay.Click += (_, _) =>
    {
      if (Guardian.Length == 0 || Phone.Length == 0 || Children.Count == 0 || Children.Any(x => x.PackageId == 0))
      {
        MessageBox.Show("Captura tutor, teléfono y cada niño con su paquete.");
        return;
      }
      // Cash must cover the whole total; with a total of 175 and 170 received, the dialog stays
      // open.
      if (PaymentMethod == "efectivo" && _received.Value < Total)
      {
        MessageBox.Show("El efectivo recibido es insuficiente.");
        return;
      }
      DialogResult = DialogResult.OK;
    };
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel, "Tutor", _guardian, "Teléfono", _phone, "Niños, paquete y guardería", _rows, "", addChild, "", _total, "Método de pago", _method, "Efectivo recibido", _received, "", pay);
    Controls.Add(panel);
    // Starts with one empty child row.
    AddChild();
  }

  private void AddChild()
  {
    // The cap of ten is enforced here, so further clicks do nothing and show no message.
    if (_children.Count >= 10) return;
    var name = new TextBox { Width = 190 };
    var package = RegisteredEntryDialog.Combo();
    package.Width = 240;
    foreach (var item in _packages) package.Items.Add(new Choice<int>(item.Id, $"{item.Name} · {item.Minutes} min · {item.Price:C2}"));
    // The first package is preselected when any exist; with none, the combo stays empty and pay
    // refuses with id 0.
    if (package.Items.Count > 0) package.SelectedIndex = 0;
    var daycare = new CheckBox { Text = "Guardería", AutoSize = true, Enabled = _daycarePrice > 0 };
    // The name also updates the total, because blanking a name drops that row from Children and so
    // from Total.
    name.TextChanged += (_, _) => UpdateTotal();
    package.SelectedIndexChanged += (_, _) => UpdateTotal();
    daycare.CheckedChanged += (_, _) => UpdateTotal();
    var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
    row.Controls.AddRange([name, package, daycare]);
    _rows.Controls.Add(row);
    _children.Add((name, package, daycare));
    UpdateTotal();
  }

  private void UpdateTotal() => _total.Text = $"TOTAL: {Total:C2}";
}
