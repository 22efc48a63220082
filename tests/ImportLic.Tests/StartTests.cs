/*
 * Checks failures that end the run early with code 1: a wrong database version, an unreachable
 * server, a missing file, an unknown mode and a malformed quote in the CSV.
 */
using Xunit;

namespace ImportLic.Tests
{
    /// <summary>
    /// What happens between the command line and either mode.
    /// </summary>
    [Collection("stand-in")]
    public class StartTests : DatabaseTest
    {
        public StartTests(StandInServer server) : base(server) { }

        [Fact]
        public void ADatabaseOfAnotherVersionIsRefused()
        {
            // Changing the stored version must stop the run before the CSV check starts.
            Scalar("update tblDbVersion set txtVersion='6.0'");

            var (code, output) = Run(Csv("Reader;;1;per device;2024-01-15;;;normal;;;;;;"));

            Assert.Equal(1, code);
            Assert.Contains("Error: Unsupported MIMEREX database version '6.0', this program needs version '7.3'.", output);
            Assert.DoesNotContain("Checking CSV", output);
        }

        [Fact]
        public void AnUnreachableServerIsReportedAndEndsWithOne()
        {
            // Port 1 with a three-second timeout makes the connection fail fast; the SqlException
            // must be printed as a message, not as an unhandled crash.
            var (code, output) = ImportLicProgram.Run("/input", "x.csv", "/conn", "Server=127.0.0.1,1;Database=x;User ID=sa;Password=any;Encrypt=False;Connect Timeout=3");

            Assert.Equal(1, code);
            Assert.Contains("SqlException", output);
            Assert.DoesNotContain("Unhandled exception", output);
        }

        [Fact]
        public void AMissingFileOrAnUnknownModeStopsBeforeTheCheck()
        {
            var (code, output) = Run("no-such-file.csv");

            Assert.Equal(1, code);
            Assert.Contains("Can't read file 'no-such-file.csv'", output);

            (code, output) = Run(Csv("PBI;1;a@example.com;A"), "/mode", "updateitems");

            Assert.Equal(1, code);
            // Mode names are matched by case: 'updateitems' is refused here, while 'UpdateItems'
            // works in the other tests.
            Assert.Contains("Uknown mode.", output);
            Assert.DoesNotContain("Checking CSV", output);
        }

        [Fact]
        public void ABrokenQuoteInTheFileIsReportedAndEndsWithOne()
        {
            string csv = Csv("Reader;\"My Reader\" 2;1;per device;2024-01-15;;;normal;;;;;;");

            var (code, output) = Run(csv);

            Assert.Equal(1, code);
            // Text after a closing quote makes the CSV reader throw, and the program reports that
            // under the file name.
            Assert.Contains($"Can't read file '{csv}': Mimerex.CSVReaderException: Unexpected text after quoted field", output);
        }
    }
}
