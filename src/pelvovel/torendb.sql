-- The tables and the function that torendb.Init reads. Batches are separated by GO lines.
CREATE TABLE Assets (
	Id int NOT NULL PRIMARY KEY,
	Symbol nvarchar(50) NOT NULL,
	Descp nvarchar(200) NULL
);
CREATE TABLE Accounts (
	Id int NOT NULL PRIMARY KEY,
	Descp nvarchar(200) NULL,
	CurrencyZ nvarchar(10) NULL,
	IsShadow bit NOT NULL DEFAULT 0,
	IsInternal bit NOT NULL DEFAULT 0
);
CREATE TABLE users (
	id int NOT NULL PRIMARY KEY,
	name nvarchar(100) NOT NULL,
	DealerZ nvarchar(20) NULL
);
-- Parameters of each user; AccountId and AssetId 0 hold the value for the user as a whole.
CREATE TABLE UserParams (
	UserId int NOT NULL,
	AccountId int NOT NULL,
	AssetId int NOT NULL,
	Name nvarchar(100) NOT NULL,
	Val nvarchar(max) NULL,
	PRIMARY KEY (UserId, AccountId, AssetId, Name)
);
GO
CREATE SCHEMA pkit;
GO
CREATE FUNCTION pkit.getparamkit(@userid int, @accountid int, @assetid int, @name nvarchar(100))
RETURNS nvarchar(max)
AS
BEGIN
	RETURN (SELECT Val FROM UserParams WHERE UserId = @userid AND AccountId = @accountid AND AssetId = @assetid AND Name = @name)
END
GO
