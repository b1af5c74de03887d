/*
 * Guesses how to read a data source from its file paths and a byte sample. Extensions decide
 * whether it is Excel; otherwise encoding and file type are detected from the bytes. The file type
 * picks the reader type and, for plain text, CSV and fixed-width files only, a PROSE split
 * constraint. A Session then learns a split program from the bytes, and the learned column count,
 * positions, delimiter, header flag and skip count are copied into the result. Telemetry events
 * record each detection step, and any exception is logged and turned into a null result.
 */
using Microsoft.DPrep.Engine;
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Engine.ProseHelper;
using Microsoft.DPrep.SharedLibrary;
using Microsoft.DPrep.SharedLibrary.ErrorHandling;
using Microsoft.DPrep.SharedLibrary.Logging;
using Microsoft.ProgramSynthesis.Compound.Split;
using Microsoft.ProgramSynthesis.Compound.Split.Constraints;
using Microsoft.ProgramSynthesis.Detection.Encoding;
using Microsoft.ProgramSynthesis.Detection.FileType;
using Microsoft.ProgramSynthesis.DslLibrary;
using Microsoft.ProgramSynthesis.Wrangling.Constraints;
using Microsoft.ProgramSynthesis.Wrangling.Schema.TableOutput;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.DPrep.DataSourceInferencing
{
    public static class ProseDataSourcePropertiesSuggester
    {
        public static DataSourceProperties SuggestDataSourceProperties(IEnumerable<string> filePaths, byte[] datasource, Guid? parentId = null)
        {
            var currentDataSource = new DataSourceProperties();
            var userId = Guid.Empty;
            // userId stays Guid.Empty and is sent as the Id property of every telemetry event
            // below.
            var logger = new ProseLogger(userId, false);
            try
            {
                // Path.GetExtension keeps the leading dot, e.g. ".xlsx"; a null filePaths leaves
                // extensions null, so isExcel becomes false.
                var extensions = filePaths?.Select(Path.GetExtension).ToArray();
                // Contains("xls") matches ".xls", ".xlsx" and ".xlsm"; All is true on an empty
                // array, so an empty, non-null path list counts as Excel.
                var isExcel = extensions?.All(ext => ext?.Contains("xls") ?? false) ?? false;
                // Encoding detection is skipped for Excel, so Unknown is used and Encoding ends up
                // null.
                var encodingType = isExcel ? EncodingType.Unknown : EncodingIdentifier.IdentifyEncoding(datasource);
                currentDataSource.Encoding = MapEncodingTypeToFileEncoding(encodingType);
                var firstExtension = extensions?.FirstOrDefault();
                // Example: paths ending ".xlsx" and ".csv" give isExcel false; the first extension
                // contains "xls", so fileType is Unknown, DataSourceType becomes null and the
                // method returns early. A null or non-Excel first extension sends the bytes to
                // content detection, with the extension and the mapped encoding as hints.
                var fileType = isExcel ? FileType.Excel
                                    : firstExtension.IsNullOrEmpty() || !firstExtension.Contains("xls")
                                            ? FileTypeIdentifier.IdentifyFormatFromContents(
                                                datasource,
                                                firstExtension,
                                                MapEncodingTypeToEncoding(encodingType))
                                            : FileType.Unknown;

                // This stays null except for PlainText, Csv and Fwf, so only those types reach the
                // learning step.
                Constraint<StringRegion, ITable<StringRegion>>[] constraints = null;
                switch (fileType)
                {
                    case FileType.PlainText:
                        currentDataSource.DataSourceType = "Microsoft.DPrep.ParsePlainTextBlock";
                        constraints = new[] { new SimpleDelimiter() };
                        break;
                    case FileType.Csv:
                        currentDataSource.DataSourceType = "Microsoft.DPrep.ParseDelimitedBlock";
                        constraints = new[] { new SimpleDelimiter() };
                        break;
                    case FileType.Excel:
                        currentDataSource.DataSourceType = "Microsoft.DPrep.ReadExcelBlock";
                        break;
                    case FileType.Json:
                        currentDataSource.DataSourceType = "JSONFile";
                        break;
                    case FileType.LineDelimitedJson:
                        currentDataSource.DataSourceType = "JSONLines";
                        break;
                    case FileType.Parquet:
                        currentDataSource.DataSourceType = "Microsoft.DPrep.ReadParquetFileBlock";
                        break;
                    case FileType.Fwf:
                        // Fixed-width files use the FixedWidth constraint, so column positions
                        // rather than a delimiter get learned.
                        currentDataSource.DataSourceType = ParseFixedWidthColumns.Description.Type;
                        constraints = new[] { new FixedWidth() };
                        break;
                    default:
                        currentDataSource.DataSourceType = null;
                        break;
                }

                // Both events send "true" when detection gave a value other than Unknown; Excel
                // inputs are not reported.
                if (!isExcel)
                {
                    Log.TrackEvent(Event.AutoDetectEncodingAnalysis, null, new Dictionary<string, string> {
                        { Property.EncodingDetection.Name(), encodingType == EncodingType.Unknown ? "false" : "true" },
                        { Property.ParentId.Name(), parentId?.ToString() },
                        { Property.Id.Name(), userId.ToString() },
                        { Property.Properties.Name(), JsonConvert.SerializeObject(new { UserFileEncoding = encodingType.Name() })}
                    });
                    Log.TrackEvent(Event.AutoDetectFileFormatAnalysis, null, new Dictionary<string, string> {
                        { Property.EncodingDetection.Name(), fileType == FileType.Unknown ? "false" : "true" },
                        { Property.ParentId.Name(), parentId?.ToString() },
                        { Property.Id.Name(), userId.ToString() },
                        { Property.Properties.Name(), JsonConvert.SerializeObject(new { Format = fileType.Name() })}
                    });
                }

                // Types without a constraint return with only Encoding and DataSourceType set,
                // leaving the other fields at their defaults.
                if (constraints == null)
                {
                    return currentDataSource;
                }
                // The whole byte sample is given to the learning session as a single text input.
                var reader = new StreamReader(new MemoryStream(datasource));
                var session = new Session(logger: logger);
                session.AddInput(reader);
                session.Constraints.Add(constraints);
                var program = session.Learn();

                // When learning finds no program, the column and delimiter fields keep their
                // defaults: null delimiter, zero counts and no header promotion.
                if (program != null)
                {
                    currentDataSource.ColumnCount = program.Properties.ColumnCount;
                    // The first field's position is dropped and the first tuple item of each
                    // remaining field is kept; positions with first items 0, 10 and 25 give [10,
                    // 25].
                    currentDataSource.ColumnPositions = program.Properties.FieldPositions?.Skip(1).Select(pos => pos.Item1).ToList();
                    currentDataSource.Delimiter = fileType == FileType.LineDelimitedJson ? ParseDelimitedBlock.NoneDelimiter.ToString() : program.Properties.ColumnDelimiter;
                    currentDataSource.PromoteHeaders = program.Properties.RawColumnNames != null && !program.Properties.RawColumnNames.IsEmpty();
                    // When headers are promoted, the learned skip count drops by one so the header
                    // line is not also skipped; a learned 3 becomes 2.
                    currentDataSource.SkipLinesCount = currentDataSource.PromoteHeaders ? program.Properties.SkipLinesCount - 1 : program.Properties.SkipLinesCount;
                }

                // This event is sent even when no program was learned; its Properties value is
                // then null.
                Log.TrackEvent(Event.AutoDetectDelimiterAnalysis, null, new Dictionary<string, string> {
                    { Property.EncodingDetection.Name(), program != null ? "true" : "false" },
                    { Property.ParentId.Name(), parentId?.ToString() },
                    { Property.Id.Name(), userId.ToString() },
                    { Property.Properties.Name(), program != null ? JsonConvert.SerializeObject(new object[]
                        {
                            new { DelimiterType = program.Properties?.ColumnCount.ToString() },
                            new { Delimiter = program.Properties.ColumnDelimiter },
                            new { QuoteChars = program.Properties.SkipLinesCount.ToString() }
                        }) : null }
                    });
                // Only the first character of a longer delimiter is kept, so "||" becomes "|";
                // null and one-character values are unchanged.
                currentDataSource.Delimiter = currentDataSource.Delimiter?.Length > 1 ? currentDataSource.Delimiter?.Substring(0, 1) : currentDataSource.Delimiter;
                return currentDataSource;
            }
            catch (Exception ex)
            {
                // Don't throw Exceptions for the DataSource suggestions. We do not want this API to throw Exceptions 
                // for the suggestions and want instead to return failure results. 
                Log.TrackException(ex);
                // Callers must handle a null result; GetProseSuggestionsFromContext passes it on
                // unchanged.
                return null;
            }
        }

        /// <summary>
        /// UTF32 and UTF32BE both map to UTF32, and Unknown gives null. An unlisted value throws,
        /// and the outer catch turns that into a null suggestion.
        /// </summary>
        private static FileEncoding? MapEncodingTypeToFileEncoding(EncodingType encodingToMap)
        {
            switch (encodingToMap)
            {
                case EncodingType.ANSI:
                    return FileEncoding.ANSI;
                case EncodingType.ASCII:
                    return FileEncoding.ASCII;
                case EncodingType.ISO_8859_1:
                    return FileEncoding.ISO88591;
                case EncodingType.UTF16:
                    return FileEncoding.UTF16;
                case EncodingType.UTF32:
                case EncodingType.UTF32BE:
                    return FileEncoding.UTF32;
                case EncodingType.UTF8:
                    return FileEncoding.UTF8;
                case EncodingType.Unknown:
                    return null;
                default:
                    throw new ArgumentException("Missing mapping for the encoding", nameof(encodingToMap));
            }
        }

        /// <summary>
        /// The result is only used as the encoding hint for content-based format detection; Unknown
        /// passes null. An unlisted value throws, and the outer catch turns that into a null
        /// suggestion.
        /// </summary>
        private static Encoding MapEncodingTypeToEncoding(EncodingType encodingToMap)
        {
            switch (encodingToMap)
            {
                case EncodingType.UTF8:
                    return Encoding.UTF8;
                case EncodingType.ASCII:
                    return Encoding.ASCII;
                case EncodingType.ISO_8859_1:
                    // ISO-8859-1 and ANSI are looked up by code page name, not taken from a static
                    // Encoding property.
                    return Encoding.GetEncoding("ISO8859-1");
                case EncodingType.UTF16:
                    return Encoding.Unicode;
                case EncodingType.UTF32:
                case EncodingType.UTF32BE:
                    return Encoding.UTF32;
                case EncodingType.ANSI:
                    return Encoding.GetEncoding("windows-1252");
                case EncodingType.Unknown:
                    return null;
                default:
                    throw new ArgumentException("Missing mapping for the encoding", nameof(encodingToMap));
            }
        }
    }
}
