// Stand-in for the data-prep engine's block descriptions: each block names its type, and its values
// are the arguments given, with sequences read into lists.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DPrep.Engine.Blocks
{
    public class BlockDescription
    {
        public BlockDescription(string blockName)
        {
            Type = "Microsoft.DPrep." + blockName;
        }

        public string Type { get; }

        public Dictionary<string, object> GetValuesFor(Dictionary<string, object> values)
        {
            return values.ToDictionary(kvp => kvp.Key, kvp => kvp.Value is IEnumerable<object> sequence ? sequence.ToList() : kvp.Value);
        }
    }

    public static class ParseDelimitedBlock
    {
        public const char NoneDelimiter = '\0';
        public static readonly BlockDescription Description = new BlockDescription(nameof(ParseDelimitedBlock));
    }

    public static class ReadParquetFileBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ReadParquetFileBlock));
    }

    public static class ParseJsonLinesBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ParseJsonLinesBlock));

        public enum InvalidLineHandling
        {
            Error,
            Drop,
        }
    }

    public static class AddColumnsFromPartitionFormatBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(AddColumnsFromPartitionFormatBlock));
    }

    public static class TakeSampleBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(TakeSampleBlock));
    }

    public static class SetColumnTypesBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(SetColumnTypesBlock));
    }

    public static class GetFilesBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(GetFilesBlock));
    }

    public static class ReadStreamBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ReadStreamBlock));
    }

    public static class ExpressionFilterBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ExpressionFilterBlock));
    }

    public static class TakeBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(TakeBlock));
    }

    public static class ParseFixedWidthColumns
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ParseFixedWidthColumns));
    }
}

namespace Microsoft.DPrep.Integration.AzureML.Blocks
{
    using Microsoft.DPrep.Engine.Blocks;

    public static class ReadDatastoreSqlBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ReadDatastoreSqlBlock));
    }
}

namespace Microsoft.DPrep.Engine.PropertiesSystem
{
    public class PropertyDescription
    {
        public PropertyDescription(string name, object defaultValue = null)
        {
            Name = name;
            DefaultValue = defaultValue;
        }

        public string Name { get; }
        public object DefaultValue { get; }
    }

    public static class SharedSystemProperties
    {
        public static readonly PropertyDescription ColumnHeadersModeProperty = new PropertyDescription("columnHeadersMode");
        // Rows are cut into partitions of this many bytes when no size is given.
        public static readonly PropertyDescription PartitionSizeProperty = new PropertyDescription("partitionSize", 20L * 1024 * 1024);
        public static readonly PropertyDescription ColumnProperty = new PropertyDescription("column");
        public static readonly PropertyDescription ProbabilityProperty = new PropertyDescription("probability");
        public static readonly PropertyDescription ProbabilityLowerBoundDescription = new PropertyDescription("probabilityLowerBound");
        public static readonly PropertyDescription SeedProperty = new PropertyDescription("seed");
    }
}
