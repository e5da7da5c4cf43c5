-- Schema that wwDataSql.CreateNewId needs on SQL Server: the last id handed out for each table
-- and key field, and the procedure that hands out the next one.
CREATE TABLE ww_NewIDs (
    cName    char(128) NOT NULL,
    cPkField char(128) NOT NULL,
    nLastId  int NOT NULL,
    CONSTRAINT PK_ww_NewIDs PRIMARY KEY (cName, cPkField)
)
GO

-- Adds one to the last id of @cName/@cPkField, starting a row at 0 when there is none, and
-- returns the new id in @nRetval. The update lock held to the end of the transaction keeps
-- concurrent callers from reading the same id or inserting the same row.
CREATE PROCEDURE ww_NewIDSafe
    @cName char(128),
    @cPkField char(128),
    @nRetval int OUTPUT
AS
BEGIN TRANSACTION
    IF NOT EXISTS (SELECT 1 FROM ww_NewIDs WITH (UPDLOCK, HOLDLOCK)
                   WHERE cName = @cName AND cPkField = @cPkField)
        INSERT INTO ww_NewIDs (cName, cPkField, nLastId) VALUES (@cName, @cPkField, 0)

    UPDATE ww_NewIDs SET @nRetval = nLastId = nLastId + 1
        WHERE cName = @cName AND cPkField = @cPkField
COMMIT TRANSACTION
GO
