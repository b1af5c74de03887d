// Stand-in for the data-prep engine's interactive script execution: a working orchestrator for the
// four blocks that the inferencing library and its caller build (GetFiles on local files, ReadStream,
// ExpressionFilter, Take). Other sources and blocks are refused.
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Lariat.DataModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.DPrep.Engine.ScriptExecution.Interactive
{
    public interface IScriptOrchestrator
    {
        Task<IDataViewSet> Execute(ActivityReference activity, IActivityReferenceResolver referenceResolver, CancellationToken cancellationToken);

        Task<IDataViewSet> Execute(ActivityReference activity, IActivityReferenceResolver referenceResolver, int start, int count, CancellationToken cancellationToken);
    }

    public interface IDataViewSet
    {
        List<ColumnDefinition> ColumnDefinitions { get; }
        int RowCount { get; }

        Task<List<Cell[]>> GetRows(int start, int count);
    }

    public class ColumnDefinition
    {
        public ColumnDefinition(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class Cell
    {
        public Cell(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class ScriptOrchestrator : IScriptOrchestrator
    {
        // The functions that a filter expression may call, by name.
        private static readonly Dictionary<string, object> Functions = new Dictionary<string, object>
        {
            ["Length"] = (Func<object[], object>)(args => (long)((string)args[0]).Length),
            ["Value_GT"] = (Func<object[], object>)(args => Comparer.Default.Compare(args[0], args[1]) > 0),
        };

        public Task<IDataViewSet> Execute(ActivityReference activity, IActivityReferenceResolver referenceResolver, CancellationToken cancellationToken)
        {
            return Task.FromResult<IDataViewSet>(Run(activity, cancellationToken));
        }

        public Task<IDataViewSet> Execute(ActivityReference activity, IActivityReferenceResolver referenceResolver, int start, int count, CancellationToken cancellationToken)
        {
            var result = Run(activity, cancellationToken);
            return Task.FromResult<IDataViewSet>(new DataViewSet(result.Columns, result.Rows.Skip(start).Take(count).ToList()));
        }

        private static DataViewSet Run(ActivityReference activity, CancellationToken cancellationToken)
        {
            var columns = new List<string>();
            var rows = new List<Dictionary<string, object>>();
            foreach (var step in activity.Steps)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (step.Type == GetFilesBlock.Description.Type)
                {
                    var source = (DataSourcePropertyValue)step.Arguments["path"];
                    if (source.Target != DataSourceTarget.LocalFileSystem)
                    {
                        throw new NotSupportedException("The engine stand-in reads local files only.");
                    }

                    columns = new List<string> { "Path" };
                    rows = source.ResourceDetails.SelectMany(d => ListFiles(d.Path)).Select(p => new Dictionary<string, object> { ["Path"] = p }).ToList();
                }
                else if (step.Type == ReadStreamBlock.Description.Type)
                {
                    var maxBytes = (long)step.Arguments["maxBytes"];
                    columns.Add("Contents");
                    rows.ForEach(row => row["Contents"] = Convert.ToBase64String(ReadStart((string)row["Path"], maxBytes)));
                }
                else if (step.Type == ExpressionFilterBlock.Description.Type)
                {
                    var expression = (Expression)step.Arguments["expression"];
                    rows = rows.Where(row => (bool)expression.Evaluate(new Dictionary<string, object>(Functions) { ["row"] = row })).ToList();
                }
                else if (step.Type == TakeBlock.Description.Type)
                {
                    rows = rows.Take((int)(long)step.Arguments["count"]).ToList();
                }
                else
                {
                    throw new NotSupportedException("The engine stand-in does not execute " + step.Type + ".");
                }
            }

            return new DataViewSet(columns, rows);
        }

        /// <summary>
        /// A file gives itself, a folder its files, and anything else is read as a folder and a
        /// wildcard pattern of file names; a folder that does not exist gives no file.
        /// </summary>
        private static IEnumerable<string> ListFiles(string path)
        {
            if (File.Exists(path))
            {
                return new[] { path };
            }

            var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            var pattern = Directory.Exists(path) ? "*" : Path.GetFileName(path);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).OrderBy(p => p, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        private static byte[] ReadStart(string path, long maxBytes)
        {
            using (var stream = File.OpenRead(path))
            {
                var buffer = new byte[Math.Min(maxBytes, stream.Length)];
                stream.ReadExactly(buffer);
                return buffer;
            }
        }

        private class DataViewSet : IDataViewSet
        {
            public DataViewSet(List<string> columns, List<Dictionary<string, object>> rows)
            {
                Columns = columns;
                Rows = rows;
            }

            public List<string> Columns { get; }
            public List<Dictionary<string, object>> Rows { get; }
            public List<ColumnDefinition> ColumnDefinitions => Columns.Select(c => new ColumnDefinition(c)).ToList();
            public int RowCount => Rows.Count;

            public Task<List<Cell[]>> GetRows(int start, int count)
            {
                return Task.FromResult(Rows.Skip(start).Take(count).Select(row => Columns.Select(c => new Cell(row[c])).ToArray()).ToList());
            }
        }
    }
}
