/*
 * Two modal payment dialogs built from the same entry-form helpers. ExitDialog shows an exit
 * quote's children, minutes and total, and requires the name of the person picking up.
 * ServicePaymentDialog shows a caller-supplied title, detail text and total. Each sets
 * DialogResult.OK only after its checks pass. Callers then read PaymentMethod, plus Received,
 * which is non-null only for "efectivo".
 */
namespace Ludoteca.Cashier;
public sealed class ExitDialog : Form
{
  private readonly TextBox _person = new() { Width = 390 };
  private readonly ComboBox _method = RegisteredEntryDialog.PaymentCombo();
  private readonly NumericUpDown _received = RegisteredEntryDialog.Money();
  /// <summary>
  /// Trimmed, so a name made only of spaces counts as missing.
  /// </summary>
  public string PickedUpBy => _person.Text.Trim();
  public string PaymentMethod => _method.Text;
  public decimal? Received => _method.Text == "efectivo" ? _received.Value : null;

  public ExitDialog(ExitQuote quote)
  {
    Text = "Confirmar salida";
    Width = 520;
    Height = 540;
    StartPosition = FormStartPosition.CenterParent;
    Font = new("Segoe UI", 10);
    // The summary is built from the quote as given. MaximumSize caps the width at 430 so long
    // lists of children wrap instead of widening the form.
    var detail = new Label
    {
      Text = $"{string.Join(", ", quote.Visits.Select(x => x.ChildName))}\n\nTiempo utilizado: {quote.ConsumedMinutes} min\nSaldo a descontar: {quote.BalanceDebited} min\nMinutos que vencen: {quote.LostMinutes}\nTiempo por cobrar: {quote.ChargedMinutes} min\nTOTAL: {quote.Total:C2}",
      AutoSize = true,
      MaximumSize = new(430, 0),
      Font = new("Segoe UI", 11, FontStyle.Bold)
    };
    var confirm = RegisteredEntryDialog.Primary("Cobrar y registrar salida");
    confirm.BackColor = Color.FromArgb(220, 38, 38);
    confirm.Click += (_, _) =>
    {
      if (string.IsNullOrWhiteSpace(PickedUpBy))
      {
        MessageBox.Show("Indica quién recoge.");
        return;
      }
      // A zero total skips the cash check, so an exit fully covered by balance can be confirmed
      // with nothing received.
      if (PaymentMethod == "efectivo" && quote.Total > 0 && _received.Value < quote.Total)
      {
        MessageBox.Show("El efectivo recibido es insuficiente.");
        return;
      }
      DialogResult = DialogResult.OK;
    };
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel, "Resumen", detail, "Persona que recoge", _person, "Método de pago", _method, "Efectivo recibido", _received, "", confirm);
    Controls.Add(panel);
  }
}
public sealed class ServicePaymentDialog : Form
{
  private readonly ComboBox _method = RegisteredEntryDialog.PaymentCombo();
  private readonly NumericUpDown _received = RegisteredEntryDialog.Money();
  public string PaymentMethod => _method.Text;
  public decimal? Received => _method.Text == "efectivo" ? _received.Value : null;

  public ServicePaymentDialog(string title, string detail, decimal total)
  {
    Text = title;
    Width = 460;
    Height = 390;
    StartPosition = FormStartPosition.CenterParent;
    Font = new("Segoe UI", 10);
    var summary = new Label
    {
      Text = $"{detail}\n\nTOTAL: {total:C2}",
      AutoSize = true,
      Font = new("Segoe UI", 12, FontStyle.Bold)
    };
    var pay = RegisteredEntryDialog.Primary("Cobrar servicio");
    pay.Click += (_, _) =>
    {
      // The same rule as the exit dialog: cash must reach the total, unless the total is zero or
      // the method is not "efectivo".
      if (PaymentMethod == "efectivo" && total > 0 && _received.Value < total)
      {
        MessageBox.Show("El efectivo recibido es insuficiente.");
        return;
      }
      DialogResult = DialogResult.OK;
    };
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel, "Resumen", summary, "Método de pago", _method, "Efectivo recibido", _received, "", pay);
    Controls.Add(panel);
  }
}
