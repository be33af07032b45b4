namespace Ludoteca.Cashier;

/// <summary>
/// QA data for the visual and sync self-checks: one branch with daycare and a tariff tier, one
/// family with two children and a balance, a product and a package, and no open register.
/// </summary>
internal static class SelfTest
{
    public static CatalogEnvelope Catalog() => new()
    {
        Version = 1,
        ServerUtc = DateTimeOffset.UtcNow,
        Branch = new()
        {
            Id = 1,
            Name = "Sucursal QA",
            PricePerMinute = 2m,
            ToleranceMinutes = 10,
            DaycareEnabled = 1,
            DaycarePrice = 45m,
            Tariffs = [new() { AfterMinute = 60, PricePerMinute = 1.5m }]
        },
        Operator = new() { Id = 1, Name = "Cajero QA", Role = "cajero" },
        Products = [new() { Id = 200, Code = "JUGO", Name = "Jugo QA", Price = 20m, Stock = 10 }],
        Packages = [new() { Id = 100, Name = "30 minutos", Minutes = 30, Price = 65m }],
        Clients = [new() { Id = 10, FirstName = "Familia", LastName = "QA", Phone = "4430000010", AvailableMinutes = 120, LoyaltyProgress = 2 }],
        Children =
        [
            new() { Id = 20, ClientId = 10, FirstName = "José", LastName = "QA" },
            new() { Id = 21, ClientId = 10, FirstName = "Valeria", LastName = "QA" }
        ]
    };
}
