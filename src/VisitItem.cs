/*
 * Immutable records carry a visit at a branch with its timing, charge and sync fields, a queued
 * operation with its attempt count and last error, and one priced span of a time charge.
 */
namespace Ludoteca.Cashier;

/// <summary>
/// ServerId, ClientId and ChildId are nullable, so a visit can exist without them.
/// </summary>
public sealed record VisitItem(
    string LocalId,
    int? ServerId,
    int BranchId,
    string BranchName,
    int? ClientId,
    int? ChildId,
    string ChildName,
    string GuardianName,
    string Phone,
    DateTimeOffset EnteredAt,
    int AssignedMinutes,
    int ToleranceMinutes,
    string ChargeMode,
    string TariffJson,
    bool QuickEntry,
    bool Daycare,
    string GroupId,
    string Status,
    string SyncStatus);

public sealed record PendingOperation(
    string Id,
    string Type,
    string Payload,
    string Status,
    int Attempts,
    string LastError,
    DateTimeOffset CreatedAt);

/// <summary>
/// Subtotal is stored as passed in; nothing here derives it from Minutes and PricePerMinute.
/// </summary>
public sealed record TimeChargeBlock(int From, int To, int Minutes, decimal PricePerMinute, decimal Subtotal);
