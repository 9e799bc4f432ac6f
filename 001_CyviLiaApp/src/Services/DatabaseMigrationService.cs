namespace CyviLia.App.Services;

/// <summary>
/// Creates the agent's own tables in the POS database; running it again changes nothing.
/// </summary>
public sealed class DatabaseMigrationService(ISambaSettingsService settingsService)
{
    public async Task MigrateAsync(CancellationToken cancellationToken)
    {
        await using var db = await PosSql.OpenAsync(settingsService, cancellationToken);
        // LineTotal keeps the line's own rounding (PurchaseInvoiceLineDraft.LineTotal).
        await db.ExecuteAsync(@"IF OBJECT_ID(N'dbo.CyviLia_PurchaseInvoices', N'U') IS NULL
CREATE TABLE dbo.CyviLia_PurchaseInvoices (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Kind int NOT NULL,
    FirmName nvarchar(200) NOT NULL,
    InvoiceDate datetime NOT NULL);
IF OBJECT_ID(N'dbo.CyviLia_PurchaseInvoiceLines', N'U') IS NULL
CREATE TABLE dbo.CyviLia_PurchaseInvoiceLines (
    Id int IDENTITY(1,1) PRIMARY KEY,
    InvoiceId int NOT NULL,
    MenuItemId int NULL,
    ProductName nvarchar(200) NOT NULL,
    Quantity decimal(18,3) NOT NULL,
    SalePrice decimal(18,3) NOT NULL,
    UnitPrice decimal(18,3) NOT NULL,
    LineTotal decimal(18,2) NOT NULL,
    IncludeInRemainingReport bit NOT NULL);");
    }
}
