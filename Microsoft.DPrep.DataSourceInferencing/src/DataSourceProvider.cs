/*
 * Turns program steps that list files into data source suggestions. The steps run once to collect
 * every path from a path column. They then run again with three steps appended: read each stream
 * up to 100000 bytes, keep rows with non-empty contents, and take one row. The first row's Base64
 * content is decoded, and the paths and bytes go to ProseDataSourcePropertiesSuggester, whose
 * result is returned unchanged. Both runs use the same orchestrator, resolver and cancellation
 * token.
 */
using Microsoft.DPrep.Engine;
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Engine.ScriptExecution.Interactive;
using Microsoft.DPrep.Lariat.DataModel;
using Microsoft.DPrep.SharedLibrary;
using Microsoft.DPrep.SharedLibrary.ErrorHandling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.DPrep.DataSourceInferencing
{
    public static class DataSourceProvider
    {
        public static async Task<DataSourceProperties> GetProseSuggestionsFromContext(IEnumerable<ProgramStep> steps, IScriptOrchestrator scriptOrchestrator,
            IActivityReferenceResolver referenceResolver, CancellationToken cancellationToken, string pathColumnName = null)
        {
            var preview = await ExecuteScript(cancellationToken, ActivityReference.CreateAnonymous(steps), scriptOrchestrator, referenceResolver);
            // The path column is matched on its Id, and the name defaults to "Path" when none is
            // given.
            var pathColumnIndex = preview.ColumnDefinitions.FindIndex(c => c.Id.Equals(pathColumnName ?? "Path"));
            // All rows from 0 to RowCount are read, so the suggester gets every path, not a
            // sample.
            var results = await preview.GetRows(0, preview.RowCount);
            // Cast<string> throws InvalidCastException when a path cell holds a non-string value.
            var paths = results.Select(r => r[pathColumnIndex].Value).Cast<string>().ToArray();

            // The order matters: filtering before taking one makes the sample the first non-empty
            // file; taking first could pick an empty file and end in the throw below.
            steps = ReadStream(steps);
            steps = FilterNonEmptyFiles(steps);
            steps = TakeOne(steps);
            var activity = ActivityReference.CreateAnonymous(steps);
            var sample = await (await ExecuteScript(cancellationToken, activity, scriptOrchestrator, referenceResolver)).GetRows(0, 1);
            // Unlike the suggester, which returns null on failure, this method throws when no
            // non-empty file is found.
            if (sample.IsNullOrEmpty())
            {
                throw new ScriptExecutionException(activity, Guid.Empty, StreamAccessException.FromNotFoundException(NotFoundException.FromRawException(null, "No data retrieved from resolving data source path.")));
            }
            // The value at index 1 of the single sample row is read as a Base64 string and decoded
            // into the raw bytes passed to the suggester.
            var contents = Convert.FromBase64String((string)sample.First()[1].Value);

            return ProseDataSourcePropertiesSuggester.SuggestDataSourceProperties(paths, contents);
        }

        private static IEnumerable<ProgramStep> ReadStream(IEnumerable<ProgramStep> steps)
        {
            // The maxBytes limit of 100000 keeps the content sample small, whatever the size of
            // the file.
            var readStreamBlock = ProgramStep.Create(ReadStreamBlock.Description,
                new Dictionary<string, object>
                {
                    {"maxBytes", 100000L}
                });
            return steps.Append(readStreamBlock);
        }

        private static IEnumerable<ProgramStep> FilterNonEmptyFiles(IEnumerable<ProgramStep> steps)
        {
            // Builds Length(row["Contents"]), the length of the current row's Contents field.
            var valueLength = new InvokeExpression(new IdentifierExpression("Length"), new Expression[] { new RecordFieldExpression(new IdentifierExpression("row"), new ValueExpression(new Value("Contents"))) });
            // Wraps that length in Value_GT(length, 0), so a 0-byte file yields false and its row
            // is dropped.
            var expression = new InvokeExpression(new IdentifierExpression("Value_GT"), new Expression[] { valueLength, new ValueExpression(new Value(0L)) });
            var expressionFilterBlock = ProgramStep.Create(ExpressionFilterBlock.Description, new Dictionary<string, object>
            {
                {"expression", expression}
            });
            return steps.Append(expressionFilterBlock);
        }

        private static IEnumerable<ProgramStep> TakeOne(IEnumerable<ProgramStep> steps)
        {
            var takeBlock = ProgramStep.Create(TakeBlock.Description, new Dictionary<string, object>
            {
                {"count", 1L }
            });
            return steps.Append(takeBlock);
        }

        private static async Task<IDataViewSet> ExecuteScript(
            CancellationToken cancellationToken,
            ActivityReference activity,
            IScriptOrchestrator scriptOrchestrator,
            IActivityReferenceResolver referenceResolver,
            long? requestedRows = null)
        {
            // When requestedRows is given, rows from 0 up to that count are requested after a cast
            // to int; otherwise the orchestrator's overload without a row range is used.
            return requestedRows.HasValue ? await scriptOrchestrator.Execute(activity, referenceResolver, 0, (int)requestedRows, cancellationToken)
                                          : await scriptOrchestrator.Execute(activity, referenceResolver, cancellationToken);
        }
    }
}
