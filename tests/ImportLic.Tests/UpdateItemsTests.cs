/*
 * Tests the UpdateItems mode, where each CSV line names a licence by UId, gives a new licence
 * count, a user's e-mail and a display name. The listed users become that licence's current items,
 * users not in the database are created, and items no longer listed get a dteReleased date.
 * Without /import, and on licences whose lines are rejected, nothing changes.
 */
using Xunit;

namespace ImportLic.Tests
{
    [Collection("stand-in")]
    public class UpdateItemsTests : DatabaseTest
    {
        /// <summary>
        /// True while node 11 still holds an unreleased item on licence 20.
        /// </summary>
        private const string ValidBob = "select count(*) from tblLicHistItem where lintLicHistId=20 and NodeId=11 and dteReleased is null";

        public UpdateItemsTests(StandInServer server) : base(server)
        {
            // Licence 20 is per user (kind 2) and holds nodes 10 and 11; licence 21 is per device;
            // licence 22 assigns automatically and holds node 11. Property kind 3 holds e-mails,
            // and those of nodes 10 and 12 differ only in case.
            Scalar(@"INSERT INTO tblProduct (intProductId, txtProductName, bolValid) VALUES (1, 'Power BI Pro', 1);
INSERT INTO tblNode (intNodeId, lintClassId, IsActive, txtName) VALUES (10, 7, 1, 'Alice'), (11, 7, 1, 'Bob'), (12, 7, 1, 'Alice 2');
INSERT INTO tblProperty (lintNodeId, lintKindId, txtValue) VALUES (10, 3, 'alice@example.com'), (11, 3, 'bob@example.com'), (12, 3, 'ALICE@example.com');
INSERT INTO tblLicHist (intLicHistId, lintProductId, LicenseCount, LicTypeId, LicKindId, UId, AutoAssign)
VALUES (20, 1, 10, 1, 2, 'PBI', 0), (21, 1, 10, 1, 1, 'DEVICES', 0), (22, 1, 10, 1, 2, 'AUTO', 1);
INSERT INTO tblLicHistItem (lintLicHistId, NodeId) VALUES (20, 10), (20, 11), (22, 11);");
        }

        [Fact]
        public void ImportAssignsTheListedUsersCreatesTheNewOneAndReleasesTheRest()
        {
            // UIds match regardless of case, so both lines go to licence 20. Node 10 stays, the
            // new user is created and assigned, and node 11 is released: one assigned, one
            // released.
            var (code, output) = Run(Csv("PBI;50;alice@example.com;Alice", "pbi;50;jane.doe@example.com;Jane Doe"), "/mode", "UpdateItems", "/import");

            Assert.Equal(0, code);
            Assert.Contains("Licenses assigned:   1", output);
            Assert.Contains("Licenses released:   1", output);
            Assert.Contains(" L:  1,C: 2: Found more users with e-mail alice@example.com. Assigned to the one with lowest Id.", output);
            int jane = Count("select n.intNodeId from tblNode n join tblProperty p on p.lintNodeId=n.intNodeId where p.lintKindId=3 and p.txtValue='jane.doe@example.com'");
            // The new node is an active user under the node named 'Imported objects', with the
            // name column stored as both node name and kind 4 property.
            Assert.Equal(1, Count($@"select count(*) from tblNode n join tblNode f on f.intNodeId=n.lintParentId
join tblProperty p on p.lintNodeId=n.intNodeId and p.lintKindId=4
where n.intNodeId={jane} and n.lintClassId=7 and n.IsActive=1 and n.txtName='Jane Doe' and p.txtValue='Jane Doe' and f.txtName='Imported objects'"));
            Assert.Equal(1, Count($"select count(*) from tblLicHistItem where lintLicHistId=20 and NodeId={jane} and dteReleased is null"));
            Assert.Equal(1, Count("select count(*) from tblLicHistItem where lintLicHistId=20 and NodeId=10 and dteReleased is null"));
            Assert.Equal(0, Count(ValidBob));
            // The count column replaces LicenseCount, and coverage counts the two current items:
            // node 10 and the new user.
            Assert.Equal(50, Count("select LicenseCount from tblLicHist where intLicHistId=20"));
            Assert.Equal(2, Count("select ItemCount from tblLicProductCoverage where lintLicHistId=20"));
        }

        [Fact]
        public void ACheckOnlyRunCreatesAssignsAndReleasesNothing()
        {
            var (code, output) = Run(Csv("PBI;50;jane.doe@example.com;"), "/mode", "UpdateItems");

            Assert.Equal(1, code);
            Assert.Contains("NOTE: If you want to import data", output);
            Assert.Equal(0, Count("select count(*) from tblNode where intNodeId > 12"));
            Assert.Equal(2, Count("select count(*) from tblLicHistItem where lintLicHistId=20 and dteReleased is null"));
            Assert.Equal(1, Count(ValidBob));
            Assert.Equal(10, Count("select LicenseCount from tblLicHist where intLicHistId=20"));
        }

        [Fact]
        public void UnknownNotPerUserAndBadCountLinesAreReportedAndForceSkipsTheirLicences()
        {
            // Five faulty lines: an unknown UId, a per-device licence, a count that is not a
            // number, an automatically assigning licence and a line of two fields.
            string csv = Csv("NOPE;5;bob@example.com;Bob", "DEVICES;5;bob@example.com;Bob", "PBI;many;bob@example.com;Bob", "AUTO;;alice@example.com;Alice", "too;short");

            var (code, output) = Run(csv, "/mode", "UpdateItems", "/import");

            Assert.Equal(1, code);
            Assert.Contains(" L:  1,C: 0: Unknown license with UId NOPE.", output);
            Assert.Contains(" L:  2,C: 0: License DEVICES can’t be processed because of its Licensing model.", output);
            Assert.Contains(" L:  3,C: 1: Invalid license count: many.", output);
            Assert.Contains(" L:  4,C: 0: License AUTO uses automatic assigning.", output);
            Assert.Contains(" L:  5     : Low number of columns (2 < 4)", output);
            Assert.Contains("Errors           :   3", output);

            (code, output) = Run(csv, "/mode", "UpdateItems", "/import", "/force");

            Assert.Equal(0, code);
            Assert.Contains("Errors           :   1", output);
            Assert.Contains("Warnings         :   5", output);
            Assert.Contains("Licenses assigned:   1", output);
            Assert.Contains("Licenses released:   1", output);
            Assert.Equal(2, Count("select count(*) from tblLicHistItem where lintLicHistId=20 and dteReleased is null"));
            Assert.Equal(10, Count("select LicenseCount from tblLicHist where intLicHistId=20"));
            Assert.Equal(1, Count("select count(*) from tblLicHistItem where lintLicHistId=22 and dteReleased is null and NodeId=10"));
        }

        [Fact]
        public void AUserTemplateWithoutEMailStopsTheSync()
        {
            // Removing the e-mail entry from the user class template means a user can't be
            // created, so the run reports it, ends with 1 and adds no user node.
            Scalar("delete from tblClassTemplate where lintClassId=7 and lintKindId=3");

            var (code, output) = Run(Csv("PBI;50;jane.doe@example.com;Jane Doe"), "/mode", "UpdateItems", "/import");

            Assert.Equal(1, code);
            Assert.Contains("The template of User object doesn't contain the E-mail property", output);
            Assert.Equal(0, Count("select count(*) from tblNode where lintClassId=7 and intNodeId > 12"));
        }
    }
}
