-- The tables and columns that the web service's queries use, in the plainest form that SQLite
-- runs (sqlite3 FILE < schema.sql). Flags hold the text 'True' or 'False'.

CREATE TABLE Company (
    CompanyID INTEGER PRIMARY KEY,
    Name NVARCHAR(100)
);

CREATE TABLE Customer (
    CustomerID INTEGER PRIMARY KEY,
    CompanyID INTEGER,
    Active NVARCHAR(5) DEFAULT 'True',
    Inactivated NVARCHAR(5) DEFAULT 'False',
    AssignedOurReferenceID INTEGER,
    CustomerNumber NVARCHAR(30),
    OrganisationNumber NVARCHAR(30),
    Name NVARCHAR(100),
    Address1 NVARCHAR(100),
    Address2 NVARCHAR(100),
    ZipCode NVARCHAR(30),
    City NVARCHAR(100),
    Country NVARCHAR(100),
    Phone NVARCHAR(30),
    Fax NVARCHAR(30),
    Web NVARCHAR(100),
    Email NVARCHAR(100),
    NoVat NVARCHAR(5) DEFAULT 'False',
    Price NVARCHAR(30),
    Interest NVARCHAR(30),
    Campaign NVARCHAR(100),
    Other NVARCHAR(4000),
    BillSameAddress NVARCHAR(5) DEFAULT 'True',
    BillName NVARCHAR(100),
    BillAddress1 NVARCHAR(100),
    BillAddress2 NVARCHAR(100),
    BillZipCode NVARCHAR(30),
    BillCity NVARCHAR(100),
    BillCountry NVARCHAR(100),
    YourReference NVARCHAR(100),
    OurReference NVARCHAR(100),
    BillScheme NVARCHAR(30),
    BillIntervall NVARCHAR(30),
    BillDate NVARCHAR(30),
    Fee NVARCHAR(30),
    FeeID NVARCHAR(30),
    BillFee NVARCHAR(30),
    BillFeeID NVARCHAR(30),
    LateFee NVARCHAR(30),
    LateFeeID NVARCHAR(30),
    Ignore NVARCHAR(5) DEFAULT 'False',
    IgnoreBillRemind NVARCHAR(5) DEFAULT 'False',
    IgnorePrint NVARCHAR(5) DEFAULT 'False',
    IgnorePrintFile NVARCHAR(5) DEFAULT 'False',
    ListFinalised NVARCHAR(5) DEFAULT 'False',
    ListReturn NVARCHAR(5) DEFAULT 'False',
    ListPriority NVARCHAR(5) DEFAULT 'False',
    ListFollowUp NVARCHAR(5) DEFAULT 'False',
    ListIgnore NVARCHAR(5) DEFAULT 'False',
    ListDateTimeFrom DATETIME DEFAULT '1900-01-01 00:00:00',
    ListDateTimeTo DATETIME DEFAULT '2100-01-01 00:00:00',
    ListNote NVARCHAR(4000)
);

CREATE TABLE CustomerGroup (
    CustomerGroupID INTEGER PRIMARY KEY,
    Active NVARCHAR(5) DEFAULT 'True',
    Name NVARCHAR(100)
);

CREATE TABLE CustomerGroupPost (
    CustomerGroupPostID INTEGER PRIMARY KEY,
    Active NVARCHAR(5) DEFAULT 'True',
    CustomerGroupID INTEGER,
    CustomerID INTEGER
);

CREATE TABLE OurReference (
    OurReferenceID INTEGER PRIMARY KEY,
    Active NVARCHAR(5) DEFAULT 'True',
    UserName NVARCHAR(100)
);

CREATE TABLE Command (
    CommandID INTEGER PRIMARY KEY,
    Active NVARCHAR(5) DEFAULT 'True',
    CommandString NVARCHAR(4000),
    DateCreated DATETIME,
    UserCreated NVARCHAR(100)
);

CREATE TABLE History (
    HistoryID INTEGER PRIMARY KEY,
    Active NVARCHAR(5),
    TableName NVARCHAR(100),
    TableID NVARCHAR(30),
    DateCreated NVARCHAR(30),
    UserCreated NVARCHAR(100)
);

CREATE TABLE HistoryBoolean (HistoryBooleanID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value NVARCHAR(5));
CREATE TABLE HistoryInt (HistoryIntID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value INTEGER);
CREATE TABLE HistoryFloat (HistoryFloatID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value FLOAT);
CREATE TABLE HistoryDate (HistoryDateID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value NVARCHAR(30));
CREATE TABLE HistoryNvarchar0 (HistoryNvarchar0ID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value NVARCHAR(1));
CREATE TABLE HistoryNvarchar30 (HistoryNvarchar30ID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value NVARCHAR(30));
CREATE TABLE HistoryNvarchar100 (HistoryNvarchar100ID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value NVARCHAR(100));
CREATE TABLE HistoryNvarchar300 (HistoryNvarchar300ID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value NVARCHAR(300));
CREATE TABLE HistoryNvarchar2000 (HistoryNvarchar2000ID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value NVARCHAR(2000));
CREATE TABLE HistoryNvarchar4000 (HistoryNvarchar4000ID INTEGER PRIMARY KEY, Active NVARCHAR(5), HistoryID INTEGER, ColumnName NVARCHAR(100), Value NVARCHAR(4000));
