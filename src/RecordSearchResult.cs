/*
 * Flat result rows for family searches and child searches, with balances kept as integers.
 */
namespace Ludoteca.Cashier;

public sealed record FamilySearchResult(
  int ClientId,
  string Family,
  string Phone,
  string Children,
  int Balance,
  string Frequent,
  string Status);

public sealed record ChildSearchResult(
  int ClientId,
  int ChildId,
  string Child,
  string Family,
  string Phone,
  int Balance,
  string Frequent,
  string Status,
  string ActiveVisitId);
