using Xunit;

namespace ImportLic.Tests
{
    [Collection("stand-in")]
    public class DbVersionTests : DatabaseTest
    {
        public DbVersionTests(StandInServer server) : base(server) { }

        [Fact]
        public void ADatabaseOfAnotherVersionIsRefused()
        {
            Scalar("update tblDbVersion set txtVersion='6.0'");

            var (code, output) = Run(Csv("Reader;;1;per device;2024-01-15;;;normal;;;;;;"));

            Assert.Equal(1, code);
            Assert.Contains("Error: Unsupported MIMEREX database version '6.0', this program needs version '7.3'.", output);
            Assert.DoesNotContain("Checking CSV", output);
        }
    }
}
