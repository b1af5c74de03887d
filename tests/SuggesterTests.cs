/*
 * Calls the suggester directly with file paths and a byte sample. The tests check the reported
 * encoding and type, the delimiter or column positions, header promotion, column count and skipped
 * lines.
 */
using Microsoft.DPrep.DataSourceInferencing;
using Microsoft.DPrep.Engine;
using System.Text;
using Xunit;

namespace Tests
{
    public class SuggesterTests
    {
        private static DataSourceProperties Suggest(string text, string path = "data.txt")
        {
            return ProseDataSourcePropertiesSuggester.SuggestDataSourceProperties(new[] { path }, Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void DelimitedTextGivesItsDelimiterHeaderAndSkippedLines()
        {
            var properties = Suggest("Exported 2026\nid;name;score\n1;ann;10.5\n2;bob;7\n", "data.csv");

            Assert.Equal(FileEncoding.ASCII, properties.Encoding);
            Assert.Equal("Microsoft.DPrep.ParseDelimitedBlock", properties.DataSourceType);
            Assert.Equal(";", properties.Delimiter);
            Assert.True(properties.PromoteHeaders);
            Assert.Equal(3, properties.ColumnCount);
            Assert.Equal(1, properties.SkipLinesCount);
        }

        [Fact]
        public void LinesBeforeATableWithoutHeaderAreSkippedWithoutPromotion()
        {
            // Tab splits the last two lines into 2 fields. Row "1","2" holds numbers, so it is no
            // header, and only the title is skipped.
            var properties = Suggest("title\n1\t2\n3\t4\n");

            Assert.Equal("\t", properties.Delimiter);
            Assert.False(properties.PromoteHeaders);
            Assert.Equal(1, properties.SkipLinesCount);
        }

        [Fact]
        public void FixedWidthTextGivesTheColumnStartsAfterTheFirst()
        {
            // Positions 2 to 4 and 9 to 11 are blank in every line, so columns start at 0, 5 and
            // 12. Only 5 and 12 are reported, and the header line is not counted in
            // SkipLinesCount.
            var properties = Suggest("id   name   score\n1    ann    10\n2    bob    7\n");

            Assert.Equal("Microsoft.DPrep.ParseFixedWidthColumns", properties.DataSourceType);
            Assert.Equal(new[] { 5, 12 }, properties.ColumnPositions);
            Assert.Null(properties.Delimiter);
            Assert.Equal(0, properties.SkipLinesCount);
        }

        [Theory]
        [InlineData("{\"a\":1}\n{\"a\":2}\n", "JSONLines")]
        [InlineData("[{\"a\":1},\n{\"a\":2}]\n", "JSONFile")]
        [InlineData("PAR1\u0001\u0002", "Microsoft.DPrep.ReadParquetFileBlock")]
        public void TypesWithoutSplitLearningGiveNoSplitSettings(string text, string type)
        {
            var properties = Suggest(text);

            Assert.Equal(type, properties.DataSourceType);
            Assert.Null(properties.Delimiter);
            Assert.Equal(0, properties.ColumnCount);
        }

        [Theory]
        [InlineData(new[] { "a.xlsx", "b.xls" }, "Microsoft.DPrep.ReadExcelBlock")]
        [InlineData(new[] { "a.xlsx", "b.csv" }, null)]
        public void ExcelIsTakenFromTheExtensionsWithoutDetection(string[] paths, string type)
        {
            // Every path must be Excel for the Excel type, which then reports no encoding. With
            // one .csv, the type is null, although the bytes would split on commas and still give
            // ASCII.
            var properties = ProseDataSourcePropertiesSuggester.SuggestDataSourceProperties(paths, Encoding.UTF8.GetBytes("a,b\n1,2\n"));

            Assert.Equal(type, properties.DataSourceType);
            Assert.Equal(type == null ? FileEncoding.ASCII : null, properties.Encoding);
        }

        /// <summary>
        /// The UTF-8 and UTF-16 little-endian byte order marks pick those encodings. A lone 0xE9
        /// followed by ',' is not valid UTF-8, which gives ISO-8859-1.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'a', (byte)',', (byte)'b' }, FileEncoding.UTF8)]
        [InlineData(new byte[] { 0xFF, 0xFE, (byte)'a', 0, (byte)',', 0, (byte)'b', 0 }, FileEncoding.UTF16)]
        [InlineData(new byte[] { (byte)'a', 0xE9, (byte)',', (byte)'b' }, FileEncoding.ISO88591)]
        public void EncodingIsMappedFromTheBytes(byte[] bytes, FileEncoding encoding)
        {
            var properties = ProseDataSourcePropertiesSuggester.SuggestDataSourceProperties(new[] { "a.csv" }, bytes);

            Assert.Equal(encoding, properties.Encoding);
            Assert.Equal("Microsoft.DPrep.ParseDelimitedBlock", properties.DataSourceType);
        }
    }
}
