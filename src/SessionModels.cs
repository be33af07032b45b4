/*
 * Immutable records holding products, minute packages, clients and children linked by ClientId,
 * compared by value rather than by reference.
 */
namespace Ludoteca.Cashier;

public sealed record ProductItem(int Id, string Code, string Name, decimal Price, decimal Stock);

public sealed record PackageItem(int Id, string Name, int Minutes, decimal Price, int RouletteSpins);

/// <summary>
/// The loyalty counters default to zero when callers omit them.
/// </summary>
public sealed record ClientItem(int Id, string Name, string Phone, int AvailableMinutes, int LoyaltyProgress = 0, int LoyaltyRewards = 0);

public sealed record ChildItem(int Id, int ClientId, string Name, string Allergies, string Notes);
