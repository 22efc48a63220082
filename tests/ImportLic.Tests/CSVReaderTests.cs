/*
 * Tests the semicolon-separated reader on small texts written to temporary files. They cover
 * doubled quotes, empty lines, the end of the file, rewinding past a byte-order mark, broken
 * quotes and a missing file.
 */
using System.IO;
using System.Text;
using Mimerex;
using Xunit;

namespace ImportLic.Tests
{
    public class CSVReaderTests
    {
        private static CSVReader Reader(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return new CSVReader(path, Encoding.UTF8);
        }

        [Fact]
        public void SplitsAtSemicolonsAndKeepsQuotedFieldsWhole()
        {
            using CSVReader csv = Reader("a;\"b;c\";\"say \"\"hi\"\"\";;\"\"\n");

            // A doubled quote inside quotes stands for one quote, and both trailing empty fields,
            // one plain and one quoted, come back as empty strings.
            Assert.Equal(new[] { "a", "b;c", "say \"hi\"", "", "" }, csv.GetCSVLine());
        }

        [Fact]
        public void GivesAnEmptyArrayForAnEmptyLineAndNullAtTheEnd()
        {
            using CSVReader csv = Reader("a;b\n\nc\n");

            Assert.Equal(new[] { "a", "b" }, csv.GetCSVLine());
            Assert.Empty(csv.GetCSVLine());
            Assert.Equal(new[] { "c" }, csv.GetCSVLine());
            Assert.Null(csv.GetCSVLine());
        }

        [Fact]
        public void SeekToBeginStartsAgainFromTheFirstLine()
        {
            using CSVReader csv = Reader("\uFEFFfirst;1\nsecond;2\n");
            // The text starts with a byte-order mark, and the assertion after the seek shows that
            // the mark is not read back into the first field.
            csv.GetCSVLine();
            csv.GetCSVLine();

            csv.SeekToBegin();

            Assert.Equal(new[] { "first", "1" }, csv.GetCSVLine());
        }

        [Theory]
        [InlineData("a;\"not closed\n")]
        [InlineData("a;\"closed\"trailing;b\n")]
        public void ABrokenQuoteThrows(string text)
        {
            using CSVReader csv = Reader(text);

            Assert.Throws<CSVReaderException>(() => csv.GetCSVLine());
        }

        [Fact]
        public void AMissingFileGivesAnIOException()
        {
            // The folder does not exist, so the constructor itself throws before any line is read.
            Assert.ThrowsAny<IOException>(() => new CSVReader(Path.Combine(Path.GetTempPath(), "no-such-dir", "x.csv"), Encoding.UTF8));
        }
    }
}
