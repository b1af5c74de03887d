/*
 * Defines string constants for several sets of YAML words: the dataflow transformation keywords,
 * the four header modes of read_delimited, the one sampler kind and the name of the column that
 * reading files adds. They are compile-time constants, so another assembly that uses one keeps the
 * old value until it is rebuilt.
 */
namespace DPrep.Engine.BackCompat
{
    /// <summary>
    /// The YAML words of the transformations that a dataflow description may list.
    /// </summary>
    public static class Transformations
    {
        public const string PromoteHeaders = "promote_headers";
        public const string ReadDelimited = "read_delimited";
        public const string ReadParquet = "read_parquet";
        public const string ReadJsonLines = "read_json_lines";
        public const string Skip = "skip";
        public const string Take = "take";
        public const string KeepColumns = "keep_columns";
        public const string DropColumns = "drop_columns";
        public const string ReadFiles = "read_files";
        public const string SplitByDelimiter = "split_by_delimiter";
        public const string ConvertColumnTypes = "convert_column_types";
        public const string Sample = "sample";
        public const string ExtractColumnsFromPartitionFormat = "extract_columns_from_partition_format";
    }

    /// <summary>
    /// The YAML words of read_delimited's 'header' modes.
    /// </summary>
    public static class Headers
    {
        public const string FromFirstFile = "from_first_file";
        public const string AllFilesDifferentHeaders = "all_files_different_headers";
        public const string AllFilesSameHeaders = "all_files_same_headers";
        public const string NoHeader = "no_header";
    }

    /// <summary>
    /// The YAML words of sampler kinds; random_percent is the only one defined.
    /// </summary>
    public static class Samplers
    {
        public const string RandomPercent = "random_percent";
    }

    public static class Column
    {
        // The column that reading files adds.
        public const string Path = "Path";
    }
}
