-- Central database: the tables that RealTimeServer writes (failed files) and cleans (RiskAnalysis).
-- tblErrorInfo holds the 13 columns of CreateColumnInFailedDataTable, in that order (SqlBulkCopy maps them by ordinal).
CREATE TABLE tblErrorInfo (
    Id int NULL,
    ClassifierType nvarchar(MAX) NULL,
    AgentServer nvarchar(MAX) NULL,
    FilePath nvarchar(MAX) NULL,
    ErrorMessage nvarchar(MAX) NULL,
    ErrorTime datetime NULL,
    Criticality nvarchar(MAX) NULL,
    FileServer nvarchar(MAX) NULL,
    ProfileId int NULL,
    Reserve0 int NULL,
    Reserve1 int NULL,
    Reserve2 nvarchar(MAX) NULL,
    Reserve3 nvarchar(MAX) NULL
);

CREATE TABLE RiskAnalysis (
    FilePath nvarchar(MAX) NULL,
    ClassificationType nvarchar(MAX) NULL
);
