/*
 * Filters locally cached clients and children for the cashier's entry lookup, matching a query
 * regardless of case, surrounding spaces or accents. Both searches first build a display row for
 * every candidate, joining children and visits by client or child id. They then filter, sort by
 * the displayed name and keep at most 100 rows. Normalize is applied once to the query and again
 * to each candidate field, so both sides are compared in the same folded form.
 */
using System.Globalization;
using System.Text;

namespace Ludoteca.Cashier;

public static class EntrySearch
{
    public static List<FamilySearchResult> Families(IReadOnlyList<ClientItem> clients, IReadOnlyList<ChildItem> children, IReadOnlyList<VisitItem> visits, string query)
    {
        // A blank or null query normalizes to an empty needle, which lets every row through the
        // filter below.
        var needle = Normalize(query);
        return clients.Select(client =>
        {
            var family = children.Where(child => child.ClientId == client.Id).ToList();
            var inside = visits.Where(visit => visit.ClientId == client.Id).ToList();
            // A row is built for every client before any filtering, so the query is tested against
            // the row's Family and Phone values rather than against raw ids.
            return new FamilySearchResult(
                client.Id,
                client.Name,
                client.Phone,
                family.Count == 0 ? "Sin niños registrados" : string.Join(", ", family.Select(child => child.Name)),
                client.AvailableMinutes,
                $"{client.LoyaltyProgress} / 5",
                inside.Count == 0 ? "Sin niños dentro" : string.Join("; ", inside.Select(visit => $"{visit.ChildName} en {visit.BranchName}")));
        })
            .Where(row => needle.Length == 0 || Contains(row.Family, needle) || Contains(row.Phone, needle))
            .OrderBy(row => row.Family)
            .Take(100)
            .ToList();
    }

    public static List<ChildSearchResult> Children(IReadOnlyList<ClientItem> clients, IReadOnlyList<ChildItem> children, IReadOnlyList<VisitItem> visits, string query)
    {
        var needle = Normalize(query);
        // ToDictionary throws if two clients share an Id; children whose ClientId has no entry
        // here are dropped by the next Where.
        var families = clients.ToDictionary(client => client.Id);
        return children
            .Where(child => families.ContainsKey(child.ClientId))
            .Select(child =>
            {
                var client = families[child.ClientId];
                // Only the first visit for the child is used; with none, the row reads as
                // available and carries a null LocalId.
                var visit = visits.FirstOrDefault(candidate => candidate.ChildId == child.Id);
                return new ChildSearchResult(
                    client.Id,
                    child.Id,
                    child.Name,
                    client.Name,
                    client.Phone,
                    client.AvailableMinutes,
                    $"{client.LoyaltyProgress} / 5",
                    visit is null ? "Disponible para entrar" : $"Dentro en {visit.BranchName}",
                    visit?.LocalId);
            })
            .Where(row => needle.Length == 0 || Contains(row.Child, needle))
            .OrderBy(row => row.Child)
            .Take(100)
            .ToList();
    }

    private static bool Contains(string value, string normalizedNeedle)
    {
        return Normalize(value).Contains(normalizedNeedle, StringComparison.Ordinal);
    }

    private static string Normalize(string value)
    {
        // Decomposing to FormD splits accented letters into a base letter plus combining marks, so
        // "  Niño " becomes "nin" plus a tilde mark plus "o", and the loop drops the mark, giving
        // "nino".
        var formD = (value ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(formD.Length);
        foreach (var character in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark) builder.Append(character);
        }
        // Recomposing to FormC rejoins any remaining sequences so both sides reach the ordinal
        // Contains in the same form.
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
