-- Stand-in for SQL Server: the MIMEREX database in its plainest form, run for each new database.
-- Tables, views and procedures that ImportLic, the Mimerex.API replacement and MimerexDbVersion use.

CREATE TABLE tblClass (intClassId INT IDENTITY(1,1) PRIMARY KEY, txtName NVARCHAR(255), bComputer BIT NOT NULL DEFAULT 0);
CREATE TABLE tblKind (intKindId INT IDENTITY(1,1) PRIMARY KEY, intKindCode INT NOT NULL, txtName NVARCHAR(255));
-- The property kinds that each class's object template holds.
CREATE TABLE tblClassTemplate (intClassTemplateId INT IDENTITY(1,1) PRIMARY KEY, lintClassId INT NOT NULL, lintKindId INT NOT NULL);
CREATE TABLE tblNode (intNodeId INT IDENTITY(1,1) PRIMARY KEY, lintClassId INT NOT NULL, IsActive BIT NOT NULL DEFAULT 1,
    txtName NVARCHAR(255), lintParentId INT);
CREATE TABLE tblProperty (intPropertyId INT IDENTITY(1,1) PRIMARY KEY, lintNodeId INT NOT NULL, lintKindId INT NOT NULL, txtValue NVARCHAR(4000));
CREATE TABLE tblProduct (intProductId INT IDENTITY(1,1) PRIMARY KEY, txtProductName NVARCHAR(255) NOT NULL, bolValid BIT NOT NULL DEFAULT 1);
CREATE TABLE tPerson (iPersonId INT IDENTITY(1,1) PRIMARY KEY, txtName NVARCHAR(255), bPersonSystem BIT NOT NULL DEFAULT 0);
CREATE TABLE tblLicHist (intLicHistId INT IDENTITY(1,1) PRIMARY KEY, lintProductId INT NOT NULL, LicenseCount INT, dteDate DATETIME,
    dteDateExpire DATETIME, dteUpgradeTo DATETIME, txtLicName NVARCHAR(255), txtMemo NTEXT, CreatedPersonId INT,
    txtDepartment NVARCHAR(255), txtInventoryNum NVARCHAR(255), txtActivationKey NVARCHAR(1024), LicTypeId INT, LicKindId INT,
    OrganizationNodeId INT, InvalidatedDate DATETIME, UId NVARCHAR(255), AutoAssign BIT NOT NULL DEFAULT 0);
CREATE TABLE tblLicHistItem (intLicHistItemId INT IDENTITY(1,1) PRIMARY KEY, lintLicHistId INT NOT NULL, NodeId INT,
    ActivationKey NVARCHAR(255), txtMemo TEXT, txtInventoryNum NVARCHAR(255), txtDepartment NVARCHAR(255), txtRequest NVARCHAR(255),
    dteReleased DATETIME);
CREATE TABLE tblLicProductCoverage (intLicProductCoverageId INT IDENTITY(1,1) PRIMARY KEY, lintLicHistId INT NOT NULL,
    lintProductId INT NOT NULL, ItemCount INT NOT NULL);
CREATE TABLE tblCompany (intCompanyId INT IDENTITY(1,1) PRIMARY KEY, intCompanyUID INT, txtName NVARCHAR(255), bolProducer BIT,
    bolReseller BIT, bolPrint BIT, dteTimeStamp DATETIME, bolValid BIT, txtCertifiedBy NVARCHAR(255));
CREATE TABLE DocumentFolder (id INT IDENTITY(1,1) PRIMARY KEY, txtName NVARCHAR(255), SwLicenses BIT NOT NULL DEFAULT 0);
CREATE TABLE tblDocument (id INT IDENTITY(1,1) PRIMARY KEY, IdNumber NVARCHAR(255), txtIdNumber2 NVARCHAR(255),
    lintDocumentKindId INT NOT NULL, txtMemo NVARCHAR(255), CreatedDate DATETIME, lintResellerCompanyId INT, liCreatedPersonId INT,
    TransferConfirmTypeId INT, DocumentFolderId INT);
CREATE TABLE tDocument (iDocumentId INT IDENTITY(1,1) PRIMARY KEY, sDocument NVARCHAR(1024), Url NVARCHAR(1024), AMDocumentId INT NOT NULL);
CREATE TABLE LicHistDocument (LicHistId INT NOT NULL, AMDocumentId INT NOT NULL, PRIMARY KEY (LicHistId, AMDocumentId));
CREATE TABLE tblDbVersion (intDbVersionId INT IDENTITY(1,1) PRIMARY KEY, txtVersion NVARCHAR(50) NOT NULL);

-- Base rows: classes (1 folder, 2 computer, 7 user, 51 organization), kinds, the system person,
-- the licence document folder and the database version.
INSERT INTO tblClass (intClassId, txtName, bComputer) VALUES (1, 'Folder', 0), (2, 'Computer', 1), (7, 'User', 0), (51, 'Organization', 0);
INSERT INTO tblKind (intKindId, intKindCode, txtName) VALUES (1, 3, 'Computer name'), (2, 5, 'User name'), (3, 46, 'E-mail'),
    (4, 47, 'Person name'), (5, 48, 'Organization name');
INSERT INTO tblClassTemplate (lintClassId, lintKindId) VALUES (2, 1), (7, 2), (7, 3), (7, 4), (51, 5);
INSERT INTO tPerson (txtName, bPersonSystem) VALUES ('System', 1);
INSERT INTO DocumentFolder (txtName, SwLicenses) VALUES ('Licenses', 1);
INSERT INTO tblDbVersion (txtVersion) VALUES ('7.3');
GO

CREATE VIEW vProduct AS SELECT intProductId, txtProductName, bolValid FROM tblProduct;
GO
CREATE VIEW vPropertyKind AS
SELECT p.intPropertyId, p.lintNodeId, p.lintKindId, p.txtValue, k.intKindCode
FROM tblProperty p JOIN tblKind k ON k.intKindId = p.lintKindId;
GO
CREATE VIEW vNodeClass AS
SELECT n.intNodeId, n.lintClassId, n.IsActive, n.txtName, n.lintParentId, c.txtName AS txtClassName
FROM tblNode n JOIN tblClass c ON c.intClassId = n.lintClassId;
GO

-- The node's name from its properties: person name, user name, computer name, organization name, then e-mail.
CREATE PROCEDURE spCalcNodeName @nodeId INT AS
BEGIN
    UPDATE tblNode SET txtName = COALESCE((
        SELECT TOP 1 p.txtValue FROM tblProperty p JOIN tblKind k ON k.intKindId = p.lintKindId
        WHERE p.lintNodeId = @nodeId AND p.txtValue IS NOT NULL AND p.txtValue <> ''
        ORDER BY CASE k.intKindCode WHEN 47 THEN 1 WHEN 5 THEN 2 WHEN 3 THEN 3 WHEN 48 THEN 4 WHEN 46 THEN 5 ELSE 6 END), txtName)
    WHERE intNodeId = @nodeId;
END
GO

-- The licence's product coverage: its product and the number of its items that are not released.
CREATE PROCEDURE spRefreshLicProductCoverage @licHistId INT AS
BEGIN
    DELETE FROM tblLicProductCoverage WHERE lintLicHistId = @licHistId;
    INSERT INTO tblLicProductCoverage (lintLicHistId, lintProductId, ItemCount)
    SELECT lh.intLicHistId, lh.lintProductId,
        (SELECT COUNT(*) FROM tblLicHistItem i WHERE i.lintLicHistId = lh.intLicHistId AND i.dteReleased IS NULL)
    FROM tblLicHist lh WHERE lh.intLicHistId = @licHistId;
END
GO
