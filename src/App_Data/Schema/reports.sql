-- Report viewers (J16, J17): SR reports, their archives and export log; financial report designer
-- records and archives; the general ledger the financial reports read. Models: braneTra.GCE.Model
-- (Reports/*.cs) and braneTra.FinancialReportDesigner.Model.

-- Report formats of the company (CompanyConfiguration.GetValueAsync).
ALTER TABLE tblSMCompanyPreference ADD strReportNumberFormat NVARCHAR(50) NULL
GO
ALTER TABLE tblSMCompanyPreference ADD strReportDateFormat NVARCHAR(50) NULL
GO

-- SR reports ------------------------------------------------------------------------------
CREATE TABLE tblSRReport (
    intReportId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strModule NVARCHAR(100) NOT NULL,
    strName NVARCHAR(100) NOT NULL,
    strDescription NVARCHAR(200) NULL,
    strQuery NVARCHAR(MAX) NOT NULL,
    ysnLandscape BIT NOT NULL DEFAULT 0,
    intConcurrencyId INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblSRReportArchive (
    intReportArchiveId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intReportId INT NOT NULL,
    strReportIdentifier NVARCHAR(100) NULL,
    blbDocument VARBINARY(MAX) NULL,
    dtmCreated DATETIME NOT NULL,
    intEntityId INT NULL
)
GO
CREATE TABLE tblSRExportLog (
    intExportLogId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intReportId INT NULL,
    intEntityId INT NULL,
    strStatus NVARCHAR(50) NULL,
    strMessage NVARCHAR(MAX) NULL,
    dtmDateCreated DATETIME NULL,
    dtmDateUpdated DATETIME NULL,
    intConcurrencyId INT NOT NULL DEFAULT 0
)
GO

-- General ledger --------------------------------------------------------------------------
CREATE TABLE tblGLAccount (
    intAccountId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strAccountId NVARCHAR(40) NOT NULL,
    strDescription NVARCHAR(200) NULL,
    strLocation NVARCHAR(100) NULL
)
GO
CREATE TABLE tblGLDetail (
    intGLDetailId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intAccountId INT NOT NULL,
    dtmDate DATETIME NOT NULL,
    dblDebit NUMERIC(18,6) NOT NULL DEFAULT 0,
    dblCredit NUMERIC(18,6) NOT NULL DEFAULT 0,
    ysnIsUnposted BIT NOT NULL DEFAULT 0,
    strDescription NVARCHAR(200) NULL
)
GO

-- Financial report designer ---------------------------------------------------------------
CREATE TABLE tblFRReport (
    intReportId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strReportName NVARCHAR(150) NOT NULL,
    strDescription NVARCHAR(250) NULL,
    strReportType NVARCHAR(20) NOT NULL DEFAULT 'Single',
    dtmAsOfDate DATETIME NULL,
    intRowId INT NULL,
    intColumnId INT NULL,
    strOrientation NVARCHAR(20) NOT NULL DEFAULT 'Portrait',
    dblMarginLeft FLOAT NOT NULL DEFAULT 50,
    dblMarginRight FLOAT NOT NULL DEFAULT 50,
    dblMarginTop FLOAT NOT NULL DEFAULT 50,
    dblMarginBottom FLOAT NOT NULL DEFAULT 50,
    intConcurrencyId INT NOT NULL DEFAULT 1
)
GO
CREATE TABLE tblFRRow (
    intRowId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strRowName NVARCHAR(150) NOT NULL,
    intConcurrencyId INT NOT NULL DEFAULT 1
)
GO
CREATE TABLE tblFRRowDesign (
    intRowDetailId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intRowId INT NOT NULL,
    intRefNo INT NOT NULL,
    strDescription NVARCHAR(250) NULL,
    strRowType NVARCHAR(50) NOT NULL,
    strAccountsUsed NVARCHAR(MAX) NULL,
    strRelatedRows NVARCHAR(MAX) NULL,
    intConcurrencyId INT NOT NULL DEFAULT 1
)
GO
CREATE TABLE tblFRColumn (
    intColumnId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strColumnName NVARCHAR(150) NOT NULL,
    intConcurrencyId INT NOT NULL DEFAULT 1
)
GO
CREATE TABLE tblFRColumnDesign (
    intColumnDetailId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intColumnId INT NOT NULL,
    intRefNo INT NOT NULL,
    strColumnHeader NVARCHAR(150) NULL,
    strColumnType NVARCHAR(50) NOT NULL,
    dblWidth FLOAT NOT NULL DEFAULT 100,
    intConcurrencyId INT NOT NULL DEFAULT 1
)
GO
CREATE TABLE tblFRGroupsDetail (
    intGroupDetailId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intGroupId INT NOT NULL,
    intReportId INT NOT NULL,
    strSegmentGroup NVARCHAR(250) NULL,
    intSegmentCode INT NULL,
    intSort INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblFRReportHierarchyDetail (
    intReportHierarchyDetailId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intReportHierarchyId INT NOT NULL,
    strLevel NVARCHAR(150) NULL,
    strFilter NVARCHAR(MAX) NULL,
    intConcurrencyId INT NOT NULL DEFAULT 1
)
GO
CREATE TABLE tblFRComment (
    intCommentId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intReportId INT NOT NULL,
    strUserName NVARCHAR(100) NULL,
    dtmAdded DATETIME NULL,
    strComment NVARCHAR(MAX) NULL
)
GO
CREATE TABLE tblFRAuditLog (
    intAuditLogId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intReportId INT NOT NULL,
    intEntityId INT NOT NULL DEFAULT 0,
    strProcess NVARCHAR(250) NULL,
    strStatus NVARCHAR(50) NULL,
    dtmStarted DATETIME NULL,
    dtmEnded DATETIME NULL,
    intRecords INT NOT NULL DEFAULT 0,
    strMessage NVARCHAR(MAX) NULL
)
GO
CREATE TABLE tblFRArchive (
    intArchiveId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intReportId INT NOT NULL,
    blbReport VARBINARY(MAX) NULL,
    strReportName NVARCHAR(150) NULL,
    strDescription NVARCHAR(250) NULL,
    dtmAsOfDate DATETIME NULL,
    strGUID NVARCHAR(100) NULL,
    intEntityId INT NOT NULL DEFAULT 0,
    dtmDateCreated DATETIME NULL,
    strType NVARCHAR(50) NULL,
    strStatus NVARCHAR(50) NULL,
    intRowId INT NULL,
    intColumnId INT NULL,
    ysnDrilldown BIT NULL,
    intRowConcurrencyId INT NULL,
    intColumnConcurrencyId INT NULL,
    intHierarchyId INT NULL,
    strHierarchyName NVARCHAR(MAX) NULL,
    intHierarchyConcurrencyId INT NULL,
    intFromArchiveId INT NULL,
    strDrillFilter NVARCHAR(MAX) NULL,
    intConcurrencyId INT NULL
)
GO
