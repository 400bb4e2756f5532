-- Stand-in for SQL Server: the tables of the SQLite file that stubs/SqlServer serves over TDS.
-- Declared types are exactly INT, BIGINT, NVARCHAR or VARBINARY: the server maps them to int, bigint,
-- nvarchar(max) and varbinary(max) result columns.

-- The version pair dbo.CNBV reports; a new database holds the pair this build expects.
CREATE TABLE VERSION (TV NVARCHAR NOT NULL, SPV NVARCHAR NOT NULL);
INSERT INTO VERSION (TV, SPV) VALUES ('2.7.0.85405', '2.7.0.55905');

-- Document generation triggers; STAT is NULL while pending, then 0 (picked) or 2 (failed).
CREATE TABLE TRIGGERS
(
    TBB INT NOT NULL,
    TID BIGINT NOT NULL,
    UBB INT NOT NULL,
    UID BIGINT NOT NULL,
    HOBB INT NOT NULL,
    HOID BIGINT NOT NULL,
    RID INT NOT NULL,
    STAT INT,
    PRIMARY KEY (TBB, TID)
);

-- One row per request: the template file, output type and the language with its fallback.
CREATE TABLE REQUESTS
(
    IID BIGINT NOT NULL PRIMARY KEY,
    FIL VARBINARY,
    OTYP INT NOT NULL,
    LANG INT NOT NULL,
    FBLANG INT NOT NULL
);

-- The request's data rows, one per row ID and language; dbo.LQNB_GDGTPD takes each ID in LANG,
-- or in FBLANG when the ID has no row in LANG.
CREATE TABLE REQUESTDATA
(
    IID BIGINT NOT NULL,
    ID BIGINT NOT NULL,
    PID BIGINT,
    FLD NVARCHAR,
    PPTH NVARCHAR,
    IRPTH NVARCHAR,
    TYP INT,
    LANG INT NOT NULL,
    VTXT NVARCHAR,
    VFIL VARBINARY,
    PRIMARY KEY (IID, ID, LANG)
);

-- The outcome dbo.LQNB_WDGO stores per request (replaced when written again).
CREATE TABLE OUTCOMES
(
    IID BIGINT NOT NULL PRIMARY KEY,
    ERRCOD INT,
    ERRMSG NVARCHAR,
    FIL VARBINARY
);
