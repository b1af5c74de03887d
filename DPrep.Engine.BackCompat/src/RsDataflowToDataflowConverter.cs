/*
 * Turns a YAML dataflow description into an engine DataFlow by deserializing it, adding a source
 * step, then appending one step per listed transformation in document order. Convert is the entry
 * point. It either loads a JSON dataflow embedded in the metadata, or it validates the document,
 * calls ProcessSources to add a file-listing or datastore SQL read, and calls
 * ProcessTransformations to add parse, column, sampling and type-conversion blocks. The workspace
 * identifiers given to the constructor are shared state. They complete short datastore URIs,
 * stream_info conversions and SQL reads. The optional base path turns relative source paths into
 * absolute ones before they are classified.
 */
namespace DPrep.Engine.BackCompat
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Microsoft.DPrep.Engine;
    using Microsoft.DPrep.Engine.Blocks;
    using Microsoft.DPrep.Engine.PropertiesSystem;
    using Microsoft.DataPrep.Common;
    using Microsoft.DPrep.Integration.AzureML.Blocks;
    using Microsoft.DPrep.SharedLibrary;
    using YamlDotNet.Serialization;
    using YamlDotNet.Serialization.NamingConventions;

    /// <summary>
    /// Holds only the constructor's workspace context as get-only values, so one instance can
    /// convert many documents without carrying anything from one Convert call to the next.
    /// </summary>
    public class RsDataflowToDataflowConverter
    {
        /// <summary>
        /// Metadata key whose presence makes Convert bypass YAML interpretation and load the stored
        /// JSON dataflow directly.
        /// </summary>
        private const string DprepJson = "dprepJson";
        /// <summary>
        /// Serves two roles: it is accepted as a read_delimited argument, and it is the key under
        /// which the infer-types choice is written into the activity metadata as text.
        /// </summary>
        private const string InferColumnTypes = "infer_column_types";
        /// <summary>
        /// Returned as the first tuple element for datastore URIs and also used as the prefix test
        /// in GetDatastoreNameAndPathFromUrl, so any path beginning with "azureml" must parse as a
        /// datastore URI or fail.
        /// </summary>
        private const string AzureMLUrlPrefix = "azureml";
        /// <summary>
        /// Source keys are matched by substring in GetDatastoreNameAndPath, so "file" passes, and
        /// so does any key that contains "folder" or "pattern".
        /// </summary>
        private static readonly List<string> SupportedPathTypes = new List<string> { "file", "folder", "pattern" };
        private static readonly Regex LongFormDatastoreUriRegex = new Regex("^azureml://subscriptions/(?<subscription>[\\w-]+)/resourcegroups/(?<resourcegroup>[\\w-]+)/workspaces/(?<workspace>[\\w-]+)/datastores/(?<datastore>[\\w]+)/(paths/(?<filePath>.*))?", RegexOptions.ECMAScript);
        /// <summary>
        /// The short form names only the datastore; the subscription, resource group and workspace
        /// it lacks are taken from the constructor values.
        /// </summary>
        private static readonly Regex ShortFormDatastoreUriRegex = new Regex("(^azureml://datastores/(?<datastore>[\\w]+)/(paths/(?<filePath>.*))?)", RegexOptions.ECMAScript);

        /// <summary>
        /// Workspace identifiers used to fill in short-form datastore URIs, stream_info type
        /// arguments and the datastore block of SQL query sources.
        /// </summary>
        private string SubscriptionId { get; }
        private string WorkspaceId { get; }
        private string ResourceGroup { get; }
        /// <summary>
        /// Root joined with relative source paths; when null or empty, relative paths pass through
        /// unchanged.
        /// </summary>
        private string BasePath { get; }

        /// <summary>
        /// Only basePath is optional; the other values are stored as given and are not checked
        /// here.
        /// </summary>
        public RsDataflowToDataflowConverter(string subscriptionId, string workspaceId, string resourceGroup, string basePath = null)
        {
            this.SubscriptionId = subscriptionId;
            this.WorkspaceId = workspaceId;
            this.ResourceGroup = resourceGroup;
            this.BasePath = basePath;
        }

        /// <summary>
        /// Maps snake_case YAML keys onto RsDataflow properties, then builds the flow. Sources are
        /// processed before transformations because every transformation step must follow the step
        /// that lists or reads the data.
        /// </summary>
        public DataFlow Convert(string source)
        {
            var reader = new StringReader(source);
            var dataflowDesc = new DeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).Build().Deserialize<RsDataflow>(reader);
            // An empty document deserializes to null, which is reported as an argument error
            // instead of producing an empty flow.
            if (dataflowDesc == null)
            {
                throw new ArgumentException("Dataflow must be valid yaml format and can't be empty string.");
            }
            // An embedded dprepJson entry wins over everything else: paths, transformations and
            // validation are all skipped, and the JSON is loaded as the whole dataflow.
            if (dataflowDesc.Metadata != null && dataflowDesc.Metadata.TryGetValue(DprepJson, out var value))
            {
                return DataFlow.FromDPrepJSONString(value);
            }
            // Starts from an empty flow; ProcessSources may replace it outright with a datastore
            // file listing rather than append to it.
            var dataflow = new DataFlow(null);
            // Validation runs only on the YAML route, after the JSON shortcut has been ruled out.
            dataflowDesc.EnsureValid();
            dataflow = this.ProcessSources(dataflow, dataflowDesc);
            dataflow = this.ProcessTransformations(dataflow, dataflowDesc);
            return dataflow;
        }

        /// <summary>
        /// Reassigns dataflow after each step so later entries build on earlier ones. Each entry is
        /// either a bare name (a string) or a single-key mapping from name to arguments. Entries of
        /// any other shape match neither check and add nothing.
        /// </summary>
        private DataFlow ProcessTransformations(DataFlow dataflow, RsDataflow document)
        {
            // With no transformations the result is just the source step, for example a plain file
            // listing.
            if (document.Transformations == null || document.Transformations.Count == 0)
            {
                return dataflow;
            }
            foreach (var entry in document.Transformations)
            {
                if (entry is string transformationName)
                {
                    // Standalone transformation with no named argument
                    switch (transformationName)
                    {
                        // A bare promote_headers is rejected because only the mapping form can
                        // state the required from_first_file mode.
                        case Transformations.PromoteHeaders:
                            throw new ArgumentException("Simple promote_headers transformation is not supported. Only" +
                                " from_first_file mode is currently supported as standalone transformation," +
                                " for other modes use `read_delimited`.");
                        case Transformations.ReadDelimited:
                            // Default configuration of read_delimited.
                            dataflow = dataflow.AddStep(new BlockArguments(ParseDelimitedBlock.Description.Type, ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>
                            {
                                [SharedSystemProperties.ColumnHeadersModeProperty.Name] = PromoteHeadersMode.MultipleFilesWithSameHeaders,
                            })));
                            // The source step carries a Path column. The bare form drops it,
                            // matching the include_path_column default of false in the mapping
                            // form.
                            dataflow = dataflow.DropColumns("Path");
                            // Meta may be null on the activity, so it is created before the key is
                            // added.
                            if (dataflow.Activity.Meta == null)
                            {
                                dataflow.Activity.Meta = new Dictionary<string, string>();
                            }

                            // Dictionary.Add throws if this activity's metadata already holds the
                            // key, so the key can be written only once per activity.
                            dataflow.Activity.Meta.Add(InferColumnTypes, "true");
                            break;
                        case Transformations.ReadParquet:
                            // Default configuration of read_parquet.
                            dataflow = dataflow.AddStep(new BlockArguments(ReadParquetFileBlock.Description.Type, ReadParquetFileBlock.Description.GetValuesFor(new Dictionary<string, object>
                            {
                            })));
                            // Same Path drop as read_delimited; parquet takes no other arguments
                            // in this form.
                            dataflow = dataflow.DropColumns("Path");
                            break;
                        case Transformations.ReadJsonLines:
                            // Default configuration of read_json_lines.
                            dataflow = dataflow.AddStep(new BlockArguments(ParseJsonLinesBlock.Description.Type, ParseJsonLinesBlock.Description.GetValuesFor(new Dictionary<string, object>
                            {
                            })));
                            dataflow = dataflow.DropColumns("Path");
                            break;
                        // Any other bare name is rejected, including names that are valid only in
                        // mapping form, such as skip or take.
                        default:
                            throw new ArgumentException("Transformation not supported: " + transformationName);
                    }
                }

                if (entry is Dictionary<object, object> transformationEntry)
                {
                    // We can cast as a dictionary, so it is a named transformation entry
                    var entryPair = transformationEntry.Select(kvp => (kvp.Key.ToString(), kvp.Value)).Single();
                    var transformation = entryPair.Item1;
                    object value = entryPair.Item2;
                    switch (transformation)
                    {
                        // A null value becomes empty text and fails to parse, as does non-numeric
                        // text. Zero is allowed; for example "skip: 10" drops the first ten rows.
                        case Transformations.Skip:
                            string skipRowsText = value?.ToString() ?? "";
                            if (long.TryParse(skipRowsText, out long skipRows) && skipRows >= 0)
                            {
                                dataflow = dataflow.Skip(skipRows);
                            }
                            else
                            {
                                throw new ArgumentException("Skip row count should be a non-negative long.");
                            }

                            break;
                        // Unlike skip, take needs at least one row, so "take: 0" or a negative
                        // count is rejected.
                        case Transformations.Take:
                            string takeRowsText = value?.ToString() ?? "";
                            if (long.TryParse(takeRowsText, out long takeRows) && takeRows > 0)
                            {
                                dataflow = dataflow.Take(takeRows);
                            }
                            else
                            {
                                throw new ArgumentException("Take row count should be a postive long.");
                            }

                            break;
                        case Transformations.PromoteHeaders:
                            // The comparison is ordinal and case-sensitive, so only the exact text
                            // from_first_file is accepted.
                            string promoteHeaderMode = value?.ToString() ?? "";
                            if (!promoteHeaderMode.Equals("from_first_file"))
                            {
                                throw new ArgumentException($"PromoteHeaders mode '{promoteHeaderMode}' is not supported. Only" +
                                    " 'from_first_file' mode is currently supported as standalone transformation," +
                                    " for other modes use `read_delimited`.");
                            }
                            dataflow = dataflow.PromoteHeaders();
                            break;
                        case Transformations.ReadDelimited:
                            // The whole entry is passed so the helper can tell a null value, which
                            // means defaults, from an argument mapping.
                            dataflow = AddParseDelimitedBlock(dataflow, transformation, transformationEntry);
                            break;
                        case Transformations.ReadParquet:
                            // A null value, as in "read_parquet:" with nothing after it, is not a
                            // mapping and is rejected here, whereas read_delimited treats null as
                            // defaults.
                            if (value is Dictionary<object, object> readParquetTransformationEntry)
                            {
                                readParquetTransformationEntry.EnsureOnlySupportedFields(new[] { "path_column", "include_path_column" }, Transformations.ReadParquet);
                                // path_column may only restate the default Path column name; any
                                // other name throws.
                                var pathColumn = readParquetTransformationEntry.GetString("path_column", defaultValue: Column.Path, clause: Transformations.ReadParquet);
                                if (pathColumn != Column.Path)
                                {
                                    throw new ArgumentException($"{Transformations.ReadParquet} 'path_column' value must be '{Column.Path}'.");
                                }
                                var shouldIncludeSourceFilePath = readParquetTransformationEntry.GetBool("include_path_column", defaultValue: false, clause: Transformations.ReadParquet);
                                dataflow = dataflow.AddStep(new BlockArguments(ReadParquetFileBlock.Description.Type, ReadParquetFileBlock.Description.GetValuesFor(new Dictionary<string, object>()
                                {
                                })));
                                // With include_path_column false, its default, the source Path
                                // column is removed after parsing.
                                if (!shouldIncludeSourceFilePath)
                                {
                                    dataflow = dataflow.DropColumns("Path");
                                }
                            }
                            else
                            {
                                throw new ArgumentException(string.Format("Invalid 'read_parquet' format : {0}, {1}", value ?? "(null)", value?.GetType().Name));
                            }

                            break;
                        case Transformations.ReadJsonLines:
                            if (value is Dictionary<object, object> readJsonLinesTransformationEntry)
                            {
                                // Unknown keys are rejected before any value is read, so a
                                // misspelled option fails instead of being ignored.
                                readJsonLinesTransformationEntry.EnsureOnlySupportedFields(new[] { "path_column", "include_path_column", "encoding", "invalid_lines", "partition_size" }, $"{Transformations.ReadJsonLines} transformation");
                                var path_column = readJsonLinesTransformationEntry.GetString("path_column", defaultValue: Column.Path, clause: Transformations.ReadJsonLines);
                                if (path_column != Column.Path)
                                {
                                    throw new ArgumentException($"{Transformations.ReadJsonLines} 'path_column' value must be '{Column.Path}'.");
                                }
                                bool shouldIncludeSourceFilePath = readJsonLinesTransformationEntry.GetBool("include_path_column", defaultValue: false, clause: Transformations.ReadJsonLines);
                                // The encoding is upper-cased before an exact enum match, so
                                // "utf8" resolves to UTF8; a name that differs in more than letter
                                // case still fails.
                                string encoding = readJsonLinesTransformationEntry.GetString("encoding", defaultValue: FileEncoding.UTF8.ToString(), clause: Transformations.ReadJsonLines);
                                if (!Enum.TryParse(encoding.ToUpper(), out FileEncoding file_encoding))
                                {
                                    throw new ArgumentException($"{Transformations.ReadJsonLines} 'encoding' property value is not supported: " + encoding);
                                }
                                // invalid_lines is matched against the block's handling enum
                                // ignoring case, and defaults to "error".
                                string invalidLines = readJsonLinesTransformationEntry.GetString("invalid_lines", defaultValue: "error", clause: Transformations.ReadJsonLines);
                                if (!Enum.TryParse<ParseJsonLinesBlock.InvalidLineHandling>(invalidLines, true, out ParseJsonLinesBlock.InvalidLineHandling invalidLinesHandling))
                                {
                                    throw new ArgumentException($"{Transformations.ReadJsonLines} 'invalid_lines' property value is not supported: " + invalidLines);
                                }
                                // The partition size falls back to the shared property default,
                                // cast to long.
                                long partitionSize = readJsonLinesTransformationEntry.GetLong("partition_size", defaultValue: (long)SharedSystemProperties.PartitionSizeProperty.DefaultValue, clause: Transformations.ReadJsonLines);
                                dataflow = dataflow.AddStep(new BlockArguments(ParseJsonLinesBlock.Description.Type, ParseJsonLinesBlock.Description.GetValuesFor(new Dictionary<string, object>
                                {
                                    ["fileEncoding"] = file_encoding,
                                    ["invalidLines"] = invalidLinesHandling,
                                    [SharedSystemProperties.PartitionSizeProperty.Name] = partitionSize
                                })));
                                if (!shouldIncludeSourceFilePath)
                                {
                                    dataflow = dataflow.DropColumns("Path");
                                }
                            }
                            else
                            {
                                throw new ArgumentException(string.Format("Invalid 'read_json_lines' format : {0}, {1}", value ?? "(null)", value?.GetType().Name));
                            }

                            break;
                        // Keep and drop share GetColumnSelector, so both accept a single name, a
                        // list of names or a regex selector mapping.
                        case Transformations.KeepColumns:
                            ColumnsSelector columnSelector = GetColumnSelector(value, transformation);
                            dataflow = dataflow.KeepColumns(columnSelector);
                            break;
                        case Transformations.DropColumns:
                            columnSelector = GetColumnSelector(value, transformation);
                            dataflow = dataflow.DropColumns(columnSelector);
                            break;
                        // These names are recognized only so the error can point to the read
                        // transformations that are supported.
                        case Transformations.ReadFiles:
                            throw new ArgumentException("'read_files' transformation is not supported. Please use either 'read_delimited', 'read_parquet' or 'read_json_lines' directly.");
                        case Transformations.SplitByDelimiter:
                            throw new ArgumentException("'split_by_delimiter' transformation is not supported. Please use 'read_delimited' directly.");
                        // The next three cases hand validation and block construction to helpers,
                        // and each helper returns the flow with exactly one step added.
                        case Transformations.ConvertColumnTypes:
                            dataflow = this.AddSetColumnTypesBlock(dataflow, value);
                            break;
                        case Transformations.Sample:
                            dataflow = this.AddSampleBlock(dataflow, value);
                            break;
                        case Transformations.ExtractColumnsFromPartitionFormat:
                            dataflow = this.AddPartitionFormat(dataflow, value);
                            break;
                        default:
                            throw new ArgumentException("Transformation not supported: " + transformation);
                    }
                }
            }

            return dataflow;
        }

        /// <summary>
        /// Adds a block that derives columns from the Path column using the given partition format.
        /// The format text is not checked here, and ignoreError is fixed to false.
        /// </summary>
        private DataFlow AddPartitionFormat(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is Dictionary<object, object> dictionaryValue)
            {
                // Together these two checks make partition_format the one and only allowed key.
                dictionaryValue.EnsureOnlySupportedFields(new[] { "partition_format" }, Transformations.ExtractColumnsFromPartitionFormat);
                dictionaryValue.EnsureRequiredFields(new[] { "partition_format" }, Transformations.ExtractColumnsFromPartitionFormat);
                string partitionFormat = dictionaryValue.GetString("partition_format");
                ColumnsSelector column = ColumnsSelector.Create(Column.Path);
                var block = new BlockArguments(AddColumnsFromPartitionFormatBlock.Description.Type,
                    AddColumnsFromPartitionFormatBlock.Description.GetValuesFor(new Dictionary<string, object>
                    {
                        [SharedSystemProperties.ColumnProperty.Name] = column,
                        ["partitionFormat"] = partitionFormat,
                        ["ignoreError"] = false,
                    }));

                return dataflow.AddStep(block);
            }
            else
            {
                throw new ArgumentException("Unsupported arguments for 'extract_columns_from_partition_format' transformation");
            }
        }

        /// <summary>
        /// Builds a sampling step from a mapping whose only keys, both required, are sampler and
        /// sampler_arguments.
        /// </summary>
        private DataFlow AddSampleBlock(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is Dictionary<object, object> dictionaryValue)
            {
                dictionaryValue.EnsureOnlySupportedFields(new[] { "sampler", "sampler_arguments" }, Transformations.Sample);
                dictionaryValue.EnsureRequiredFields(new[] { "sampler", "sampler_arguments" }, Transformations.Sample);
                string sampler = dictionaryValue.GetString("sampler");
                // Only the random-percent sampler is accepted; any other name is rejected before
                // its arguments are read.
                if (sampler != Samplers.RandomPercent)
                {
                    throw new ArgumentException($"Sample with sampler '{sampler}' is not supported. Currently only '{Samplers.RandomPercent}' is supported.");
                }

                if (dictionaryValue["sampler_arguments"] is Dictionary<object, object> samplerArgumentsDictionary)
                {
                    // seed and probability are required, and probability_lower_bound is optional
                    // with a default of 0.0. Example: seed 42 and probability 0.1 give a step with
                    // those values and a lower bound of 0.0.
                    samplerArgumentsDictionary.EnsureOnlySupportedFields(new[] { "seed", "probability", "probability_lower_bound" }, "sample_arguments");
                    samplerArgumentsDictionary.EnsureRequiredFields(new[] { "seed", "probability" }, "sample_arguments");
                    long seed = samplerArgumentsDictionary.GetLong("seed", clause: "sample_arguments");
                    double probability = samplerArgumentsDictionary.GetDouble("probability", clause: "sample_arguments");
                    double probabilityLowerBound = samplerArgumentsDictionary.GetDouble("probability_lower_bound", defaultValue: 0.0, clause: "sample_arguments");
                    var block = new BlockArguments(TakeSampleBlock.Description.Type, TakeSampleBlock.Description.GetValuesFor(new Dictionary<string, object>
                    {
                        [SharedSystemProperties.ProbabilityProperty.Name] = probability,
                        [SharedSystemProperties.ProbabilityLowerBoundDescription.Name] = probabilityLowerBound,
                        [SharedSystemProperties.SeedProperty.Name] = seed,
                    }));
                    return dataflow.AddStep(block);
                }
                else
                {
                    throw new ArgumentException("Unsupported sampler_arguments for 'sample' transformation");
                }
            }
            else
            {
                throw new ArgumentException("Unsupported arguments for 'sample' transformation");
            }
        }

        /// <summary>
        /// Expects a list with one mapping per column and emits a single set-column-types step that
        /// covers all of them.
        /// </summary>
        private DataFlow AddSetColumnTypesBlock(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is List<object> arguments)
            {
                // ToArray forces every entry through validation first, so one bad entry throws
                // before any block is built and the flow stays unchanged.
                var columnConversions = arguments
                    .Select(entry => this.ToColumnConversionInfo(entry))
                    .ToArray();

                // Each tuple becomes a dictionary of column selector, target field type and type
                // arguments; the arguments are null for simple types.
                var blockArguments = new Dictionary<string, object>()
                {
                    {
                        "columnConversion",
                        columnConversions.Select(
                            c => new Dictionary<string, object>()
                            {
                                [SharedSystemProperties.ColumnProperty.Name] = c.Item1,
                                ["typeProperty"] = c.Item2,
                                ["typeArguments"] = c.Item3,
                            })
                    },
                };

                var values = SetColumnTypesBlock.Description.GetValuesFor(blockArguments);
                var block = new BlockArguments(SetColumnTypesBlock.Description.Type, values);
                return dataflow.AddStep(block);
            }
            else
            {
                throw new ArgumentException("'convert_column_types' operation mush have a list of type arguments.");
            }
        }

        /// <summary>
        /// Validates one list entry and returns its selector, target type and type arguments.
        /// columns and column_type are both required, and no other key is allowed.
        /// </summary>
        private (ColumnsSelector, FieldType, object) ToColumnConversionInfo(object entry)
        {
            if (entry is Dictionary<object, object> conversion)
            {
                conversion.EnsureOnlySupportedFields(new[] { "columns", "column_type" }, "convert_column_types");
                conversion.EnsureRequiredFields(new[] { "columns", "column_type" }, "convert_column_types");
                ColumnsSelector column = this.GetColumnSelector(conversion["columns"], "convert_column_types");
                // Only a single selected column is accepted; the name it yields is passed on for
                // use in error messages.
                if (column.Type != ColumnsSelectorType.SelectedColumn)
                {
                    throw new ArgumentException("'convert_column_types' only supports single column selectors.");
                }

                (FieldType type, object typeArguments) = this.GetTargetTypeAndArguments(conversion["column_type"], column.GetSelectedColumn());
                return (column, type, typeArguments);
            }
            else
            {
                throw new ArgumentException("'convert_column_types' entries must have 'columns' and 'column_type' properties.");
            }
        }

        /// <summary>
        /// Maps a column_type value to an engine field type. A plain string selects a simple type.
        /// A single-key mapping selects datetime with formats, or a float with an explicit decimal
        /// mark.
        /// </summary>
        private (FieldType, object) GetTargetTypeAndArguments(object targetTypeEntry, string column)
        {
            if (targetTypeEntry is string targetType)
            {
                switch (targetType)
                {
                    // The YAML names differ from the engine names: "float" maps to Double and
                    // "int" maps to Long.
                    case "string":
                        return (FieldType.String, null);
                    case "boolean":
                        return (FieldType.Boolean, null);
                    case "float":
                        return (FieldType.Double, null);
                    case "int":
                        return (FieldType.Long, null);
                    // stream_info is the only simple type with arguments: the constructor's
                    // workspace identifiers, plus escaped fixed to false.
                    case "stream_info":
                        return (FieldType.StreamInfo, new Dictionary<string, object>
                        {
                            ["subscription"] = this.SubscriptionId,
                            ["resourceGroup"] = this.ResourceGroup,
                            ["workspaceName"] = this.WorkspaceId,
                            ["escaped"] = false,
                        });
                    default:
                        throw new ArgumentException($"'convert_column_types' unsupported column_type: '{targetType}' for column '{column}'.");
                }
            }

            if (targetTypeEntry is Dictionary<object, object> complexTargetType)
            {
                // The key count is checked before the allowed names, so a mapping with two keys
                // reports "Found 2" even if both keys are valid.
                if (complexTargetType.Keys.Count != 1)
                {
                    throw new ArgumentException($"'convert_column_types' only single targetType is supported. Found {complexTargetType.Keys.Count} for column '{column}'.");
                }

                complexTargetType.EnsureOnlySupportedFields(new string[] { "datetime", "boolean", "float_with_decimal_mark" }, "column_type");
                var dataTypeName = complexTargetType.Keys.First().ToString();
                // datetime breaks out to be handled after the switch; every other case returns or
                // throws inside it.
                switch (dataTypeName)
                {
                    case "datetime":
                        break;
                    case "boolean":
                        throw new ArgumentException($"'convert_column_types' custom boolean arguments are not supported. Column '{column}'.");
                    case "float_with_decimal_mark":
                        if (complexTargetType["float_with_decimal_mark"] is string decimalMarkValue)
                        {
                            // Example: "float_with_decimal_mark: ','" gives Double with
                            // decimalMark ","; any other string, including an empty one, throws.
                            if (decimalMarkValue == "." || decimalMarkValue == ",")
                            {
                                return (FieldType.Double, new Dictionary<string, object>
                                {
                                    ["decimalMark"] = decimalMarkValue,
                                });
                            }
                            else
                            {
                                throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be '.' or ','. Column '{column}'.");
                            }
                        }
                        else
                        {
                            throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be a string value. Column '{column}'.");
                        }
                    default:
                        throw new ArgumentException($"'convert_column_types' invalid column_type '{dataTypeName}'. Column '{column}'.");
                }

                // The datetime value must itself be a mapping that holds formats and, optionally,
                // date_constant.
                if (complexTargetType["datetime"] is Dictionary<object, object> dateTimeType)
                {
                    Dictionary<string, object> dictionaryValues = new Dictionary<string, object>();
                    dateTimeType.EnsureOnlySupportedFields(new[] { "formats", "date_constant" }, column + "->column_type->datetime");
                    dateTimeType.EnsureRequiredFields(new[] { "formats" }, column + "->column_type->datetime");
                    // A single format string is wrapped in a one-item list, so "formats: F" and
                    // "formats: [F]" produce the same dateTimeFormats.
                    if (dateTimeType["formats"] is List<object> untypedFormats)
                    {
                        // List items are converted with ToString, so non-string YAML scalars are
                        // taken as their text.
                        var formats = untypedFormats.Select(f => f.ToString()).ToList();
                        dictionaryValues["dateTimeFormats"] = formats;
                    }
                    else if (dateTimeType["formats"] is string format)
                    {
                        var formats = new List<string>() { format };
                        dictionaryValues["dateTimeFormats"] = formats;
                    }
                    else
                    {
                        throw new ArgumentException($"'convert_column_types' expected a single or a list of formats. Column '{column}'.");
                    }

                    // date_constant is optional. Only a non-empty string is stored; any other
                    // value is left out without an error.
                    if (dateTimeType.TryGetValue("date_constant", out var value))
                    {
                        if (value is string constant)
                        {
                            if (!string.IsNullOrEmpty(constant))
                            {
                                dictionaryValues["dateConstant"] = constant;
                            }
                        }
                    }

                    return (FieldType.DateTime, dictionaryValues);
                }
                else
                {
                    throw new ArgumentException("'convert_column_types' datetime column_type must have formats property");
                }
            }
            else
            {
                throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be a string value. Column '{column}'.");
            }
        }

        // This method resolves unspecified header mode to MultipleFilesWithSameHeaders.
        private static DataFlow AddParseDelimitedBlock(DataFlow dataflow, string name, Dictionary<object, object> transformationEntry)
        {
            // A key with no value ("read_delimited:") adds the same default parse step as the bare
            // name. Unlike the bare form, it neither drops the Path column nor writes the
            // infer_column_types metadata.
            if (transformationEntry[name] is null)
            {
                dataflow = dataflow.AddStep(new BlockArguments(ParseDelimitedBlock.Description.Type, ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>
                {
                    [SharedSystemProperties.ColumnHeadersModeProperty.Name] = PromoteHeadersMode.MultipleFilesWithSameHeaders,
                })));
            }
            else if (transformationEntry[name] is Dictionary<object, object> transformationArgumentsEntry)
            {
                // These nine keys are the only ones accepted; any other key throws before values
                // are read.
                transformationArgumentsEntry.EnsureOnlySupportedFields(new[] { InferColumnTypes, "include_path_column", "encoding", "delimiter", "path_column", "support_multi_line", "empty_as_string", "header", "partition_size" }, $"{Transformations.ReadDelimited} transformation");
                var shouldIncludeSourceFilePath = transformationArgumentsEntry.GetBool("include_path_column", defaultValue: false, clause: Transformations.ReadDelimited);
                string encoding = transformationArgumentsEntry.GetString("encoding", defaultValue: FileEncoding.UTF8.ToString(), clause: Transformations.ReadDelimited);
                if (!Enum.TryParse(encoding.ToUpper(), out FileEncoding fileEncoding))
                {
                    throw new ArgumentException($"{Transformations.ReadDelimited} 'encoding' property value is not supported: " + encoding);
                }
                // The delimiter must be exactly one character and defaults to a comma. A tab
                // written as a one-character string passes, but multi-character text such as "||"
                // is rejected.
                string delimiter = transformationArgumentsEntry.GetString("delimiter", defaultValue: ",", clause: Transformations.ReadDelimited);
                if (delimiter.Length != 1)
                {
                    throw new ArgumentException($"'{Transformations.ReadDelimited}' 'delimiter' property should be a single character.");
                }
                string pathColumn = transformationArgumentsEntry.GetString("path_column", defaultValue: Column.Path, clause: Transformations.ReadDelimited);
                if (pathColumn != Column.Path)
                {
                    throw new ArgumentException($"{Transformations.ReadDelimited} 'path_column' value must be '{Column.Path}'.");
                }

                bool supportMultiLine = transformationArgumentsEntry.GetBool("support_multi_line", defaultValue: false, clause: Transformations.ReadDelimited);
                bool emptyAsString = transformationArgumentsEntry.GetBool("empty_as_string", defaultValue: false, clause: Transformations.ReadDelimited);

                // This starting value applies when header is missing or null.
                PromoteHeadersMode promoteHeadersMode = PromoteHeadersMode.MultipleFilesWithSameHeaders;
                long partitionSize = transformationArgumentsEntry.GetLong("partition_size", defaultValue: (long)SharedSystemProperties.PartitionSizeProperty.DefaultValue, clause: Transformations.ReadDelimited);
                if (transformationArgumentsEntry.TryGetValue("header", out var header) && header != null)
                {
                    // Named modes are tried first. The default branch then accepts boolean text,
                    // so "true" means all files share headers and "false" means there is no header
                    // row.
                    switch (header.ToString())
                    {
                        case Headers.FromFirstFile:
                            promoteHeadersMode = PromoteHeadersMode.FromFirstFile;
                            break;
                        case Headers.AllFilesDifferentHeaders:
                            promoteHeadersMode = PromoteHeadersMode.MultipleFilesWithDifferentHeaders;
                            break;
                        case Headers.AllFilesSameHeaders:
                            promoteHeadersMode = PromoteHeadersMode.MultipleFilesWithSameHeaders;
                            break;
                        case Headers.NoHeader:
                            promoteHeadersMode = PromoteHeadersMode.NoHeaders;
                            break;
                        default:
                            // bool.TryParse ignores case, so "True" and "FALSE" are accepted as
                            // well; any other text falls through to the error.
                            if (bool.TryParse(header.ToString(), out bool value))
                            {
                                promoteHeadersMode = value ? PromoteHeadersMode.MultipleFilesWithSameHeaders : PromoteHeadersMode.NoHeaders;
                                break;
                            }

                            throw new ArgumentException($"read_delimited 'header' property value is not supported: {header}");
                    }
                }

                // The separator is the delimiter's single character, and skipRows is fixed to 0 in
                // this block.
                dataflow = dataflow.AddStep(new BlockArguments(ParseDelimitedBlock.Description.Type, ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>
                {
                    ["separator"] = delimiter[0],
                    ["fileEncoding"] = fileEncoding,
                    ["handleQuotedLineBreaks"] = supportMultiLine,
                    [SharedSystemProperties.ColumnHeadersModeProperty.Name] = promoteHeadersMode,
                    ["emptyAsString"] = emptyAsString,
                    ["skipRows"] = 0,
                    [SharedSystemProperties.PartitionSizeProperty.Name] = partitionSize
                })));

                // The Path drop happens after parsing, so the parse step still sees the source
                // path column.
                if (!shouldIncludeSourceFilePath)
                {
                    dataflow = dataflow.DropColumns("Path");
                }

                // infer_column_types defaults to true and is stored as bool.ToString text, "True"
                // or "False".
                bool shouldInferTypes = transformationArgumentsEntry.GetBool(InferColumnTypes, defaultValue: true, clause: InferColumnTypes);
                if (dataflow.Activity.Meta == null)
                {
                    dataflow.Activity.Meta = new Dictionary<string, string>();
                }

                // As in the bare form, Add throws if this activity's metadata already holds the
                // key.
                dataflow.Activity.Meta.Add(InferColumnTypes, shouldInferTypes.ToString());
            }
            else
            {
                // Reached for values that are neither null nor a mapping, such as a string or a
                // list; the message includes the value and its runtime type.
                throw new ArgumentException(string.Format("Invalid 'read_delimited' format : {0}, {1}", transformationEntry[name], transformationEntry[name].GetType()));
            }

            return dataflow;
        }

        /// <summary>
        /// Accepts three shapes: a single column name, a list of names each converted with
        /// ToString, or a mapping that describes a regex over column names.
        /// </summary>
        private ColumnsSelector GetColumnSelector(object columnInfo, string transformationName)
        {
            if (columnInfo is string name)
            {
                return ColumnsSelector.Create(columnName: name);
            }

            if (columnInfo is List<object> names)
            {
                return ColumnsSelector.Create(names.Select(c => c.ToString()));
            }

            if (columnInfo is Dictionary<object, object> selectorDescription)
            {
                selectorDescription.EnsureOnlySupportedFields(new[] { "pattern", "ignore_case", "invert", "selector" }, "column_selector in '" + transformationName + "'");
                // pattern is mandatory and must not be null; ignore_case and invert both default
                // to false.
                if (!selectorDescription.TryGetValue("pattern", out var pattern) || pattern == null)
                {
                    throw new ArgumentException("Column selector pattern property is required.");
                }

                var ignoreCase = selectorDescription.GetBool("ignore_case", defaultValue: false, clause: "column_selector");
                var invert = selectorDescription.GetBool("invert", defaultValue: false, clause: "column_selector");
                // selector may be omitted, but if present it must be the text name_regex, the only
                // kind of selector built here.
                if (selectorDescription.TryGetValue("selector", out var selector))
                {
                    if (selector?.ToString() != "name_regex")
                    {
                        throw new ArgumentException($"column_selector 'selector' property value has to be 'name_regex'. Got '{selector}' instead.");
                    }
                }

                return ColumnsSelector.Create(ignoreCase, pattern.ToString(), invertSelection: invert);
            }

            // Any other shape, including null, fails; for null, string.Format leaves both parts of
            // the message empty.
            throw new ArgumentException(string.Format("Invalid column selector : {0}, {1}", columnInfo, columnInfo?.GetType()));
        }

        /// <summary>
        /// Chooses between file paths and a query source. Path sources must be either all AzureML
        /// datastore URIs, which replace the flow with a datastore file listing, or all ordinary
        /// URIs of one storage kind, which become a single get-files step.
        /// </summary>
        private DataFlow ProcessSources(DataFlow dataflow, RsDataflow document)
        {
            if (document.Paths is object)
            {
                // Paths is a list of mappings, and this flattens them into key/value pairs; for
                // example [{file: a}, {folder: b}] becomes (file, a) and (folder, b).
                var pathInfo = from item in document.Paths
                               from i in item.ToArray()
                               select (i.Key, i.Value);
                if (pathInfo == null || !pathInfo.Any())
                {
                    throw new ArgumentException("Source paths can't be empty.");
                }

                // Every path is resolved and classified before any step is added, so one invalid
                // path aborts the whole conversion.
                var allDatastoreInfo = pathInfo.Select(element => GetDatastoreNameAndPath(element.Key, element.Value)).ToList();
                var allAreDatastores = allDatastoreInfo.All(tuple => tuple.Item1 == AzureMLUrlPrefix);
                if (allDatastoreInfo.Any(tuple => tuple.Item1 == AzureMLUrlPrefix) && !allAreDatastores)
                {
                    throw new ArgumentException("Can't mix datastore and non-datastore sources.");
                }

                if (allAreDatastores)
                {
                    // The tuple is reordered into subscription, resource group, workspace,
                    // datastore name and file path. The returned flow replaces the incoming one
                    // rather than extending it.
                    dataflow = DataFlow.GetFiles(allDatastoreInfo.Select(d => new DatastoreValue(d.Item4, d.Item5, d.Item6, d.Item2, d.Item3)).ToList());
                    return dataflow;
                }

                // Item7 holds the original absolute URI, which is filled only for non-datastore
                // paths.
                var sources = allDatastoreInfo.Select(p => DatasourceFromString(p.Item7)).ToList();
                var parentSources = new HashSet<DataSourceTarget>(sources.Select(x => x.Item1));
                // All paths must map to one storage target. wasb and wasbs both count as blob
                // storage, but blob mixed with https is rejected.
                if (parentSources.Count != 1)
                {
                    throw new ArgumentException("Cant mix different schemed uri paths");
                }
                // The shared target and every path's resource details go into one path property,
                // giving a single get-files block.
                DataSourcePropertyValue parentUri = new DataSourcePropertyValue(parentSources.ElementAt(0), sources.Select(p => p.Item2));
                var block = new BlockArguments(GetFilesBlock.Description.Type, GetFilesBlock.Description.GetValuesFor(new Dictionary<string, object>() { { "path", parentUri } }));
                dataflow = dataflow.AddStep(block);
            }
            else
            {
                // Used when Paths is null: the query-source branch accepts only the amldatastore
                // handler.
                var handler = document.QuerySource.Handler;
                if (handler != "amldatastore")
                {
                    throw new ArgumentException("Only 'amldatastore' handler is supported, got " + handler + ".");
                }

                var queryPath = document.QuerySource.Query;
                long? queryTimeout = null;
                // If handler_arguments is present it must contain query_timeout with an integer
                // value; without handler_arguments the timeout stays null.
                if (document.QuerySource.HandlerArguments != null)
                {
                    if (document.QuerySource.HandlerArguments.TryGetValue("query_timeout", out var timeout))
                    {
                        if (long.TryParse(timeout.ToString(), out var actualTimeout))
                        {
                            queryTimeout = actualTimeout;
                        }
                        else
                        {
                            throw new ArgumentException($"'query_timeout' value must be an integer, got '{timeout}'.");
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Only 'query_timeout' 'handler_argument' is supported.");
                    }
                }

                // connection must be a datastore name string. The SQL read block pairs it with the
                // constructor's workspace identifiers and passes the query text as its path.
                if (document.QuerySource.Connection is string datastoreName)
                {
                    var block = new BlockArguments(ReadDatastoreSqlBlock.Description.Type, ReadDatastoreSqlBlock.Description.GetValuesFor(new Dictionary<string, object>()
                    {
                        ["datastore"] = new Dictionary<string, object>()
                        {
                            ["subscription"] = SubscriptionId,
                            ["resourceGroup"] = ResourceGroup,
                            ["workspaceName"] = WorkspaceId,
                            ["datastoreName"] = datastoreName,
                            ["path"] = queryPath,
                        },
                        ["queryTimeout"] = queryTimeout,
                    }));
                    dataflow = dataflow.AddStep(block);
                }
                else
                {
                    throw new ArgumentException($"Only AzureML datastore name is supported as 'connection'.");
                }
            }

            return dataflow;
        }

        /// <summary>
        /// Validates one source entry and returns a seven-part tuple: kind (the azureml marker or a
        /// URI scheme), datastore, file path, subscription, resource group, workspace and original
        /// URI. Datastore entries fill parts two to six and leave the last one null; other URIs
        /// fill only the first and last parts.
        /// </summary>
        private (string, string, string, string, string, string, string) GetDatastoreNameAndPath(string type, object value)
        {
            if (!SupportedPathTypes.Any(s => type.Contains(s)))
            {
                throw new NotSupportedException("Unsupported file source type " + type);
            }

            if (!(value is string))
            {
                throw new NotSupportedException("value for " + type + " wasn't a string, " + value?.GetType().FullName);
            }

            // This check follows the type test, so strings that are empty or only whitespace are
            // rejected here.
            if (string.IsNullOrWhiteSpace(value as string))
            {
                throw new NotSupportedException("Path value can't be null or empty");
            }

            // Relative paths are resolved against BasePath before classification, so a relative
            // path becomes a datastore URI when BasePath is one.
            string uriPath = ConvertRelativePathToAbsolutePath(value as string);
            return GetDatastoreNameAndPathFromUrl(uriPath);
        }

        private (string, string, string, string, string, string, string) GetDatastoreNameAndPathFromUrl(string uriPath)
        {
            Match match;
            // Any path starting with azureml must match one of the two datastore forms or it
            // throws; the long form is tried first.
            if (uriPath.StartsWith(AzureMLUrlPrefix))
            {
                match = LongFormDatastoreUriRegex.Match(uriPath);
                if (match.Success)
                {
                    return (AzureMLUrlPrefix,
                            match.Groups["datastore"].Value,
                            match.Groups["filePath"].Value,
                            match.Groups["subscription"].Value,
                            match.Groups["resourcegroup"].Value,
                            match.Groups["workspace"].Value,
                            null);
                }

                match = ShortFormDatastoreUriRegex.Match(uriPath);
                if (match.Success)
                {
                    return (AzureMLUrlPrefix,
                            match.Groups["datastore"].Value,
                            match.Groups["filePath"].Value,
                            SubscriptionId,
                            ResourceGroup,
                            WorkspaceId,
                            null);
                }

                throw new ArgumentException("uri path is not a valid datastore uri path");
            }

            if (Uri.TryCreate(uriPath, UriKind.Absolute, out var uri))
            {
                return (uri.Scheme, null, null, null, null,
                        null, uriPath);
            }

            throw new NotSupportedException("Failed to create uri");
        }

        private string ConvertRelativePathToAbsolutePath(string path)
        {
            if (IsRelativePath(path) && !string.IsNullOrEmpty(BasePath))
            {
                return Path.Join(BasePath, path.TrimStart(new[] { '.', '/', '\\' })).Replace('\\', '/');
            }

            // Absolute paths are returned unchanged, and so is every path when BasePath is null or
            // empty.
            return path;
        }

        /// <summary>
        /// A path counts as relative when it does not start with "/" and does not begin, ignoring
        /// case, with one of the listed schemes.
        /// </summary>
        private bool IsRelativePath(string path)
        {
            #pragma warning disable SA1025 // Code should not contain multiple whitespace in a row
            string[] schemes = new[]
            {
                "http://",
                "https://",
                "wasb://",
                "wasbs://",
                "adl://",
                "abfs://",
                "abfss://",
                "azureml://",
            };
            #pragma warning restore SA1025 // Code should not contain multiple whitespace in a row

            return !path.StartsWith("/") && !schemes.Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Classifies an absolute URI by testing schemes in a fixed order; the first match wins,
        /// and anything unmatched is treated as the local file system.
        /// </summary>
        private static (DataSourceTarget, ResourceDetails) DatasourceFromString(string path)
        {
            const string AzureDatalakeStoreType = "azuredatalakestore";
            const string AzureBlobRegexString = "^wasbs?://";
            const string AzureDataLakeRegexString = "^adl://[^/]+\\." + AzureDatalakeStoreType;
            const string AzureDataLakeGen2RegexString = "^abfss?://";
            const string AzureHttpRegexString = "^https?://";

            if (Regex.IsMatch(path, AzureBlobRegexString, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.AzureBlob,
                        new AzureBlobResourceDetails(path, null, null, null));
            }
            else if (Regex.IsMatch(path, AzureDataLakeRegexString, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.AzureDataLake,
                        new AzureDataLakeResourceDetails(path, null));
            }
            else if (Regex.IsMatch(path, AzureDataLakeGen2RegexString, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.AzureDataLakeGen2,
                        new ADLSGen2ResourceDetails(path, null));
            }
            else if (Regex.IsMatch(path, AzureHttpRegexString, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.HTTP,
                        new HttpResourceDetails(path));
            }

            return (DataSourceTarget.LocalFileSystem,
                    new LocalResourceDetails(path));
        }
    }
}
