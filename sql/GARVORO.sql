-- GARVORO Server: the SQL Server schema of TypeSync 3 (tables and stored procedures that the code calls).
-- Apply to an empty database: sqlcmd -S <server> -d GARVORO -i sql/GARVORO.sql

CREATE TABLE [Distributors] (
    [id] nvarchar(50) NOT NULL PRIMARY KEY,
    [Name] nvarchar(255),
    [ProgramId] nvarchar(50),
    [Code] nvarchar(50),
    [Server] nvarchar(255),
    [Port] int,
    [AutomaticExchange] int NOT NULL DEFAULT 0,
    [CloudServer] nvarchar(255),
    [UserName] nvarchar(255),
    [Password] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [devices] (
    [ID] nvarchar(50) NOT NULL PRIMARY KEY,
    [Soft] nvarchar(255),
    [Serial] nvarchar(255),
    [Login] nvarchar(255),
    [Password] nvarchar(255),
    [Company] nvarchar(255),
    [ActivationCode] nvarchar(255),
    [IsServer] int,
    [AddressOfServer] nvarchar(255),
    [Port] int,
    [DistributorID] nvarchar(50),
    [Allowed] bit
)
GO
CREATE TABLE [exchange] (
    [_id] nvarchar(50) NOT NULL,
    [ID] nvarchar(50),
    [Distributor] nvarchar(50),
    [DeviceID] nvarchar(50) NOT NULL,
    [dataTable] nvarchar(50) NOT NULL,
    [Updated] datetime,
    [UpdatedOld] datetime,
    [Sent] int NOT NULL DEFAULT 0,
    [Type] nvarchar(1)
)
GO
CREATE TABLE [UpdateDataTable] (
    [Distributor] nvarchar(50) NOT NULL,
    [dataTable] nvarchar(50) NOT NULL,
    [Updated] datetime
)
GO
CREATE TABLE [clients] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [companies] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [storages] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [manufacturers] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [goodsgroups] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [paymenttypes] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [types_of_order] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [units_of_measurement] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [addresses] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Client] nvarchar(50),
    [Address] nvarchar(255),
    [IndividualPrice] nvarchar(50),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [prices] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [Visible] int,
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [goods] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [ManufacturerId] nvarchar(50),
    [GroupId] nvarchar(50),
    [Units_of_measurementId] nvarchar(50),
    [URL] nvarchar(255),
    [SCUOfGood] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [rates] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [OwnerId] nvarchar(50),
    [Rate] float,
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [stocks] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [OwnerId] nvarchar(50),
    [Quantity] float,
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [units] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [OwnerId] nvarchar(50),
    [Units_of_measurementId] nvarchar(50),
    [Barcode] nvarchar(255),
    [Rate] float,
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [Statuses] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [Name] nvarchar(255),
    [IsError] int,
    [IsBlock] int,
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [OrderStatus] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [OwnerId] nvarchar(50),
    [StatusDate] datetime,
    [Status] nvarchar(255),
    [Comment] nvarchar(255),
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [OrderStringAccept] (
    [_id] nvarchar(50) NOT NULL DEFAULT CONVERT(nvarchar(50), NEWID()) PRIMARY KEY,
    [id] nvarchar(50) NOT NULL,
    [Distributor] nvarchar(50) NOT NULL,
    [OwnerId] nvarchar(50),
    [Item] nvarchar(50),
    [Cost] float,
    [Quantity] float,
    [Amount] float,
    [Discount] float,
    [Total] float,
    [Processing] int NOT NULL DEFAULT 0,
    [Deleted] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [OrderCap] (
    [id] nvarchar(50) NOT NULL PRIMARY KEY,
    [Distributor] nvarchar(50),
    [DeviceID] nvarchar(50),
    [Serial] nvarchar(255),
    [DateOfOrder] datetime,
    [DeliveryDate] datetime,
    [Client] nvarchar(50),
    [AddressOfDelivery] nvarchar(50),
    [Company] nvarchar(50),
    [PlaceOfStorage] nvarchar(50),
    [Price] nvarchar(50),
    [TypeOfOrder] nvarchar(50),
    [TypeOfPayment] nvarchar(50),
    [DateOfUpdatePrice] datetime,
    [OrdersKey] nvarchar(50),
    [Latitude] float,
    [Longitude] float,
    [Accuracy] float,
    [Provider] nvarchar(50),
    [Processing] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [OrderString] (
    [id] nvarchar(50) NOT NULL,
    [OwnerId] nvarchar(50) NOT NULL,
    [OrderId] nvarchar(50),
    [Distributor] nvarchar(50),
    [Barcode] nvarchar(255),
    [Item] nvarchar(50),
    [Cost] float,
    [Quantity] float,
    [Amount] float,
    [Discount] float,
    [Total] float
)
GO
CREATE TABLE [OrderOfMoney] (
    [id] nvarchar(50) NOT NULL PRIMARY KEY,
    [Distributor] nvarchar(50),
    [DeviceID] nvarchar(50),
    [Serial] nvarchar(255),
    [DateOfOrder] datetime,
    [Client] nvarchar(50),
    [AddressOfDelivery] nvarchar(50),
    [Company] nvarchar(50),
    [TypeOfPayment] nvarchar(50),
    [Summ] float,
    [Latitude] float,
    [Longitude] float,
    [Accuracy] float,
    [Provider] nvarchar(50),
    [Processing] int NOT NULL DEFAULT 0,
    [Updated] datetime NOT NULL DEFAULT GETDATE()
)
GO
CREATE TABLE [GPSData] (
    [id] nvarchar(50) NOT NULL PRIMARY KEY,
    [Serial] nvarchar(255),
    [Latitude] float,
    [Longitude] float,
    [Accuracy] float,
    [Altitude] float,
    [Bearing] float,
    [Speed] float,
    [Provider] nvarchar(50),
    [Time] datetime
)
GO
CREATE PROCEDURE [Update_clients]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [clients] SET [Name] = @Name, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [clients] ([id], [Distributor], [Name], [Deleted]) VALUES (@id, @Distributor, @Name, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_companies]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [companies] SET [Name] = @Name, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [companies] ([id], [Distributor], [Name], [Deleted]) VALUES (@id, @Distributor, @Name, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_storages]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [storages] SET [Name] = @Name, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [storages] ([id], [Distributor], [Name], [Deleted]) VALUES (@id, @Distributor, @Name, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_manufacturers]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [manufacturers] SET [Name] = @Name, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [manufacturers] ([id], [Distributor], [Name], [Deleted]) VALUES (@id, @Distributor, @Name, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_goodsgroups]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [goodsgroups] SET [Name] = @Name, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [goodsgroups] ([id], [Distributor], [Name], [Deleted]) VALUES (@id, @Distributor, @Name, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_paymenttypes]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [paymenttypes] SET [Name] = @Name, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [paymenttypes] ([id], [Distributor], [Name], [Deleted]) VALUES (@id, @Distributor, @Name, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_types_of_order]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [types_of_order] SET [Name] = @Name, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [types_of_order] ([id], [Distributor], [Name], [Deleted]) VALUES (@id, @Distributor, @Name, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_units_of_measurement]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [units_of_measurement] SET [Name] = @Name, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [units_of_measurement] ([id], [Distributor], [Name], [Deleted]) VALUES (@id, @Distributor, @Name, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_addresses]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Client nvarchar(50) = NULL,
    @Address nvarchar(255) = NULL,
    @IndividualPrice nvarchar(50) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [addresses] SET [Name] = @Name, [Client] = @Client, [Address] = @Address, [IndividualPrice] = @IndividualPrice, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [addresses] ([id], [Distributor], [Name], [Client], [Address], [IndividualPrice], [Deleted]) VALUES (@id, @Distributor, @Name, @Client, @Address, @IndividualPrice, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_prices]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Visible int = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [prices] SET [Name] = @Name, [Visible] = @Visible, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [prices] ([id], [Distributor], [Name], [Visible], [Deleted]) VALUES (@id, @Distributor, @Name, @Visible, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_goods]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @ManufacturerId nvarchar(50) = NULL,
    @GroupId nvarchar(50) = NULL,
    @Units_of_measurementId nvarchar(50) = NULL,
    @URL nvarchar(255) = NULL,
    @SCUOfGood nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [goods] SET [Name] = @Name, [ManufacturerId] = @ManufacturerId, [GroupId] = @GroupId, [Units_of_measurementId] = @Units_of_measurementId, [URL] = @URL, [SCUOfGood] = @SCUOfGood, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [goods] ([id], [Distributor], [Name], [ManufacturerId], [GroupId], [Units_of_measurementId], [URL], [SCUOfGood], [Deleted]) VALUES (@id, @Distributor, @Name, @ManufacturerId, @GroupId, @Units_of_measurementId, @URL, @SCUOfGood, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_rates]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @OwnerId nvarchar(50) = NULL,
    @Rate float = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [rates] SET [OwnerId] = @OwnerId, [Rate] = @Rate, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor AND [OwnerId] = @OwnerId;
    IF @@ROWCOUNT = 0
        INSERT INTO [rates] ([id], [Distributor], [OwnerId], [Rate], [Deleted]) VALUES (@id, @Distributor, @OwnerId, @Rate, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_stocks]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @OwnerId nvarchar(50) = NULL,
    @Quantity float = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [stocks] SET [OwnerId] = @OwnerId, [Quantity] = @Quantity, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor AND [OwnerId] = @OwnerId;
    IF @@ROWCOUNT = 0
        INSERT INTO [stocks] ([id], [Distributor], [OwnerId], [Quantity], [Deleted]) VALUES (@id, @Distributor, @OwnerId, @Quantity, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_units]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @OwnerId nvarchar(50) = NULL,
    @Units_of_measurementId nvarchar(50) = NULL,
    @Barcode nvarchar(255) = NULL,
    @Rate float = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [units] SET [OwnerId] = @OwnerId, [Units_of_measurementId] = @Units_of_measurementId, [Barcode] = @Barcode, [Rate] = @Rate, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor AND [OwnerId] = @OwnerId;
    IF @@ROWCOUNT = 0
        INSERT INTO [units] ([id], [Distributor], [OwnerId], [Units_of_measurementId], [Barcode], [Rate], [Deleted]) VALUES (@id, @Distributor, @OwnerId, @Units_of_measurementId, @Barcode, @Rate, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_Statuses]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @IsError int = NULL,
    @IsBlock int = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [Statuses] SET [Name] = @Name, [IsError] = @IsError, [IsBlock] = @IsBlock, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [Statuses] ([id], [Distributor], [Name], [IsError], [IsBlock], [Deleted]) VALUES (@id, @Distributor, @Name, @IsError, @IsBlock, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_OrderStatus]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @OwnerId nvarchar(50) = NULL,
    @Name nvarchar(255) = NULL,
    @Adress nvarchar(255) = NULL,
    @IndividualPrice nvarchar(255) = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [OrderStatus] SET [OwnerId] = @OwnerId, [StatusDate] = @Name, [Status] = @Adress, [Comment] = @IndividualPrice, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE() WHERE [id] = @id AND [Distributor] = @Distributor AND [OwnerId] = @OwnerId;
    IF @@ROWCOUNT = 0
        INSERT INTO [OrderStatus] ([id], [Distributor], [OwnerId], [StatusDate], [Status], [Comment], [Deleted]) VALUES (@id, @Distributor, @OwnerId, @Name, @Adress, @IndividualPrice, ISNULL(@Deleted, 0));
END
GO
CREATE PROCEDURE [Update_OrderStringAccept]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @OwnerId nvarchar(50) = NULL,
    @Item nvarchar(50) = NULL,
    @Cost float = NULL,
    @Quantity float = NULL,
    @Amount float = NULL,
    @Discount float = NULL,
    @Total float = NULL,
    @Deleted int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [OrderStringAccept] SET [OwnerId] = @OwnerId, [Item] = @Item, [Cost] = @Cost, [Quantity] = @Quantity, [Amount] = @Amount, [Discount] = @Discount, [Total] = @Total, [Deleted] = ISNULL(@Deleted, 0), [Updated] = GETDATE(), [Processing] = 1 WHERE [id] = @id AND [Distributor] = @Distributor AND [OwnerId] = @OwnerId;
    IF @@ROWCOUNT = 0
        INSERT INTO [OrderStringAccept] ([id], [Distributor], [OwnerId], [Item], [Cost], [Quantity], [Amount], [Discount], [Total], [Deleted], [Processing]) VALUES (@id, @Distributor, @OwnerId, @Item, @Cost, @Quantity, @Amount, @Discount, @Total, ISNULL(@Deleted, 0), 1);
END
GO
CREATE PROCEDURE [Update_UpdateDataTable]
    @dataTable nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @UpdateDateTime datetime = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [UpdateDataTable] SET [Updated] = @UpdateDateTime WHERE [dataTable] = @dataTable AND [Distributor] = @Distributor;
    IF @@ROWCOUNT = 0
        INSERT INTO [UpdateDataTable] ([Distributor], [dataTable], [Updated]) VALUES (@Distributor, @dataTable, @UpdateDateTime);
END
GO
CREATE PROCEDURE [Update_Exchange_Status]
    @id nvarchar(50) = NULL,
    @OwnerId nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @DeviceID nvarchar(50) = NULL,
    @dataTable nvarchar(50) = NULL,
    @Updated datetime = NULL
AS
BEGIN
    SET NOCOUNT ON;
    -- a document sent to another server: its id is the exchange row's _id
    UPDATE [exchange] SET [Updated] = @Updated, [Sent] = 1 WHERE [_id] = @id AND [DeviceID] = @DeviceID AND [dataTable] = @dataTable;
    IF @@ROWCOUNT = 0
        INSERT INTO [exchange] ([_id], [ID], [Distributor], [DeviceID], [dataTable], [Updated], [Sent]) VALUES (@id, @id, ISNULL(@Distributor, @DeviceID), @DeviceID, @dataTable, @Updated, 1);
END
GO
CREATE PROCEDURE [Update_OrderCap]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @DeviceID nvarchar(50) = NULL,
    @Serial nvarchar(255) = NULL,
    @DateOfOrder datetime = NULL,
    @DeliveryDate datetime = NULL,
    @Client nvarchar(50) = NULL,
    @AddressOfDelivery nvarchar(50) = NULL,
    @Company nvarchar(50) = NULL,
    @PlaceOfStorage nvarchar(50) = NULL,
    @Price nvarchar(50) = NULL,
    @TypeOfOrder nvarchar(50) = NULL,
    @TypeOfPayment nvarchar(50) = NULL,
    @DateOfUpdatePrice datetime = NULL,
    @OrdersKey nvarchar(50) = NULL,
    @Latitude float = NULL,
    @Longitude float = NULL,
    @Accuracy float = NULL,
    @Provider nvarchar(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    -- Processing = 1 until Confirm_Order: the order's strings are being written
    UPDATE [OrderCap] SET [Distributor] = @Distributor, [DeviceID] = @DeviceID, [Serial] = @Serial, [DateOfOrder] = @DateOfOrder, [DeliveryDate] = @DeliveryDate, [Client] = @Client, [AddressOfDelivery] = @AddressOfDelivery, [Company] = @Company, [PlaceOfStorage] = @PlaceOfStorage, [Price] = @Price, [TypeOfOrder] = @TypeOfOrder, [TypeOfPayment] = @TypeOfPayment, [DateOfUpdatePrice] = @DateOfUpdatePrice, [OrdersKey] = @OrdersKey, [Latitude] = @Latitude, [Longitude] = @Longitude, [Accuracy] = @Accuracy, [Provider] = @Provider, [Processing] = 1, [Updated] = GETDATE() WHERE [id] = @id;
    IF @@ROWCOUNT = 0
        INSERT INTO [OrderCap] ([id], [Distributor], [DeviceID], [Serial], [DateOfOrder], [DeliveryDate], [Client], [AddressOfDelivery], [Company], [PlaceOfStorage], [Price], [TypeOfOrder], [TypeOfPayment], [DateOfUpdatePrice], [OrdersKey], [Latitude], [Longitude], [Accuracy], [Provider], [Processing]) VALUES (@id, @Distributor, @DeviceID, @Serial, @DateOfOrder, @DeliveryDate, @Client, @AddressOfDelivery, @Company, @PlaceOfStorage, @Price, @TypeOfOrder, @TypeOfPayment, @DateOfUpdatePrice, @OrdersKey, @Latitude, @Longitude, @Accuracy, @Provider, 1);
END
GO
CREATE PROCEDURE [Update_OrderString]
    @id nvarchar(50) = NULL,
    @OwnerId nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @Barcode nvarchar(255) = NULL,
    @Item nvarchar(50) = NULL,
    @Cost float = NULL,
    @Quantity float = NULL,
    @Amount float = NULL,
    @Discount float = NULL,
    @Total float = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [OrderString] SET [Distributor] = @Distributor, [Barcode] = @Barcode, [Item] = @Item, [Cost] = @Cost, [Quantity] = @Quantity, [Amount] = @Amount, [Discount] = @Discount, [Total] = @Total WHERE [id] = @id AND [OwnerId] = @OwnerId;
    IF @@ROWCOUNT = 0
        INSERT INTO [OrderString] ([id], [OwnerId], [OrderId], [Distributor], [Barcode], [Item], [Cost], [Quantity], [Amount], [Discount], [Total]) VALUES (@id, @OwnerId, @OwnerId, @Distributor, @Barcode, @Item, @Cost, @Quantity, @Amount, @Discount, @Total);
END
GO
CREATE PROCEDURE [Confirm_Order]
    @id nvarchar(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [OrderCap] SET [Processing] = 0, [Updated] = GETDATE() WHERE [id] = @id;
END
GO
CREATE PROCEDURE [Update_OrderOfMoney]
    @id nvarchar(50) = NULL,
    @Distributor nvarchar(50) = NULL,
    @DeviceID nvarchar(50) = NULL,
    @Serial nvarchar(255) = NULL,
    @DateOfOrder datetime = NULL,
    @Client nvarchar(50) = NULL,
    @AddressOfDelivery nvarchar(50) = NULL,
    @Company nvarchar(50) = NULL,
    @TypeOfPayment nvarchar(50) = NULL,
    @Summ float = NULL,
    @Latitude float = NULL,
    @Longitude float = NULL,
    @Accuracy float = NULL,
    @Provider nvarchar(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [OrderOfMoney] SET [Distributor] = @Distributor, [DeviceID] = @DeviceID, [Serial] = @Serial, [DateOfOrder] = @DateOfOrder, [Client] = @Client, [AddressOfDelivery] = @AddressOfDelivery, [Company] = @Company, [TypeOfPayment] = @TypeOfPayment, [Summ] = @Summ, [Latitude] = @Latitude, [Longitude] = @Longitude, [Accuracy] = @Accuracy, [Provider] = @Provider, [Processing] = 1, [Updated] = GETDATE() WHERE [id] = @id;
    IF @@ROWCOUNT = 0
        INSERT INTO [OrderOfMoney] ([id], [Distributor], [DeviceID], [Serial], [DateOfOrder], [Client], [AddressOfDelivery], [Company], [TypeOfPayment], [Summ], [Latitude], [Longitude], [Accuracy], [Provider], [Processing]) VALUES (@id, @Distributor, @DeviceID, @Serial, @DateOfOrder, @Client, @AddressOfDelivery, @Company, @TypeOfPayment, @Summ, @Latitude, @Longitude, @Accuracy, @Provider, 1);
END
GO
CREATE PROCEDURE [Confirm_OrderOfMoney]
    @id nvarchar(50) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE [OrderOfMoney] SET [Processing] = 0, [Updated] = GETDATE() WHERE [id] = @id;
END
GO
