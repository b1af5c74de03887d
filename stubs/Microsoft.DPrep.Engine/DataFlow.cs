// Stand-in for the data-prep engine's DataFlow: it only records the steps in order (block type and
// argument values) and the activity's meta; nothing here executes them.
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Engine.PropertiesSystem;
using Microsoft.DataPrep.Common;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DPrep.Engine
{
    public class DataFlow
    {
        public DataFlow(Activity activity)
        {
            Activity = activity ?? new Activity();
        }

        public Activity Activity { get; }

        public DataFlow AddStep(BlockArguments step)
        {
            return new DataFlow(new Activity { Steps = Activity.Steps.Append(step).ToList(), Meta = Activity.Meta });
        }

        public DataFlow DropColumns(string columnName)
        {
            return DropColumns(ColumnsSelector.Create(columnName));
        }

        public DataFlow DropColumns(ColumnsSelector columns)
        {
            return AddStep(new BlockArguments("Microsoft.DPrep.DropColumnsBlock", new Dictionary<string, object> { ["columns"] = columns }));
        }

        public DataFlow KeepColumns(ColumnsSelector columns)
        {
            return AddStep(new BlockArguments("Microsoft.DPrep.KeepColumnsBlock", new Dictionary<string, object> { ["columns"] = columns }));
        }

        public DataFlow Skip(long count)
        {
            return AddStep(new BlockArguments("Microsoft.DPrep.SkipBlock", new Dictionary<string, object> { ["count"] = count }));
        }

        public DataFlow Take(long count)
        {
            return AddStep(new BlockArguments(TakeBlock.Description.Type, new Dictionary<string, object> { ["count"] = count }));
        }

        public DataFlow PromoteHeaders()
        {
            return AddStep(new BlockArguments("Microsoft.DPrep.PromoteHeadersBlock", new Dictionary<string, object>
            {
                [SharedSystemProperties.ColumnHeadersModeProperty.Name] = PromoteHeadersMode.FromFirstFile,
            }));
        }

        public static DataFlow GetFiles(List<DatastoreValue> datastores)
        {
            return new DataFlow(null).AddStep(new BlockArguments(GetFilesBlock.Description.Type, new Dictionary<string, object> { ["path"] = datastores }));
        }

        /// <summary>
        /// Reads back the JSON that a serialized DataFlow gives; argument values come back as JSON tokens.
        /// </summary>
        public static DataFlow FromDPrepJSONString(string json)
        {
            return JsonConvert.DeserializeObject<DataFlow>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }
    }

    public class Activity
    {
        public List<BlockArguments> Steps { get; set; } = new List<BlockArguments>();
        public Dictionary<string, string> Meta { get; set; }
    }

    public class BlockArguments
    {
        public BlockArguments(string type, Dictionary<string, object> arguments)
        {
            Type = type;
            Arguments = arguments;
        }

        public string Type { get; }
        public Dictionary<string, object> Arguments { get; }
    }
}
