/*
 * Runs the licence import mode end to end. Each test gets a fresh database seeded by the
 * constructor, writes CSV lines to a temp file, runs the built program with /input, /conn and
 * switches, and then checks the exit code, the printed report and the rows left behind. Report
 * lines read ' L:' with the one-based line number padded to three places, then ',C:' with the
 * zero-based column padded to two, so 'C:14' is the fifteenth field, PcUser in Header.
 */
using Xunit;

namespace ImportLic.Tests
{
    /// <summary>
    /// The collection shares one server process with the other test classes, and xUnit runs its
    /// tests one at a time; each test gets a new instance and so a new database.
    /// </summary>
    [Collection("stand-in")]
    public class ImportLicensesTests : DatabaseTest
    {
        /// <summary>
        /// Twenty-six semicolon-separated column names, fed to the program only together with
        /// /headers.
        /// </summary>
        private const string Header = "Product;Name;Count;Kind;From;To;Upgrade;Type;AK;IN;Cert;CostCentre;Org;Note;PcUser;ItmAK;ItmCC;ItmIN;ItmReq;ItmNote;DocNo;DocNo2;DocDate;Attachment;Reseller;DocNote";
        private const string OfficeLine = "Office 2021;My Office;5;per device;2024-01-15;2025-01-15;;normal;AK-1;IN-1;CERT-1;CC1;ACME;note;PC01;AK-PC;CC2;IN-PC;REQ-1;item note;INV-1;INV-1b;2024-01-10;Invoices\\inv1.pdf;My Reseller;invoice note";
        private const string ReaderLine = "Reader;;1;per user;2024-02-01;;;multi;;;;;;;jdoe;;;;;;INV-1;;2024-01-10;;My Reseller;";

        public ImportLicensesTests(StandInServer server) : base(server)
        {
            // Seeds two valid products and one invalid one, plus four named nodes of classes 2, 7
            // and 51, which the reports treat as computer, user and organisation. Node 104 is
            // inactive, so a lookup of its name must fail. The assertions expect the first two
            // products to get ids 1 and 2.
            Scalar(@"INSERT INTO tblProduct (txtProductName, bolValid) VALUES ('Office 2021', 1), ('Reader', 1), ('Old Tool', 0);
INSERT INTO tblNode (intNodeId, lintClassId, IsActive, txtName) VALUES (101, 2, 1, 'PC01'), (102, 7, 1, 'jdoe'), (103, 51, 1, 'ACME'), (104, 2, 0, 'PC99');
INSERT INTO tblProperty (lintNodeId, lintKindId, txtValue) VALUES (101, 1, 'PC01'), (102, 2, 'jdoe'), (103, 5, 'ACME'), (104, 1, 'PC99');");
        }

        [Fact]
        public void ImportCreatesLicencesItemsInvoiceCertificateAndLinks()
        {
            var (code, output) = Run(Csv(OfficeLine, ReaderLine, "Office 2021;;2;per device;2024-03-01;;;normal;;;;;;;PC01",
                "Reader;;3;per device;2024-03-01;;;normal;;;;;;;;;;;;;INV-2;;2024-02-28"), "/import");

            Assert.Equal(0, code);
            Assert.Contains("Licenses imported:   4", output);
            Assert.Equal(1, Count(@"select count(*) from tblLicHist where lintProductId=1 and LicenseCount=5 and txtLicName='My Office'
and LicKindId=1 and LicTypeId=1 and OrganizationNodeId=103 and txtActivationKey='AK-1' and dteDateExpire is not null and CreatedPersonId=1"));
            // An empty Name falls back to the product name; 'per user' maps to kind 2 and 'multi'
            // to type 3, while 'per device' and 'normal' map to 1.
            Assert.Equal(1, Count("select count(*) from tblLicHist where lintProductId=2 and txtLicName='Reader' and LicKindId=2 and LicTypeId=3"));
            Assert.Equal(1, Count("select count(*) from tblLicHistItem i join tblLicHist l on l.intLicHistId=i.lintLicHistId where l.lintProductId=1 and i.NodeId=101 and i.txtMemo='item note'"));
            Assert.Equal(1, Count("select count(*) from tblLicHistItem i join tblLicHist l on l.intLicHistId=i.lintLicHistId where l.lintProductId=2 and i.NodeId=102"));
            Assert.Equal(1, Count("select count(*) from tblLicHistItem i join tblLicHist l on l.intLicHistId=i.lintLicHistId where l.LicenseCount=2 and i.NodeId=101"));
            Assert.Equal(3, Count("select count(*) from tblLicProductCoverage where ItemCount=1"));
            // Both lines quoting the same document number and reseller share one invoice row of
            // kind 1; the attachment path is stored in tDocument.
            Assert.Equal(1, Count(@"select count(*) from tblDocument d join tblCompany c on c.intCompanyId=d.lintResellerCompanyId
join tDocument a on a.AMDocumentId=d.id where d.lintDocumentKindId=1 and d.IdNumber='INV-1' and c.txtName='My Reseller' and c.bolReseller=1 and a.sDocument='Invoices\inv1.pdf'"));
            Assert.Equal(1, Count("select count(*) from tblDocument where lintDocumentKindId=4 and IdNumber='CERT-1'"));
            Assert.Equal(1, Count("select count(*) from tblDocument d join LicHistDocument l on l.AMDocumentId=d.id where d.IdNumber='INV-2'"));
            Assert.Equal(4, Count("select count(*) from LicHistDocument"));
        }

        [Fact]
        public void CheckReportsEachBadValueWithItsLineAndColumnAndWritesNothing()
        {
            var (code, output) = Run(Csv(
                "Nope;;5;per device;2024-01-15;;;normal;;;;;;",
                "Reader;;;per device;2024-01-15;;;normal;;;;;;",
                "Reader;;-2;per device;not a date;junk;junk;normal;;;;;;",
                "Old Tool;;1;per seat;2024-01-15;;;weird;;;;;Nobody;;PC99;;;;;",
                "Reader;;1;per user;2024-01-15;;;oem;;;;;;;ghost;;;;;",
                "Reader;;3;per device;2024-01-15;;;multi;;;;;;;;;;;;;INV-9;;bad date;;;",
                "Reader;;1;per device;2024-01-15;;;OEM;;;;;;",
                "too;short",
                "Reader;;1;per device;2024-01-15;;;normal;;;;;;;;;;;;;INV-9;INV-9b"), "/import");

            Assert.Equal(1, code);
            Assert.Contains(" L:  1,C: 0: Unknown or multiple product 'Nope'", output);
            Assert.Contains(" L:  2,C: 2: Lic count '' is not allowed", output);
            Assert.Contains(" L:  3,C: 2: Lic count '-2' is not allowed", output);
            Assert.Contains(" L:  3,C: 4: Bad date format or null 'not a date'", output);
            Assert.Contains(" L:  3,C: 5: Bad date format 'junk'", output);
            Assert.Contains(" L:  3,C: 6: Bad date format 'junk'", output);
            Assert.Contains(" L:  4,C: 0: Unknown or multiple product 'Old Tool'", output);
            Assert.Contains(" L:  4,C: 7: Unknown license type 'weird'", output);
            Assert.Contains(" L:  4,C: 3: Unknown license kind 'per seat'", output);
            Assert.Contains(" L:  4,C:12: Unknown or ambiguous organization 'Nobody'", output);
            Assert.Contains(" L:  4,C:14: Computer 'PC99' not found (or multiple) in DB", output);
            Assert.Contains(" L:  5,C: 7: 'per user' license can't be 'OEM'", output);
            Assert.Contains(" L:  5,C:14: User 'ghost' not found (or multiple) in DB", output);
            Assert.Contains(" L:  6,C:22: Bad date format or null 'bad date'", output);
            Assert.Contains(" L:  6,C: 7: When license type is 'multi', license count should be 1", output);
            Assert.Contains(" L:  7,C: 7: OEM license should have PC item defined", output);
            Assert.Contains(" L:  8     : Low number of columns (2 < 14)", output);
            Assert.Contains(" L:  9,C:22: Low number of columns (DOC date not found)", output);
            // Eight of the nine lines count as skipped and two warnings are raised; with errors
            // and no /force, nothing reaches tblLicHist.
            Assert.Contains("Licenses skipped :   8", output);
            Assert.Contains("Warnings         :   2", output);
            Assert.Equal(0, Count("select count(*) from tblLicHist"));
        }

        [Fact]
        public void WithoutImportAGoodFileIsOnlyChecked()
        {
            // /force alone does not write: without /import even a clean file ends with code 1 and
            // only the note.
            var (code, output) = Run(Csv(OfficeLine), "/force");

            Assert.Equal(1, code);
            Assert.Contains("finished with no errors/warnings", output);
            Assert.Contains("NOTE: If you want to import data, use /import switch", output);
            Assert.Equal(0, Count("select count(*) from tblLicHist"));
        }

        [Fact]
        public void ForceImportsTheGoodLinesAfterTheHeaderAndSkipsTheBadOnes()
        {
            // With /headers the first line is not read as a licence. Of the three data lines, the
            // unknown product and the count 'x' are skipped, and OfficeLine alone is written.
            var (code, output) = Run(Csv(Header, "Nope;;5;per device;2024-01-15;;;normal;;;;;;", OfficeLine, "Reader;;x;per device;2024-01-15;;;normal;;;;;;"),
                "/headers", "/import", "/force");

            Assert.Equal(0, code);
            Assert.Contains("Starting forced import", output);
            Assert.Contains("Licenses imported:   1", output);
            Assert.Contains("Licenses skipped :   2", output);
            Assert.Equal(1, Count("select count(*) from tblLicHist"));
            Assert.Equal(1, Count("select count(*) from tblLicHist where lintProductId=1"));
        }

        [Fact]
        public void AnImportedLineIsFoundAgainAndItsDuplicateItemRollsBackOrIsSkipped()
        {
            Assert.Equal(0, Run(Csv(OfficeLine), "/import").Code);
            string again = Csv(ReaderLine, OfficeLine);

            var (code, output) = Run(again, "/import");

            Assert.Equal(1, code);
            Assert.Contains(" L:  2,C:14: Duplicit PC item 'PC01' for this license", output);
            Assert.Equal(1, Count("select count(*) from tblLicHist"));

            (code, output) = Run(again, "/import", "/force");

            Assert.Equal(0, code);
            Assert.Contains(" L:  2,C:14: Duplicit PC item, 'PC01' was not imported", output);
            Assert.Equal(2, Count("select count(*) from tblLicHist"));
            Assert.Equal(1, Count("select count(*) from tblLicHist where lintProductId=1"));
            Assert.Equal(1, Count("select count(*) from tblDocument where lintDocumentKindId=1"));
            Assert.Equal(1, Count("select count(*) from tblCompany"));
        }
    }
}
