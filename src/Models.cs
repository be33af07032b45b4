/*
 * Defines the data shapes the cashier works with: immutable records for branch configuration, time
 * billing and exit quotes, plus mutable DTOs that System.Text.Json fills from the server's catalog
 * download. JsonPropertyName maps each Spanish wire name onto an English property, so renaming a
 * C# property has no effect on parsing, but changing an attribute string breaks deserialization.
 * Property initializers supply defaults that remain when a field is absent from the payload.
 * Several flags arrive as integers rather than booleans.
 */
using System.Text.Json.Serialization;

namespace Ludoteca.Cashier;

/// <summary>
/// Pairs a minute threshold with a per-minute price; BranchConfig carries a list of these alongside
/// its base PricePerMinute.
/// </summary>
public sealed record TariffTier(int AfterMinute, decimal PricePerMinute);
/// <summary>
/// The trailing ticket layout parameters are optional, and their defaults match BranchDto's
/// initializers, so a config built without them matches a payload that omitted those fields.
/// </summary>
public sealed record BranchConfig(int Id, string Name, string TimeZone, decimal PricePerMinute, int ToleranceMinutes,
    bool DaycareEnabled, decimal DaycarePrice, IReadOnlyList<TariffTier> Tariffs,
    int TicketWidth = 80, int TicketFontAdjust = 0, decimal TicketMarginMm = 3m, int TicketBorderPx = 1);

/// <summary>
/// Minutes are kept as separate consumed, balance, overage and charged counts next to the money
/// Charge, and Blocks gives the per-block breakdown behind that charge.
/// </summary>
public sealed record TimeState(string Status, TimeSpan Elapsed, TimeSpan Clock, int ConsumedMinutes, int BalanceMinutes, int OverageMinutes, int ChargedMinutes, decimal Charge, IReadOnlyList<TimeChargeBlock> Blocks);
/// <summary>
/// Covers a list of visits rather than a single one, so the minute and money totals are aggregates
/// across all of them.
/// </summary>
public sealed record ExitQuote(IReadOnlyList<VisitItem> Visits, int ConsumedMinutes, int BalanceDebited, int LostMinutes, int ChargedMinutes, decimal Total, int BalanceAfter);
public sealed record ReceiptItem(long Id, string Type, string Folio, string Body, DateTimeOffset CreatedAt);

/// <summary>
/// Top-level catalog payload. The collections start empty, so an absent array yields an empty list,
/// while Cash is nullable and stays null when the payload has no caja object.
/// </summary>
internal sealed class CatalogEnvelope
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    /// <summary>
    /// DateTimeOffset keeps the offset sent with the server's timestamp.
    /// </summary>
    [JsonPropertyName("servidor_utc")]
    public DateTimeOffset ServerUtc { get; set; }

    [JsonPropertyName("sucursal")]
    public BranchDto Branch { get; set; } = new();

    [JsonPropertyName("operador")]
    public OperatorDto Operator { get; set; } = new();

    [JsonPropertyName("caja")]
    public CashDto? Cash { get; set; }

    [JsonPropertyName("productos")]
    public List<ProductDto> Products { get; set; } = [];

    [JsonPropertyName("paquetes")]
    public List<PackageDto> Packages { get; set; } = [];

    [JsonPropertyName("clientes")]
    public List<ClientDto> Clients { get; set; } = [];

    [JsonPropertyName("ninos")]
    public List<ChildDto> Children { get; set; } = [];

    [JsonPropertyName("accesos_activos")]
    public List<VisitDto> ActiveVisits { get; set; } = [];
}

/// <summary>
/// Ticket fields default to 80, 3 and 1, matching BranchConfig's optional parameters. When the
/// payload omits the zone, TimeZone falls back to an IANA zone id.
/// </summary>
internal sealed class BranchDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string Name { get; set; } = "";

    [JsonPropertyName("precio_minuto")]
    public decimal PricePerMinute { get; set; }

    [JsonPropertyName("tarifas")]
    public List<TariffDto> Tariffs { get; set; } = [];

    [JsonPropertyName("tolerancia_minutos")]
    public int ToleranceMinutes { get; set; }

    [JsonPropertyName("zona_horaria")]
    public string TimeZone { get; set; } = "America/Mexico_City";

    /// <summary>
    /// This is an integer flag on the wire, whereas BranchConfig.DaycareEnabled is a bool, so
    /// building one from the other needs a conversion.
    /// </summary>
    [JsonPropertyName("guarderia_habilitada")]
    public int DaycareEnabled { get; set; }

    [JsonPropertyName("guarderia_costo_estancia")]
    public decimal DaycarePrice { get; set; }

    [JsonPropertyName("ticket_ancho")]
    public int TicketWidth { get; set; } = 80;

    [JsonPropertyName("ticket_margen_mm")]
    public decimal TicketMarginMm { get; set; } = 3;

    [JsonPropertyName("ticket_marco_px")]
    public int TicketBorderPx { get; set; } = 1;

    [JsonPropertyName("ticket_fuente_ajuste")]
    public int TicketFontAdjust { get; set; }
}

internal sealed class TariffDto
{
    [JsonPropertyName("despues_minuto")]
    public int AfterMinute { get; set; }

    [JsonPropertyName("precio_minuto")]
    public decimal PricePerMinute { get; set; }
}

internal sealed class OperatorDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string Name { get; set; } = "";

    [JsonPropertyName("rol")]
    public string Role { get; set; } = "";
}

internal sealed class CashDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// Kept as the raw payload string rather than parsed into a date type.
    /// </summary>
    [JsonPropertyName("apertura")]
    public string OpenedAt { get; set; } = "";

    [JsonPropertyName("monto_inicial")]
    public decimal OpeningAmount { get; set; }

    /// <summary>
    /// Nullable, so an absent or null value stays distinct from zero.
    /// </summary>
    [JsonPropertyName("efectivo_esperado")]
    public decimal? ExpectedCash { get; set; }
}

internal sealed class ProductDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("codigo")]
    public string Code { get; set; } = "";

    [JsonPropertyName("nombre")]
    public string Name { get; set; } = "";

    [JsonPropertyName("precio")]
    public decimal Price { get; set; }

    /// <summary>
    /// Stock is decimal, which allows fractional quantities.
    /// </summary>
    [JsonPropertyName("stock")]
    public decimal Stock { get; set; }
}

internal sealed class PackageDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string Name { get; set; } = "";

    [JsonPropertyName("minutos")]
    public int Minutes { get; set; }

    [JsonPropertyName("precio")]
    public decimal Price { get; set; }

    [JsonPropertyName("giros_ruleta")]
    public int RouletteSpins { get; set; }
}

/// <summary>
/// First and last names arrive separately, unlike the single Name that the search rows display.
/// </summary>
internal sealed class ClientDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nombre")]
    public string FirstName { get; set; } = "";

    [JsonPropertyName("apellidos")]
    public string LastName { get; set; } = "";

    [JsonPropertyName("telefono")]
    public string Phone { get; set; } = "";

    [JsonPropertyName("minutos_disponibles")]
    public int AvailableMinutes { get; set; }

    /// <summary>
    /// EntrySearch shows this value over a fixed 5, so 3 becomes "3 / 5".
    /// </summary>
    [JsonPropertyName("recargas_fidelidad")]
    public int LoyaltyProgress { get; set; }

    [JsonPropertyName("recompensas_fidelidad")]
    public int LoyaltyRewards { get; set; }
}

internal sealed class ChildDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("cliente_id")]
    public int ClientId { get; set; }

    [JsonPropertyName("nombre")]
    public string FirstName { get; set; } = "";

    [JsonPropertyName("apellidos")]
    public string LastName { get; set; } = "";

    [JsonPropertyName("alergias")]
    public string Allergies { get; set; } = "";

    [JsonPropertyName("notas")]
    public string Notes { get; set; } = "";
}

internal sealed class VisitDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("nino_id")]
    public int ChildId { get; set; }

    [JsonPropertyName("cliente_id")]
    public int ClientId { get; set; }

    [JsonPropertyName("sucursal_id")]
    public int BranchId { get; set; }

    [JsonPropertyName("sucursal")]
    public string BranchName { get; set; } = "";

    [JsonPropertyName("nino")]
    public string ChildName { get; set; } = "";

    [JsonPropertyName("tutor")]
    public string Guardian { get; set; } = "";

    [JsonPropertyName("telefono")]
    public string Phone { get; set; } = "";

    [JsonPropertyName("persona_entrega")]
    public string DropoffPerson { get; set; } = "";

    /// <summary>
    /// Parsed as DateTimeOffset, keeping whatever offset the server sends.
    /// </summary>
    [JsonPropertyName("hora_entrada_utc")]
    public DateTimeOffset EnteredAtUtc { get; set; }

    [JsonPropertyName("minutos_al_entrar")]
    public int AssignedMinutes { get; set; }

    [JsonPropertyName("tolerancia_minutos")]
    public int ToleranceMinutes { get; set; }

    /// <summary>
    /// QuickEntry and the Daycare field below are integer flags, like DaycareEnabled.
    /// </summary>
    [JsonPropertyName("entrada_rapida")]
    public int QuickEntry { get; set; }

    [JsonPropertyName("grupo_acceso")]
    public string GroupId { get; set; } = "";

    /// <summary>
    /// Defaults to "saldo" when the payload omits the field.
    /// </summary>
    [JsonPropertyName("modo_cobro")]
    public string ChargeMode { get; set; } = "saldo";

    /// <summary>
    /// Holds a JSON document as a string inside the payload, so a second parse is needed to read it
    /// as tariffs.
    /// </summary>
    [JsonPropertyName("tarifa_snapshot")]
    public string TariffJson { get; set; } = "";

    [JsonPropertyName("guarderia_contratada")]
    public int Daycare { get; set; }
}
