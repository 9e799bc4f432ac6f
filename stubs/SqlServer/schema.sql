-- Stand-in for SQL Server (the POS database), used here because no SQL Server can be had on this machine.
-- The SambaPOS 5 tables that the agent reads or writes, empty, in T-SQL; the stand-in runs this file through its
-- own translator when it creates a new database file. To add a column, add a line to its table.

CREATE TABLE dbo.Tickets (
    Id                      int IDENTITY(1,1) PRIMARY KEY,
    TicketVersion           datetime,
    TicketNumber            nvarchar(50),
    Date                    datetime,
    LastOrderDate           datetime,
    LastPaymentDate         datetime,
    LastUpdateTime          datetime,
    LastModifiedUserName    nvarchar(255),
    IsClosed                bit,
    IsLocked                bit,
    RemainingAmount         decimal(16,2),
    TotalAmount             decimal(16,2),
    DepartmentId            int,
    TicketTypeId            int,
    Note                    nvarchar(max),
    TicketTags              nvarchar(max),
    TicketStates            nvarchar(max),
    TicketLogs              nvarchar(max),
    TaxIncluded             bit,
    TerminalId              int,
    TransactionDocument_Id  int,
    ExchangeRate            decimal(16,2)
);

CREATE TABLE dbo.Orders (
    Id                       int IDENTITY(1,1) PRIMARY KEY,
    TicketId                 int,
    WarehouseId              int,
    DepartmentId             int,
    MenuItemId               int,
    MenuItemName             nvarchar(255),
    PortionName              nvarchar(255),
    Price                    decimal(16,2),
    Quantity                 decimal(16,2),
    PortionCount             int,
    Locked                   bit,
    CalculatePrice           bit,
    DecreaseInventory        bit,
    IncreaseInventory        bit,
    OrderNumber              int,
    CreatingUserName         nvarchar(255),
    CreatedDateTime          datetime,
    LastUpdateDateTime       datetime,
    AccountTransactionTypeId int,
    ProductTimerValueId      int,
    GroupTagName             nvarchar(255),
    GroupTagFormat           nvarchar(255),
    Separator                nvarchar(255),
    PriceTag                 nvarchar(255),
    Tag                      nvarchar(255),
    Taxes                    nvarchar(max),
    OrderTags                nvarchar(max),
    OrderStates              nvarchar(max),
    OrderUid                 nvarchar(max)
);

CREATE TABLE dbo.TicketEntities (
    Id                int IDENTITY(1,1) PRIMARY KEY,
    Ticket_Id         int,
    EntityTypeId      int,
    EntityId          int,
    EntityName        nvarchar(255),
    AccountId         int,
    AccountTypeId     int,
    AccountName       nvarchar(255),
    EntityCustomData  nvarchar(max)
);

CREATE TABLE dbo.Entities (
    Id              int IDENTITY(1,1) PRIMARY KEY,
    Name            nvarchar(255),
    EntityTypeId    int,
    CustomData      nvarchar(max),
    Notes           nvarchar(max),
    AccountId       int,
    SearchString    nvarchar(255),
    LastUpdateTime  datetime
);

CREATE TABLE dbo.EntityTypes (
    Id                int IDENTITY(1,1) PRIMARY KEY,
    Name              nvarchar(255),
    EntityName        nvarchar(255),
    AccountTypeId     int,
    PrimaryFieldName  nvarchar(255),
    SortOrder         int
);

CREATE TABLE dbo.EntityStateValues (
    Id              int IDENTITY(1,1) PRIMARY KEY,
    EntityId        int,
    LastUpdateTime  datetime,
    EntityStates    nvarchar(max)
);

CREATE TABLE dbo.States (
    Id                    int IDENTITY(1,1) PRIMARY KEY,
    Name                  nvarchar(255),
    GroupName             nvarchar(255),
    StateType             int,
    Color                 nvarchar(50),
    ShowOnEndOfDayReport  bit,
    ShowOnProductReport   bit,
    ShowOnTicket          bit,
    SortOrder             int
);

CREATE TABLE dbo.MenuItems (
    Id         int IDENTITY(1,1) PRIMARY KEY,
    Name       nvarchar(255),
    GroupCode  nvarchar(255),
    Barcode    nvarchar(255),
    Tag        nvarchar(255),
    SortOrder  int
);

CREATE TABLE dbo.MenuItemPortions (
    Id          int IDENTITY(1,1) PRIMARY KEY,
    Name        nvarchar(255),
    MenuItemId  int,
    Multiplier  decimal(16,2)
);

CREATE TABLE dbo.MenuItemPrices (
    Id                 int IDENTITY(1,1) PRIMARY KEY,
    MenuItemPortionId  int,
    PriceTag           nvarchar(255),
    Price              decimal(16,2)
);

CREATE TABLE dbo.ScreenMenus (
    Id                       int IDENTITY(1,1) PRIMARY KEY,
    Name                     nvarchar(255),
    CategoryColumnCount      int,
    CategoryColumnWidthRate  int
);

CREATE TABLE dbo.ScreenMenuCategories (
    Id                     int IDENTITY(1,1) PRIMARY KEY,
    Name                   nvarchar(255),
    ScreenMenuId           int,
    SortOrder              int,
    MostUsedItemsCategory  bit,
    ColumnCount            int,
    MenuItemButtonHeight   int,
    MenuItemButtonColor    nvarchar(50),
    MainButtonHeight       int,
    MainButtonColor        nvarchar(50),
    MaxItems               int,
    PageCount              int,
    ImagePath              nvarchar(max)
);

CREATE TABLE dbo.ScreenMenuItems (
    Id                    int IDENTITY(1,1) PRIMARY KEY,
    Name                  nvarchar(255),
    ScreenMenuCategoryId  int,
    MenuItemId            int,
    SortOrder             int,
    Quantity              int,
    ItemPortion           nvarchar(255),
    AutoSelect            bit
);

CREATE TABLE dbo.Users (
    Id           int IDENTITY(1,1) PRIMARY KEY,
    Name         nvarchar(255),
    PinCode      nvarchar(50),
    UserRole_Id  int
);

CREATE TABLE dbo.UserRoles (
    Id            int IDENTITY(1,1) PRIMARY KEY,
    Name          nvarchar(255),
    IsAdmin       bit,
    DepartmentId  int
);

CREATE TABLE dbo.WorkPeriods (
    Id                int IDENTITY(1,1) PRIMARY KEY,
    StartDate         datetime,
    EndDate           datetime,
    StartDescription  nvarchar(max),
    EndDescription    nvarchar(max),
    LastUpdateTime    datetime
);

CREATE TABLE dbo.Payments (
    Id                     int IDENTITY(1,1) PRIMARY KEY,
    TicketId               int,
    PaymentTypeId          int,
    Name                   nvarchar(255),
    Description            nvarchar(max),
    Date                   datetime,
    AccountTransaction_Id  int,
    AccountTransactionId   int,
    TerminalId             int,
    UserId                 int,
    DepartmentId           int,
    Amount                 decimal(16,2),
    TenderedAmount         decimal(16,2),
    ExchangeRate           decimal(16,2)
);

CREATE TABLE dbo.PaymentTypes (
    Id                          int IDENTITY(1,1) PRIMARY KEY,
    Name                        nvarchar(255),
    SortOrder                   int,
    AccountTransactionType_Id   int,
    Account_Id                  int
);

CREATE TABLE dbo.Departments (
    Id            int IDENTITY(1,1) PRIMARY KEY,
    Name          nvarchar(255),
    TicketTypeId  int,
    ScreenMenuId  int,
    PriceTag      nvarchar(255),
    WarehouseId   int,
    SortOrder     int
);

CREATE TABLE dbo.TicketTypes (
    Id                      int IDENTITY(1,1) PRIMARY KEY,
    Name                    nvarchar(255),
    ScreenMenuId            int,
    TicketNumerator_Id      int,
    OrderNumerator_Id       int,
    SaleTransactionType_Id  int,
    TaxIncluded             bit
);

CREATE TABLE dbo.Numerators (
    Id            int IDENTITY(1,1) PRIMARY KEY,
    Name          nvarchar(255),
    Number        int,
    NumberFormat  nvarchar(255)
);

CREATE TABLE dbo.Terminals (
    Id                    int IDENTITY(1,1) PRIMARY KEY,
    Name                  nvarchar(255),
    IsDefault             bit,
    ReportPrinterId       int,
    TransactionPrinterId  int
);

CREATE TABLE dbo.Printers (
    Id                  int IDENTITY(1,1) PRIMARY KEY,
    Name                nvarchar(255),
    ShareName           nvarchar(255),
    PrinterType         int,
    CodePage            int,
    CharsPerLine        int,
    PageHeight          int,
    CustomPrinterName   nvarchar(255),
    CustomPrinterData   nvarchar(max),
    ReplacementPattern  nvarchar(max)
);

CREATE TABLE dbo.PrinterTemplates (
    Id          int IDENTITY(1,1) PRIMARY KEY,
    Name        nvarchar(255),
    Template    nvarchar(max),
    MergeLines  bit
);

CREATE TABLE dbo.PrintJobs (
    Id                 int IDENTITY(1,1) PRIMARY KEY,
    Name               nvarchar(255),
    WhatToPrint        int,
    ExcludeTax         bit,
    UseForPaidTickets  bit,
    SortOrder          int
);

CREATE TABLE dbo.PrinterMaps (
    Id                 int IDENTITY(1,1) PRIMARY KEY,
    PrintJobId         int,
    MenuItemGroupCode  nvarchar(255),
    MenuItemId         int,
    PrinterId          int,
    PrinterTemplateId  int,
    TerminalId         int,
    DepartmentId       int,
    TicketTypeId       int
);

CREATE TABLE dbo.AppRules (
    Id                int IDENTITY(1,1) PRIMARY KEY,
    Name              nvarchar(255),
    EventName         nvarchar(255),
    EventConstraints  nvarchar(max),
    CustomConstraint  nvarchar(max),
    RuleConstraints   nvarchar(max),
    SortOrder         int
);

CREATE TABLE dbo.AppActions (
    Id          int IDENTITY(1,1) PRIMARY KEY,
    Name        nvarchar(255),
    ActionType  nvarchar(255),
    Parameter   nvarchar(max),
    SortOrder   int
);

CREATE TABLE dbo.ActionContainers (
    Id                int IDENTITY(1,1) PRIMARY KEY,
    AppRuleId         int,
    AppActionId       int,
    Name              nvarchar(255),
    ParameterValues   nvarchar(max),
    CustomConstraint  nvarchar(max),
    SortOrder         int
);

CREATE TABLE dbo.OM_PrintJob (
    Id              int IDENTITY(1,1) PRIMARY KEY,
    Data            nvarchar(max),
    PrintedCounter  int,
    Enabled         bit,
    Performed       bit,
    PrintJobName    nvarchar(255)
);
