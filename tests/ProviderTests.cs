/*
 * Runs the data source provider on a single GetFilesBlock step over local paths in fresh temporary
 * folders. The tests check what the provider suggests for a folder, and what it throws when every
 * matched file is empty.
 */
using Microsoft.DPrep.DataSourceInferencing;
using Microsoft.DPrep.Engine;
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Engine.ScriptExecution.Interactive;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class ProviderTests
    {
        private static Task<DataSourceProperties> Suggest(string path)
        {
            var getFiles = ProgramStep.Create(GetFilesBlock.Description, new Dictionary<string, object>
            {
                ["path"] = new DataSourcePropertyValue(DataSourceTarget.LocalFileSystem, new[] { new LocalResourceDetails(path) }),
            });
            return DataSourceProvider.GetProseSuggestionsFromContext(new[] { getFiles }, new ScriptOrchestrator(), null, CancellationToken.None);
        }

        [Fact]
        public async Task TheFirstNonEmptyFileOfAFolderIsSampled()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "a.csv"), "");
            // a.csv is empty, so the suggestion must come from b.csv: a pipe delimiter, a promoted
            // header (id holds numbers below it) and two columns.
            File.WriteAllText(Path.Combine(folder, "b.csv"), "id|name\n1|ann\n2|bob\n");

            var properties = await Suggest(folder);

            Assert.Equal("|", properties.Delimiter);
            Assert.True(properties.PromoteHeaders);
            Assert.Equal(2, properties.ColumnCount);
        }

        [Fact]
        public async Task OnlyEmptyFilesAreReportedAsNotFound()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "a.csv"), "");

            // The glob matches only the empty file, and the reason is carried on the inner
            // exception.
            var error = await Assert.ThrowsAsync<ScriptExecutionException>(() => Suggest(Path.Combine(folder, "*.csv")));

            Assert.Equal("No data retrieved from resolving data source path.", error.InnerException.Message);
        }
    }
}
