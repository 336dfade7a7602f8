-- The ERP database that Dorvitec.Business reads and writes: the tables and columns its SQL uses,
-- and pn_UpdateRightFromChannelGroup. Run batch by batch (GO ends a batch) on an empty catalog.

CREATE TABLE [Right] (
    UserNo varchar(50) NOT NULL PRIMARY KEY,
    UserName nvarchar(50) NULL,
    Description nvarchar(200) NULL,
    Password varchar(100) NULL,
    WarehouseID varchar(50) NULL,
    CustomerID varchar(50) NULL,
    ZoneID varchar(50) NULL,
    SuperPower bit NULL,
    M_USher_OR_R decimal(18,4) NULL,
    TranSet bit NULL,
    Discount decimal(18,4) NULL,
    UnPosted bit NULL,
    OverCredit bit NULL,
    ModiOrdersPrice bit NULL,
    Rebate decimal(18,4) NULL,
    MobileTel varchar(50) NULL,
    MobileTelType varchar(50) NULL,
    ShutOut bit NULL,
    Region nvarchar(200) NULL,
    Lock bit NULL,
    LockDate datetime NULL,
    Company_ID varchar(50) NULL,
    ChannelID varchar(50) NULL,
    isAdmin bit NULL,
    OrganizationID uniqueidentifier NULL,
    FindBillDays smallint NULL
)
CREATE TABLE [RightGroup] (
    UserNo varchar(50) NOT NULL,
    GroupID varchar(50) NOT NULL
)
CREATE TABLE [RightAdd] (
    UserNo varchar(50) NOT NULL,
    ModuleID varchar(50) NOT NULL,
    AddNew bit NULL,
    Modify bit NULL,
    DeleteRec bit NULL,
    ReadRec bit NULL,
    Post bit NULL,
    AddIn bit NULL
)
CREATE TABLE [RightCompany] (
    UserNo varchar(50) NOT NULL,
    Company_ID varchar(50) NOT NULL
)
CREATE TABLE [RightBrand] (
    UserNo varchar(50) NOT NULL,
    Brand varchar(50) NOT NULL
)
CREATE TABLE [RightWare] (
    UserNo varchar(50) NOT NULL,
    Warehouse_No varchar(50) NOT NULL
)
CREATE TABLE [RightWareEdit] (
    UserNo varchar(50) NOT NULL,
    Warehouse_No varchar(50) NOT NULL
)
CREATE TABLE [RightCust] (
    UserNo varchar(50) NOT NULL,
    Customer_ID varchar(50) NOT NULL
)
CREATE TABLE [RightCustEdit] (
    UserNo varchar(50) NOT NULL,
    Customer_ID varchar(50) NOT NULL
)
CREATE TABLE [RightSupply] (
    UserNo varchar(50) NOT NULL,
    Supply_No varchar(50) NOT NULL
)
CREATE TABLE [RightMaterial_Type] (
    UserNo varchar(50) NOT NULL,
    Material_Type varchar(50) NOT NULL
)
CREATE TABLE [RightStore] (
    UserNo varchar(50) NOT NULL,
    Store_ID varchar(50) NOT NULL
)
CREATE TABLE [RightRepOffice] (
    UserNo varchar(50) NOT NULL,
    RepOffice_ID varchar(50) NOT NULL
)
CREATE TABLE [RightChannelGroup] (
    UserNo varchar(50) NOT NULL,
    GroupID varchar(50) NOT NULL
)
CREATE TABLE [RightCostAccount] (
    UserNo varchar(50) NOT NULL,
    CostAccountNo varchar(50) NOT NULL
)
CREATE TABLE [RightCostAccountEdit] (
    UserNo varchar(50) NOT NULL,
    CostAccountNo varchar(50) NOT NULL
)
CREATE TABLE [RightOrganization] (
    ID uniqueidentifier NOT NULL PRIMARY KEY,
    ParentID uniqueidentifier NULL,
    Organization nvarchar(100) NULL,
    Depth int NULL
)
CREATE TABLE [Right_WechatUserId] (
    UserNo varchar(50) NOT NULL,
    WechatUserId varchar(100) NOT NULL
)
CREATE TABLE [PasswordHistory] (
    UserNo varchar(50) NOT NULL,
    Password varchar(100) NULL,
    BuildDate datetime NOT NULL
)
CREATE TABLE [GroupRight] (
    GroupID varchar(50) NOT NULL PRIMARY KEY,
    GroupName nvarchar(100) NULL,
    ChannelID varchar(50) NULL,
    OrganizationID uniqueidentifier NULL
)
CREATE TABLE [GroupRightAdd] (
    GroupID varchar(50) NOT NULL,
    ModuleID varchar(50) NOT NULL,
    AddNew bit NULL,
    Modify bit NULL,
    DeleteRec bit NULL,
    ReadRec bit NULL,
    Post bit NULL,
    AddIn bit NULL
)
CREATE TABLE [ChannelGroup] (
    GroupID varchar(50) NOT NULL PRIMARY KEY,
    GroupName nvarchar(100) NULL,
    ChannelID varchar(50) NULL,
    OrganizationID uniqueidentifier NULL
)
CREATE TABLE [ChannelGroupCompany] (
    GroupID varchar(50) NOT NULL,
    Company_ID varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupBrand] (
    GroupID varchar(50) NOT NULL,
    Brand varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupWare] (
    GroupID varchar(50) NOT NULL,
    Warehouse_No varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupCust] (
    GroupID varchar(50) NOT NULL,
    Customer_ID varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupSupply] (
    GroupID varchar(50) NOT NULL,
    Supply_No varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupMaterial_Type] (
    GroupID varchar(50) NOT NULL,
    Material_Type varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupStore] (
    GroupID varchar(50) NOT NULL,
    Store_ID varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupWareEdit] (
    GroupID varchar(50) NOT NULL,
    Warehouse_No varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupCustEdit] (
    GroupID varchar(50) NOT NULL,
    Customer_ID varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupRepOffice] (
    GroupID varchar(50) NOT NULL,
    RepOffice_ID varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupCostAccount] (
    GroupID varchar(50) NOT NULL,
    CostAccountNo varchar(50) NOT NULL
)
CREATE TABLE [ChannelGroupCostAccountEdit] (
    GroupID varchar(50) NOT NULL,
    CostAccountNo varchar(50) NOT NULL
)
CREATE TABLE [UIModuleNet] (
    ID int NOT NULL PRIMARY KEY,
    ParentID int NULL,
    Depth int NULL,
    ModuleID varchar(50) NOT NULL,
    ModuleName nvarchar(100) NULL,
    isModule bit NULL,
    isReport bit NULL,
    SoftExplain varchar(1000) NULL,
    isVisible bit NULL,
    FileName varchar(200) NULL,
    Parameters varchar(200) NULL,
    IsShowDialog bit NULL,
    FullTypeName varchar(200) NULL,
    ImageKey varchar(50) NULL,
    VersionType varchar(50) NULL,
    DisplayIndex int NULL
)
CREATE TABLE [UIModule] (
    ID int NOT NULL PRIMARY KEY,
    ParentID int NULL,
    Depth int NULL,
    ModuleID varchar(50) NOT NULL,
    ModuleName nvarchar(100) NULL,
    isModule bit NULL,
    isReport bit NULL,
    SoftExplain varchar(1000) NULL,
    isVisible bit NULL
)
CREATE TABLE [Options] (
    Name varchar(50) NOT NULL PRIMARY KEY,
    Data nvarchar(200) NULL
)
CREATE TABLE [ReportScheme] (
    SchemeID varchar(50) NOT NULL PRIMARY KEY,
    ModuleID varchar(50) NOT NULL,
    UserNo varchar(50) NOT NULL
)
CREATE TABLE [ReportSchemeField] (
    SchemeID varchar(50) NOT NULL,
    FieldID varchar(50) NOT NULL,
    IsMust bit NOT NULL DEFAULT 0
)
CREATE TABLE [Customer] (
    Customer_ID varchar(50) NOT NULL PRIMARY KEY,
    Abbrev nvarchar(50) NULL,
    Customer_Na nvarchar(100) NULL,
    ParentChannelID varchar(50) NULL,
    Company_ID varchar(50) NULL
)
CREATE TABLE [Company] (
    Company_ID varchar(50) NOT NULL PRIMARY KEY,
    Company_Abv nvarchar(50) NULL,
    Company_Na nvarchar(100) NULL
)
CREATE TABLE [Warehouse] (
    Warehouse_No varchar(50) NOT NULL PRIMARY KEY,
    Warehouse_Na nvarchar(100) NULL,
    ChannelID varchar(50) NULL
)
CREATE TABLE [Supply] (
    Supply_No varchar(50) NOT NULL PRIMARY KEY,
    Supply_Abv nvarchar(50) NULL,
    Supply_Na nvarchar(100) NULL
)
CREATE TABLE [Store] (
    Store_ID varchar(50) NOT NULL PRIMARY KEY,
    Store_Abv nvarchar(50) NULL,
    Store_Na nvarchar(100) NULL
)
CREATE TABLE [RepOffice] (
    RepOffice_ID varchar(50) NOT NULL PRIMARY KEY,
    RepOffice_Abv nvarchar(50) NULL
)
CREATE TABLE [CostAccount] (
    CostAccountNo varchar(50) NOT NULL PRIMARY KEY,
    Abbrev nvarchar(50) NULL
)
GO

-- Replaces the company, brand, warehouse, customer, supplier, rep-office and cost-account rights of
-- every user in the table named by @UserTable with those of all the user's channel groups.
CREATE PROCEDURE pn_UpdateRightFromChannelGroup
    @UserTable VARCHAR(100)
AS
BEGIN
    EXEC ('
DELETE FROM RightCompany WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightCompany (UserNo, Company_ID)
    SELECT DISTINCT u.UserNo, g.Company_ID FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupCompany g ON g.GroupID = r.GroupID
DELETE FROM RightBrand WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightBrand (UserNo, Brand)
    SELECT DISTINCT u.UserNo, g.Brand FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupBrand g ON g.GroupID = r.GroupID
DELETE FROM RightWare WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightWare (UserNo, Warehouse_No)
    SELECT DISTINCT u.UserNo, g.Warehouse_No FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupWare g ON g.GroupID = r.GroupID
DELETE FROM RightWareEdit WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightWareEdit (UserNo, Warehouse_No)
    SELECT DISTINCT u.UserNo, g.Warehouse_No FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupWareEdit g ON g.GroupID = r.GroupID
DELETE FROM RightCust WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightCust (UserNo, Customer_ID)
    SELECT DISTINCT u.UserNo, g.Customer_ID FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupCust g ON g.GroupID = r.GroupID
DELETE FROM RightCustEdit WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightCustEdit (UserNo, Customer_ID)
    SELECT DISTINCT u.UserNo, g.Customer_ID FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupCustEdit g ON g.GroupID = r.GroupID
DELETE FROM RightSupply WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightSupply (UserNo, Supply_No)
    SELECT DISTINCT u.UserNo, g.Supply_No FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupSupply g ON g.GroupID = r.GroupID
DELETE FROM RightRepOffice WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightRepOffice (UserNo, RepOffice_ID)
    SELECT DISTINCT u.UserNo, g.RepOffice_ID FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupRepOffice g ON g.GroupID = r.GroupID
DELETE FROM RightCostAccount WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightCostAccount (UserNo, CostAccountNo)
    SELECT DISTINCT u.UserNo, g.CostAccountNo FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupCostAccount g ON g.GroupID = r.GroupID
DELETE FROM RightCostAccountEdit WHERE UserNo IN (SELECT UserNo FROM [' + @UserTable + '])
INSERT INTO RightCostAccountEdit (UserNo, CostAccountNo)
    SELECT DISTINCT u.UserNo, g.CostAccountNo FROM [' + @UserTable + '] u
        INNER JOIN RightChannelGroup r ON r.UserNo = u.UserNo
        INNER JOIN ChannelGroupCostAccountEdit g ON g.GroupID = r.GroupID
')
END
GO
