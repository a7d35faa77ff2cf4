-- Company database schema (T-SQL): the tables, views and columns that the EF models
-- (braneTra.GCE.Model, braneTra.Web.Models.ApplicationDbContext) and the site's SQL use.

-- Entities ------------------------------------------------------------------------------
CREATE TABLE tblEMEntity (
    intEntityId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strName NVARCHAR(100) NULL,
    strEmail NVARCHAR(100) NULL,
    strMobile NVARCHAR(50) NULL,
    strMobileLookup NVARCHAR(50) NULL,
    strPhoneCountry NVARCHAR(100) NULL,
    strFormatCountry NVARCHAR(50) NULL,
    strFormatArea NVARCHAR(50) NULL,
    strFormatLocal NVARCHAR(50) NULL,
    intAreaCityLength INT NULL,
    intCountryId INT NULL,
    ysnActive BIT NOT NULL DEFAULT 1,
    strDateFormat NVARCHAR(50) NULL,
    strNumberFormat NVARCHAR(50) NULL
)
GO
-- The credential is the ASP.NET Identity user; strPassword is AES-encrypted text.
CREATE TABLE tblEMEntityCredential (
    intEntityId INT NOT NULL PRIMARY KEY,
    strUserName NVARCHAR(100) NULL,
    strPassword NVARCHAR(MAX) NULL,
    strSecurityStamp NVARCHAR(MAX) NULL,
    ysnTFAEnabled BIT NOT NULL DEFAULT 0,
    intAccessFailedCount INT NOT NULL DEFAULT 0,
    dtmLockoutEndDateUtc DATETIME NULL,
    ysnLockoutEnabled BIT NOT NULL DEFAULT 0,
    strTFASecretKey NVARCHAR(100) NULL,
    strTFACodeNotifMedium NVARCHAR(50) NULL,
    strTFACurrentCode NVARCHAR(50) NULL,
    strAzureADUserName NVARCHAR(100) NULL,
    strADUserName NVARCHAR(100) NULL,
    strApiKey NVARCHAR(100) NULL,
    strApiSecret NVARCHAR(MAX) NULL,
    intConcurrencyId INT NOT NULL DEFAULT 0,
    intGridLayoutConcurrencyId INT NOT NULL DEFAULT 0,
    intCompanyGridLayoutConcurrencyId INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblEMEntityToContact (
    intEntityToContactId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityId INT NULL,
    intEntityContactId INT NULL,
    intEntityLocationId INT NULL,
    intEntityRoleId INT NULL,
    ysnDefaultContact BIT NOT NULL DEFAULT 0,
    ysnPortalAccess BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblEMEntityToRole (
    intEntityToRoleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityId INT NOT NULL DEFAULT 0,
    intEntityRoleId INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblEMEntityType (
    intEntityTypeId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityId INT NOT NULL DEFAULT 0,
    strType NVARCHAR(50) NULL
)
GO
CREATE TABLE tblPREmployee (
    intEntityId INT NOT NULL PRIMARY KEY,
    intRank INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblARSalesperson (
    intEntityId INT NOT NULL PRIMARY KEY,
    strDriverNumber NVARCHAR(100) NULL
)
GO
CREATE VIEW vyuEMEntityContact AS
SELECT ec.intEntityId, ec.intEntityContactId, ec.ysnDefaultContact,
    c.strEmail, c.strMobile, c.strMobileLookup AS strMobileLookUp,
    c.strPhoneCountry, c.strFormatCountry, c.strFormatArea, c.strFormatLocal,
    c.intAreaCityLength, c.intCountryId
FROM tblEMEntityToContact ec
INNER JOIN tblEMEntity c ON c.intEntityId = ec.intEntityContactId
GO

-- Users and security ----------------------------------------------------------------------
CREATE TABLE tblSMUserRole (
    intUserRoleID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strName NVARCHAR(100) NULL,
    strRoleType NVARCHAR(50) NULL,
    ysnAdmin BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblSMUserSecurity (
    intEntityId INT NOT NULL PRIMARY KEY,
    strUserName NVARCHAR(100) NULL,
    strFirstName NVARCHAR(100) NULL,
    strMiddleName NVARCHAR(100) NULL,
    strLastName NVARCHAR(100) NULL,
    strDashboardRole NVARCHAR(50) NULL,
    intCompanyLocationId INT NULL,
    intUserRoleID INT NOT NULL DEFAULT 0,
    intSecurityPolicyId INT NULL,
    intLanguageId INT NULL,
    ysnAdmin BIT NOT NULL DEFAULT 0,
    ysnDisabled BIT NOT NULL DEFAULT 0,
    ysnSecurityPolicyUpdated BIT NOT NULL DEFAULT 0,
    ysnUnrestricted BIT NOT NULL DEFAULT 0,
    ysnStoreManager BIT NOT NULL DEFAULT 0,
    ysnStoreDPRDetail BIT NOT NULL DEFAULT 0,
    ysnEnableMonitoring BIT NOT NULL DEFAULT 0,
    strDateFormat NVARCHAR(50) NULL,
    strNumberFormat NVARCHAR(50) NULL
)
GO
CREATE TABLE tblSMSecurityPolicy (
    intSecurityPolicyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intLockUserAccountAfter INT NOT NULL DEFAULT 0,
    intLockUserAccountDuration INT NOT NULL DEFAULT 0,
    intPasswordExpires INT NOT NULL DEFAULT 0,
    intRememberMeExpiration INT NOT NULL DEFAULT 0,
    intReqCaptchaAfter INT NOT NULL DEFAULT 0,
    intLockIdleUserAfter INT NOT NULL DEFAULT 0,
    intEnforcePasswordHistory INT NOT NULL DEFAULT 0,
    strAfterHoursLogin NVARCHAR(50) NULL,
    dtmBusHoursStartTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    dtmBusHoursEndTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    ysnReqTwoFactorAuth BIT NOT NULL DEFAULT 0,
    ysnAllowUserToChangePassword BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblSMUserSecurityCompanyLocationRolePermission (
    intUserSecurityCompanyLocationRolePermissionId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityUserSecurityId INT NOT NULL DEFAULT 0,
    intCompanyLocationId INT NOT NULL DEFAULT 0,
    intUserRoleId INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblSMCompanyLocation (
    intCompanyLocationId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strLocationName NVARCHAR(100) NULL,
    strLocationNumber NVARCHAR(50) NULL
)
GO
CREATE TABLE tblSCLastScaleSetup (
    intLastScaleSetupId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityUserSecurityId INT NOT NULL DEFAULT 0,
    intScaleSetupId INT NULL
)
GO
CREATE TABLE tblSMUserSecurityPasswordHistory (
    intUserSecurityPasswordHistoryId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityId INT NOT NULL DEFAULT 0,
    strPassword NVARCHAR(MAX) NULL,
    dtmDateChange DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)
GO
CREATE TABLE tblSMUserLogin (
    intUserLoginId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityId INT NOT NULL DEFAULT 0,
    strResult NVARCHAR(100) NULL,
    dtmDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)
GO
CREATE TABLE tblSMTrustedComputer (
    intTrustedComputerId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityId INT NOT NULL DEFAULT 0,
    strBrowser NVARCHAR(100) NULL,
    strOS NVARCHAR(100) NULL,
    strDevice NVARCHAR(100) NULL,
    strToken NVARCHAR(100) NULL,
    dtmTokenExpiration DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    dtmLastLogin DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    intConcurrencyId INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblSMConnectedUser (
    intConnectedUserId INT IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO

-- Company ---------------------------------------------------------------------------------
CREATE TABLE tblSMCompanySetup (
    intCompanySetupID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strCompanyName NVARCHAR(100) NULL,
    imgCompanyLogo VARBINARY(MAX) NULL,
    ysnGlobalLogo BIT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblSMCompanyPreference (
    intCompanyPreferenceId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strEnvironmentType NVARCHAR(50) NULL,
    ysnLegacyIntegration BIT NOT NULL DEFAULT 0,
    ysnADEnabled BIT NOT NULL DEFAULT 0,
    strADDomain NVARCHAR(100) NULL,
    strADGroup NVARCHAR(100) NULL,
    strSMTPHost NVARCHAR(100) NULL,
    intSMTPPort INT NOT NULL DEFAULT 0,
    strSMTPUserName NVARCHAR(100) NULL,
    strSMTPPassword NVARCHAR(MAX) NULL,
    strSMTPFromEmail NVARCHAR(100) NULL,
    strSMTPFromName NVARCHAR(100) NULL,
    strSMTPSsl NVARCHAR(50) NULL,
    strIDPSasURI NVARCHAR(MAX) NULL,
    strIDPEndpointURI NVARCHAR(MAX) NULL,
    strIDPApiKey NVARCHAR(MAX) NULL,
    strAzureApplicationInsightsInstrumentationKey NVARCHAR(100) NULL,
    intConcurrencyId INT NOT NULL DEFAULT 0,
    strReportNumberFormat NVARCHAR(50) NULL,
    strReportDateFormat NVARCHAR(50) NULL
)
GO
CREATE TABLE tblSMMultiCompany (
    intMultiCompanyId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strDatabaseName NVARCHAR(100) NULL
)
GO
CREATE TABLE tblSMOfflineConfiguration (
    intOfflineConfigurationId INT IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE tblSMGridLayout (
    intGridLayoutId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intUserId INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblSMCompanyGridLayout (
    intCompanyGridLayoutId INT IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE tblSMIDPSharedToken (
    intIDPSharedTokenId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strSharedToken NVARCHAR(MAX) NULL,
    strConnectionName NVARCHAR(100) NULL,
    strConnectionSasURI NVARCHAR(MAX) NULL
)
GO
CREATE TABLE tblCRMHubspotConfig (
    intHubspotConfigId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strHsClientId NVARCHAR(100) NULL,
    strHsClientSecret NVARCHAR(100) NULL,
    strHsi21RedirectUrl NVARCHAR(MAX) NULL,
    strHsRefreshToken NVARCHAR(MAX) NULL
)
GO
CREATE TABLE tblSMEntityMenuFavorite (
    intEntityMenuFavoriteId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityId INT NOT NULL DEFAULT 0,
    intCompanyLocationId INT NOT NULL DEFAULT 0,
    intMenuId INT NOT NULL DEFAULT 0,
    strMenuName NVARCHAR(100) NULL,
    strCommand NVARCHAR(MAX) NULL,
    intSort INT NOT NULL DEFAULT 0
)
GO
CREATE TABLE tblSMUserPreference (
    intUserPreferenceId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityUserSecurityId INT NOT NULL DEFAULT 0,
    intConcurrencyId INT NOT NULL DEFAULT 0
)
GO

-- Licence -----------------------------------------------------------------------------------
CREATE TABLE tblSMEULA (
    intEULAId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intConcurrencyId INT NOT NULL DEFAULT 0,
    strVersionNumber NVARCHAR(50) NULL
)
GO
CREATE TABLE tblSMLicenseAcceptance (
    intLicenseAcceptanceId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intEntityUserSecurityId INT NOT NULL DEFAULT 0,
    strEULAVersion NVARCHAR(50) NULL,
    dtmDateAccepted DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
)
GO
CREATE TABLE tblSMLicense (
    intLicenseId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strCustomer NVARCHAR(100) NULL,
    strCompanyId NVARCHAR(100) NULL,
    strDescription NVARCHAR(MAX) NULL,
    intNumberOfUser INT NOT NULL DEFAULT 0,
    intNumberOfAdmin INT NOT NULL DEFAULT 0,
    intMaxStores INT NOT NULL DEFAULT 0,
    intMaxConsignmentStores INT NOT NULL DEFAULT 0,
    dtmLicenseExpiration DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    dtmSupportExpiration DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    strUniqueId NVARCHAR(100) NULL
)
GO
CREATE TABLE tblSMLicenseModule (
    intLicenseModuleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intLicenseId INT NOT NULL DEFAULT 0,
    strModuleName NVARCHAR(100) NULL
)
GO

-- Languages -------------------------------------------------------------------------------
CREATE TABLE tblSMLanguage (
    intLanguageId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    strLanguage NVARCHAR(100) NULL
)
GO
CREATE TABLE tblSMLanguageTranslation (
    intLanguageTranslationId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intLanguageId INT NOT NULL DEFAULT 0,
    strLabel NVARCHAR(MAX) NULL,
    strTranslation NVARCHAR(MAX) NULL
)
GO
CREATE TABLE tblSMLanguageTranslationHistory (
    intLanguageTranslationHistoryId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intLanguageId INT NOT NULL DEFAULT 0,
    strUnique NVARCHAR(100) NULL
)
GO
CREATE TABLE tblSMLanguageTranslationHomepage (
    intLanguageTranslationHomepageId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intLanguageId INT NOT NULL DEFAULT 0,
    intLinkTransactionId INT NOT NULL DEFAULT 0,
    ysnNewTab BIT NOT NULL DEFAULT 0,
    strLink NVARCHAR(MAX) NULL,
    strUnique NVARCHAR(100) NULL,
    strText NVARCHAR(MAX) NULL
)
GO
CREATE TABLE tblSMLanguageTranslationLabel (
    intLanguageTranslationLabelId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    intLanguageId INT NOT NULL DEFAULT 0,
    intLabelTransactionId INT NOT NULL DEFAULT 0,
    intLanguageLabelCode INT NOT NULL DEFAULT 0,
    intDataTypeId INT NOT NULL DEFAULT 0,
    strTranslation NVARCHAR(MAX) NULL
)
GO

-- Menus (filled by the menu set-up; the site only reads them) -----------------------------
CREATE TABLE vyuSMUserRoleMenuLocationMVC (
    intEntityId INT NOT NULL DEFAULT 0,
    intCompanyLocationId INT NOT NULL DEFAULT 0,
    mid INT NOT NULL DEFAULT 0,
    intParentMenuId INT NOT NULL DEFAULT 0,
    ysnVisible BIT NOT NULL DEFAULT 0,
    strCategory NVARCHAR(100) NULL,
    s INT NULL,
    cc NVARCHAR(100) NULL,
    m NVARCHAR(100) NULL,
    n NVARCHAR(MAX) NULL,
    o NVARCHAR(MAX) NULL,
    c NVARCHAR(MAX) NULL,
    t NVARCHAR(100) NULL,
    l NVARCHAR(MAX) NULL
)
GO
CREATE TABLE vyuSMUserRoleMenuSubRoleMVC (
    intUserRoleId INT NOT NULL DEFAULT 0,
    mid INT NOT NULL DEFAULT 0,
    intParentMenuId INT NOT NULL DEFAULT 0,
    ysnVisible BIT NOT NULL DEFAULT 0,
    strCategory NVARCHAR(100) NULL,
    s INT NULL,
    m NVARCHAR(100) NULL,
    n NVARCHAR(MAX) NULL,
    o NVARCHAR(MAX) NULL,
    c NVARCHAR(MAX) NULL,
    t NVARCHAR(100) NULL,
    l NVARCHAR(MAX) NULL
)
GO

-- Origin tables read through the company connection (Helper.GetSummitParameterSettings) ---
CREATE TABLE coctlmst (
    coctl_co NVARCHAR(10) NOT NULL PRIMARY KEY,
    coctl_co_name NVARCHAR(50) NULL,
    coctl_co_state NVARCHAR(2) NULL,
    coctl_security_yn NVARCHAR(1) NULL,
    coctl_disp_freq INT NULL,
    coctl_pt NVARCHAR(1) NULL,
    coctl_multi_currency_yn NVARCHAR(1) NULL,
    coctl_base_currency NVARCHAR(3) NULL,
    coctl_ho NVARCHAR(1) NULL
)
GO
CREATE TABLE ptctlmst (
    ptctl_key INT NOT NULL PRIMARY KEY,
    pt3cf_business_rev_dt INT NULL
)
GO
CREATE TABLE ststomst (
    ststo_alt1_sto_no NVARCHAR(10) NOT NULL PRIMARY KEY,
    ststo_store_name NVARCHAR(50) NULL
)
GO

-- Creates the first administrator: the entity, its credential (strPassword = @password as
-- given), its own default contact link, an admin role when none exists, and the user security
-- row. @entityId returns the new entity id.
-- Report viewers: SR reports, their archives and export log; financial report designer
-- records and archives; the general ledger the financial reports read. Models: braneTra.GCE.Model
-- (Reports/*.cs) and braneTra.FinancialReportDesigner.Model.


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

-- dbo.fnAESEncrypt is the database's CLR function that encrypts a password as the site's
-- Security.AesEncrypt does (same AesPassphrase).
CREATE PROCEDURE uspSMCreateAdminAccount
    @userName NVARCHAR(100),
    @password NVARCHAR(100),
    @name NVARCHAR(100),
    @email NVARCHAR(100),
    @entityId INT OUTPUT
AS
BEGIN
    DECLARE @userRoleId INT

    IF NOT EXISTS (SELECT 1 FROM tblSMUserRole WHERE ysnAdmin = 1)
    BEGIN
        INSERT INTO tblSMUserRole (strName, strRoleType, ysnAdmin) VALUES (N'ADMIN', N'Administrator', 1)
    END
    SELECT @userRoleId = MIN(intUserRoleID) FROM tblSMUserRole WHERE ysnAdmin = 1

    INSERT INTO tblEMEntity (strName, strEmail, ysnActive) VALUES (@name, @email, 1)
    SET @entityId = SCOPE_IDENTITY()

    INSERT INTO tblEMEntityCredential (intEntityId, strUserName, strPassword, strSecurityStamp)
    VALUES (@entityId, @userName, dbo.fnAESEncrypt(@password), N'')

    INSERT INTO tblEMEntityToContact (intEntityId, intEntityContactId, ysnDefaultContact, ysnPortalAccess)
    VALUES (@entityId, @entityId, 1, 0)

    INSERT INTO tblSMUserSecurity (intEntityId, strUserName, strFirstName, intUserRoleID, ysnAdmin)
    VALUES (@entityId, @userName, @name, @userRoleId, 1)
END
GO
