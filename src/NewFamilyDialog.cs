/*
 * Gathers a family in four text boxes, and its properties trim the text on every read. The save
 * button checks those same properties and sets DialogResult to OK only when they pass, so the
 * caller gets exactly the values that were validated.
 */
namespace Ludoteca.Cashier;

/// <summary>
/// Collects a new family for LocalStore.RegisterFamily: first name, last names, phone and one to
/// ten children, one name per line.
/// </summary>
public sealed class NewFamilyDialog : Form
{
  private readonly TextBox _firstName = new() { Width = 390 };
  private readonly TextBox _lastName = new() { Width = 390 };
  private readonly TextBox _phone = new() { Width = 390 };
  private readonly TextBox _children = new() { Width = 390, Height = 120, Multiline = true, ScrollBars = ScrollBars.Vertical };

  public string FirstName => _firstName.Text.Trim();
  public string LastName => _lastName.Text.Trim();
  public string Phone => _phone.Text.Trim();
  /// <summary>
  /// Blank and whitespace-only lines are dropped, so " Ana ", "" and "Luis" give ["Ana", "Luis"].
  /// </summary>
  public IReadOnlyList<string> ChildNames => _children.Lines.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

  public NewFamilyDialog()
  {
    Text = "Nueva familia";
    Width = 520;
    Height = 540;
    StartPosition = FormStartPosition.CenterParent;
    Font = new("Segoe UI", 10);
    var save = RegisteredEntryDialog.Primary("Registrar familia");
    save.Click += (_, _) =>
    {
      // The last name is not required. Children are counted after blank lines are dropped, so
      // eleven names are refused while ten names with empty lines between them pass.
      if (FirstName.Length == 0 || Phone.Length == 0 || ChildNames.Count is < 1 or > 10)
      {
        MessageBox.Show("Captura nombre, teléfono y entre 1 y 10 niños.");
        return;
      }
      DialogResult = DialogResult.OK;
    };
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel, "Nombre", _firstName, "Apellidos", _lastName, "Teléfono", _phone, "Niños (uno por línea)", _children, "", save);
    Controls.Add(panel);
  }
}
