/*
 * Checks that the converter turns a YAML dataflow description into a dataflow whose activity holds
 * the expected steps, arguments and metadata, and that it refuses bad descriptions with a given
 * reason. Every test uses the one shared converter, passes a YAML string to Convert and reads
 * Activity.Steps. A source comes from either paths or query_source and becomes the first step. The
 * listed transformations then append their steps after it, in order.
 */
using DPrep.Engine.BackCompat;
using Microsoft.DataPrep.Common;
using Microsoft.DPrep.Engine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// The second argument is the workspace and the third the resource group, as the short-form
        /// datastore test shows: its fields come out as sub, rg, ws. Relative paths resolve against
        /// basePath.
        /// </summary>
        private static readonly RsDataflowToDataflowConverter Converter = new RsDataflowToDataflowConverter("sub", "ws", "rg", basePath: "/base");

        [Theory]
        [InlineData("./data/a.csv", DataSourceTarget.LocalFileSystem, "/base/data/a.csv")]
        [InlineData("/data/*.csv", DataSourceTarget.LocalFileSystem, "/data/*.csv")]
        [InlineData("https://host/a.csv", DataSourceTarget.HTTP, "https://host/a.csv")]
        [InlineData("wasbs://c@acct.blob.core.windows.net/d/", DataSourceTarget.AzureBlob, "wasbs://c@acct.blob.core.windows.net/d/")]
        [InlineData("adl://acct.azuredatalakestore.net/a", DataSourceTarget.AzureDataLake, "adl://acct.azuredatalakestore.net/a")]
        [InlineData("abfss://fs@acct.dfs.core.windows.net/a", DataSourceTarget.AzureDataLakeGen2, "abfss://fs@acct.dfs.core.windows.net/a")]
        public void PathSourcesBecomeOneGetFilesStep(string path, DataSourceTarget target, string resolved)
        {
            var step = Converter.Convert($"paths:\n  - file: {path}\n").Activity.Steps.Single();

            var source = (DataSourcePropertyValue)step.Arguments["path"];
            Assert.Equal("Microsoft.DPrep.GetFilesBlock", step.Type);
            Assert.Equal(target, source.Target);
            Assert.Equal(resolved, source.ResourceDetails.Single().Path);
        }

        [Fact]
        public void DatastoreSourcesTakeTheirWorkspaceFromTheLongFormOrTheConverter()
        {
            // A file and a folder entry still make one step, whose path argument lists one
            // DatastoreValue per entry, in order.
            var step = Converter.Convert("paths:\n"
                + "  - file: azureml://subscriptions/s1/resourcegroups/r1/workspaces/w1/datastores/one/paths/a.csv\n"
                + "  - folder: azureml://datastores/two/paths/dir/\n").Activity.Steps.Single();

            var datastores = (List<DatastoreValue>)step.Arguments["path"];
            // The long form names its own subscription s1, resource group r1 and workspace w1.
            Assert.Equal(new[] { "s1", "r1", "w1", "one", "a.csv" }, Fields(datastores[0]));
            // The short form gives only the datastore and the path, so the other three fields come
            // from the converter. The folder path keeps its trailing slash.
            Assert.Equal(new[] { "sub", "rg", "ws", "two", "dir/" }, Fields(datastores[1]));
        }

        [Fact]
        public void QuerySourceReadsTheQueryFromTheDatastore()
        {
            var step = Converter.Convert("query_source:\n  handler: amldatastore\n  handler_arguments:\n    query_timeout: 30\n"
                + "  connection: sqlstore\n  query: SELECT 1\n").Activity.Steps.Single();

            var datastore = (Dictionary<string, object>)step.Arguments["datastore"];
            Assert.Equal("Microsoft.DPrep.ReadDatastoreSqlBlock", step.Type);
            Assert.Equal("SELECT 1", datastore["path"]);
            Assert.Equal("sqlstore", datastore["datastoreName"]);
            // The YAML integer comes out as a long, so an expected int 30 would not compare equal.
            Assert.Equal(30L, step.Arguments["queryTimeout"]);
        }

        [Fact]
        public void TransformationsAppendTheirStepsInOrder()
        {
            var dataflow = Converter.Convert(@"paths:
  - file: a.csv
transformations:
  - read_delimited:
      delimiter: ';'
      header: no_header
      encoding: utf16
  - read_json_lines
  - read_parquet:
      include_path_column: true
  - skip: 2
  - take: 3
  - keep_columns: [a, b]
  - drop_columns:
      pattern: '^tmp'
  - promote_headers: from_first_file
  - convert_column_types:
      - columns: a
        column_type: int
      - columns: b
        column_type:
          datetime:
            formats: '%Y'
  - sample:
      sampler: random_percent
      sampler_arguments: {seed: 7, probability: 0.5}
  - extract_columns_from_partition_format:
      partition_format: '/{year}/x.csv'
");

            var steps = dataflow.Activity.Steps;
            // Fourteen steps. read_delimited and read_json_lines, which leave include_path_column
            // unset, are each followed by a DropColumnsBlock, while read_parquet with it true is
            // not. Index 1 is the delimited parser and 11 the column-type step.
            Assert.Equal(new[] { "GetFilesBlock", "ParseDelimitedBlock", "DropColumnsBlock", "ParseJsonLinesBlock", "DropColumnsBlock", "ReadParquetFileBlock",
                "SkipBlock", "TakeBlock", "KeepColumnsBlock", "DropColumnsBlock", "PromoteHeadersBlock", "SetColumnTypesBlock", "TakeSampleBlock",
                "AddColumnsFromPartitionFormatBlock" }, steps.Select(s => s.Type.Replace("Microsoft.DPrep.", "")));
            Assert.Equal(';', steps[1].Arguments["separator"]);
            Assert.Equal(FileEncoding.UTF16, steps[1].Arguments["fileEncoding"]);
            Assert.Equal(PromoteHeadersMode.NoHeaders, steps[1].Arguments["columnHeadersMode"]);
            Assert.Equal("True", dataflow.Activity.Meta["infer_column_types"]);
            var conversions = (List<object>)steps[11].Arguments["columnConversion"];
            // The second conversion, for column b, carries formats, yet its typeProperty is
            // DateTime.
            Assert.Equal(FieldType.DateTime, ((Dictionary<string, object>)conversions[1])["typeProperty"]);
        }

        [Fact]
        public void DecimalsAreReadWithADotWhateverTheMachineCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // A culture-dependent parse under de-DE, where the decimal mark is a comma, would not
            // give 0.5 for the YAML value.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var step = Converter.Convert("paths: [file: a]\ntransformations: [sample: {sampler: random_percent, sampler_arguments: {seed: 1, probability: 0.5}}]").Activity.Steps.Last();

                Assert.Equal(0.5, step.Arguments["probability"]);
            }
            finally
            {
                // Restored in finally, so a failing assertion doesn't leave later tests on this
                // thread under de-DE.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SavedJsonIsReadBackAsTheSameDataflow()
        {
            var json = ToJson(Converter.Convert("paths:\n  - file: a.csv\ntransformations:\n  - read_delimited\n  - take: 3\n"));

            // JsonConvert.ToString quotes the JSON and escapes its quotes and line breaks, which
            // makes it a one-line double-quoted YAML scalar. The dprepJson metadata entry alone is
            // enough to yield the saved dataflow.
            var saved = Converter.Convert("metadata:\n  dprepJson: " + JsonConvert.ToString(json) + "\n");

            // Both sides are serialized the same way, so anything lost or changed in reading back
            // shows as a text difference.
            Assert.Equal(json, ToJson(saved));
        }

        /// <summary>
        /// Each case pairs a description with the start of the message it must be refused with. For
        /// example, take 0 is not positive, skip x is not a number, and the unknown pivot is
        /// refused alike as a bare name or with a value.
        /// </summary>
        [Theory]
        [InlineData("transformations: [take: 1]", "Dataflow requires a exactly 1 Loader.")]
        [InlineData("paths: []", "loadFiles loader can't be empty.")]
        [InlineData("paths: [file: azureml://datastores/d/paths/a, file: a.csv]", "Can't mix datastore and non-datastore sources.")]
        [InlineData("paths: [file: https://h/a, file: a.csv]", "Cant mix different schemed uri paths")]
        [InlineData("paths: [table: a.csv]", "Unsupported file source type table")]
        [InlineData("paths: [file: azureml://elsewhere/a]", "uri path is not a valid datastore uri path")]
        [InlineData("query_source: {handler: sql, query: q}", "Only 'amldatastore' handler is supported, got sql.")]
        [InlineData("query_source: {handler: amldatastore, handler_arguments: {retries: 1}, query: q}", "Only 'query_timeout' 'handler_argument' is supported.")]
        [InlineData("query_source: {handler: amldatastore, connection: [a], query: q}", "Only AzureML datastore name is supported as 'connection'.")]
        [InlineData("paths: [file: a]\ntransformations: [take: 0]", "Take row count should be a postive long.")]
        [InlineData("paths: [file: a]\ntransformations: [skip: x]", "Skip row count should be a non-negative long.")]
        [InlineData("paths: [file: a]\ntransformations: [pivot]", "Transformation not supported: pivot")]
        [InlineData("paths: [file: a]\ntransformations: [pivot: a]", "Transformation not supported: pivot")]
        [InlineData("paths: [file: a]\ntransformations: [promote_headers]", "Simple promote_headers transformation is not supported.")]
        [InlineData("paths: [file: a]\ntransformations: [promote_headers: all]", "PromoteHeaders mode 'all' is not supported.")]
        [InlineData("paths: [file: a]\ntransformations: [read_files: {}]", "'read_files' transformation is not supported.")]
        [InlineData("paths: [file: a]\ntransformations: [read_delimited: {delimiter: ';;'}]", "'read_delimited' 'delimiter' property should be a single character.")]
        [InlineData("paths: [file: a]\ntransformations: [read_delimited: {header: some}]", "read_delimited 'header' property value is not supported: some")]
        [InlineData("paths: [file: a]\ntransformations: [read_json_lines: {encoding: ebcdic}]", "read_json_lines 'encoding' property value is not supported: ebcdic")]
        [InlineData("paths: [file: a]\ntransformations: [read_json_lines: {invalid_lines: skip}]", "read_json_lines 'invalid_lines' property value is not supported: skip")]
        [InlineData("paths: [file: a]\ntransformations: [read_parquet: {include_path_column: maybe}]", "read_parquet 'include_path_column' property has to be a valid boolean. Got 'maybe' instead.")]
        [InlineData("paths: [file: a]\ntransformations: [keep_columns: {pattern: a, selector: type}]", "column_selector 'selector' property value has to be 'name_regex'.")]
        [InlineData("paths: [file: a]\ntransformations: [convert_column_types: [{columns: [a, b], column_type: int}]]", "'convert_column_types' only supports single column selectors.")]
        [InlineData("paths: [file: a]\ntransformations: [convert_column_types: [{columns: a, column_type: {float_with_decimal_mark: ';'}}]]", "'convert_column_types' float_with_decimal_mark must be '.' or ','. Column 'a'.")]
        [InlineData("paths: [file: a]\ntransformations: [sample: {sampler: top, sampler_arguments: {}}]", "Sample with sampler 'top' is not supported.")]
        [InlineData("paths: [file: a]\ntransformations: [sample: {sampler: random_percent, sampler_arguments: {seed: 1}}]", "sample_arguments is missing required properties: probability.")]
        [InlineData("paths: [file: a]\ntransformations: [extract_columns_from_partition_format: {}]", "extract_columns_from_partition_format is missing required properties: partition_format.")]
        public void InvalidDescriptionsAreRefusedWithTheirReason(string yaml, string reason)
        {
            // When nothing is thrown, this is null, and the next assertion fails before
            // error.Message is reached.
            var error = Record.Exception(() => Converter.Convert(yaml));

            Assert.True(error is ArgumentException || error is NotSupportedException, error?.ToString());
            // StartsWith allows detail after the reason, which must match the converter's wording
            // character for character.
            Assert.StartsWith(reason, error.Message);
        }

        /// <summary>
        /// The order follows the long-form URI: subscription, resource group, workspace, datastore,
        /// path.
        /// </summary>
        private static string[] Fields(DatastoreValue value)
        {
            return new[] { value.Subscription, value.ResourceGroup, value.WorkspaceName, value.DatastoreName, value.Path };
        }

        private static string ToJson(DataFlow dataflow)
        {
            // StringEnumConverter writes enums by name.
            return JsonConvert.SerializeObject(dataflow, Formatting.Indented, new StringEnumConverter());
        }
    }
}
