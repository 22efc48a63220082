/*
 * Calls ImportLicProgram.Run, whose result pairs the exit code with the printed text, and checks
 * the help output and the errors for broken command lines.
 */
using Xunit;

namespace ImportLic.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpPrintsTheSyntaxAndExitsZero()
        {
            var (code, output) = ImportLicProgram.Run("/help");

            Assert.Equal(0, code);
            Assert.Contains("Syntax: ImportLic.exe /input <CSV file>", output);
            Assert.Contains("Input CSV file structure for mode UpdateItems", output);
        }

        [Theory]
        [InlineData("Error: unknown parameter 'bogus'", "/bogus")]
        [InlineData("Error: multiple definition of 'import'", "/input", "a.csv", "/import", "/import")]
        [InlineData("Error: unbound value 'b.csv'", "/input", "a.csv", "b.csv")]
        [InlineData("Error: Missing parameter 'input'", "/conn", "Server=x")]
        [InlineData("Error: Missing parameter 'conn'", "/input", "a.csv", "/server", "x")]
        [InlineData("Error: Parameter 'input' needs value", "/input", "/conn", "Server=x")]
        public void ABrokenCommandLinePrintsTheErrorAndTheHelp(string error, params string[] args)
        {
            // Every error case exits with 1 and still prints the syntax help after its message.
            var (code, output) = ImportLicProgram.Run(args);

            Assert.Equal(1, code);
            Assert.Contains(error, output);
            Assert.Contains("Syntax: ImportLic.exe", output);
        }
    }
}
