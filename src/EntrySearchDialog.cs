/*
 * Loads clients, children and active visits once in the constructor, and reruns the search over
 * those same snapshots each time the query text changes. Each search rebuilds the grid and the
 * parallel _rows list in the same loop, so grid row i always holds _rows[i]. Choose reads the
 * current grid row and refuses a child whose visit is still active. Otherwise it fills ClientId,
 * and ChildId in children mode, before setting DialogResult, so the caller reads them only after
 * an OK.
 */
using Ludoteca.Cashier.Data;

namespace Ludoteca.Cashier;

/// <summary>
/// Finds a family, or a child when <c>children</c> is set, for a registered entry. The chosen row
/// gives ClientId, and ChildId in children mode; a child already inside cannot be chosen.
/// </summary>
public sealed class EntrySearchDialog : Form
{
  private readonly TextBox _query = new() { Width = 600 };
  private readonly DataGridView _grid;
  /// <summary>
  /// Holds the result objects in grid order. Choose maps the current grid row back to its result by
  /// index, so this list and the grid must be cleared and filled together.
  /// </summary>
  private readonly List<object> _rows = [];

  public int ClientId { get; private set; }
  /// <summary>
  /// Stays null in family mode, because only the ChildSearchResult case sets it.
  /// </summary>
  public int? ChildId { get; private set; }

  public EntrySearchDialog(LocalStore store, bool children)
  {
    // These lists are read once here, so a search never reloads them; a visit that starts while
    // the dialog is open does not show until it is reopened.
    var clients = store.Clients();
    var allChildren = store.Children();
    var visits = store.ActiveVisits(false);
    Text = children ? "Buscar niño" : "Buscar familia";
    Width = 980;
    Height = 620;
    StartPosition = FormStartPosition.CenterParent;
    Font = new("Segoe UI", 10);
    _grid = children
      ? RegisteredEntryDialog.Grid("Niño", "Familia", "Teléfono", "Saldo (min)", "Frecuente", "Estado")
      : RegisteredEntryDialog.Grid("Familia", "Teléfono", "Niños", "Saldo (min)", "Frecuente", "Dentro");
    _grid.Width = 900;
    _grid.Height = 380;

    void Search()
    {
      // Both lists are cleared before refilling; leaving one of them filled would shift every
      // index that Choose reads.
      _rows.Clear();
      _grid.Rows.Clear();
      if (children)
      {
        foreach (var row in EntrySearch.Children(clients, allChildren, visits, _query.Text))
        {
          _rows.Add(row);
          _grid.Rows.Add(row.Child, row.Family, row.Phone, row.Balance, row.Frequent, row.Status);
        }
      }
      else
      {
        foreach (var row in EntrySearch.Families(clients, allChildren, visits, _query.Text))
        {
          _rows.Add(row);
          _grid.Rows.Add(row.Family, row.Phone, row.Children, row.Balance, row.Frequent, row.Status);
        }
      }
    }

    _query.TextChanged += (_, _) => Search();
    _grid.CellDoubleClick += (_, args) =>
    {
      // RowIndex is -1 for the column header, so a double-click on a header does not choose.
      if (args.RowIndex >= 0) Choose();
    };
    var choose = RegisteredEntryDialog.Primary("Seleccionar");
    choose.Click += (_, _) => Choose();
    var panel = RegisteredEntryDialog.Stack();
    RegisteredEntryDialog.Add(panel, children ? "Nombre del niño" : "Familia o teléfono", _query, "Resultados", _grid, "", choose);
    Controls.Add(panel);
    // Fills the grid before any typing, using the empty query.
    Search();
  }

  private void Choose()
  {
    var index = _grid.CurrentRow?.Index ?? -1;
    // With no current row, or an index past _rows, the switch gets null and falls to the default
    // message.
    switch (index >= 0 && index < _rows.Count ? _rows[index] : null)
    {
      // This guarded case is tested first, so a child already inside is refused before the plain
      // child case below can take it; the dialog stays open.
      case ChildSearchResult child when child.ActiveVisitId is not null:
        MessageBox.Show($"{child.Child} ya está {child.Status.ToLowerInvariant()}.");
        return;
      case ChildSearchResult child:
        ClientId = child.ClientId;
        ChildId = child.ChildId;
        break;
      case FamilySearchResult family:
        ClientId = family.ClientId;
        break;
      default:
        MessageBox.Show("Selecciona un resultado.");
        return;
    }
    // Setting DialogResult closes the modal dialog, and the caller then reads ClientId and
    // ChildId.
    DialogResult = DialogResult.OK;
  }
}
