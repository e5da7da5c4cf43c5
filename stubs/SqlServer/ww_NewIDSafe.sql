-- Stand-in twin of sql/ww_NewIDSafe.sql, run on SQLite by the SQL Server stand-in: adds one to
-- the last id of a table's key field, starting a row at 0 when there is none, and returns it.
-- A new row starts at 0, so it is inserted as 1. The single upsert is atomic under concurrent callers.
CREATE TABLE IF NOT EXISTS ww_NewIDs (cName TEXT NOT NULL, cPkField TEXT NOT NULL,
    nLastId INTEGER NOT NULL, PRIMARY KEY (cName, cPkField));
INSERT INTO ww_NewIDs (cName, cPkField, nLastId) VALUES (@cName, @cPkField, 1)
    ON CONFLICT (cName, cPkField) DO UPDATE SET nLastId = nLastId + 1
    RETURNING nLastId;
