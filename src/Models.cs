using System.Text.Json;
using System.Text.Json.Serialization;
using Ludoteca.Cashier.Data;

namespace Ludoteca.Cashier;

/// <summary>
/// AfterMinute marks where PricePerMinute starts to apply within a stay.
/// </summary>
public sealed record TariffTier(int AfterMinute, decimal PricePerMinute);
/// <summary>
/// Ticket settings have defaults so branch data without them still loads.
/// </summary>
public sealed record BranchConfig(int Id, string Name, string TimeZone, decimal PricePerMinute, int ToleranceMinutes,
    bool DaycareEnabled, decimal DaycarePrice, IReadOnlyList<TariffTier> Tariffs,
    int TicketWidth = 80, int TicketFontAdjust = 0, decimal TicketMarginMm = 3m, int TicketBorderPx = 1);
