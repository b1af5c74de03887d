// Stand-in for the program-synthesis library's split learning: the constraint types and a session
// that learns, from the text it is given, a delimited or fixed-width layout with its header and
// skipped lines.
using Microsoft.ProgramSynthesis.Compound.Split.Constraints;
using Microsoft.ProgramSynthesis.DslLibrary;
using Microsoft.ProgramSynthesis.Wrangling.Constraints;
using Microsoft.ProgramSynthesis.Wrangling.Schema.TableOutput;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.ProgramSynthesis.DslLibrary
{
    /// <summary>
    /// Empty in this stub, unlike the library's StringRegion, which holds a source string with the
    /// start and end of a region of it.
    /// </summary>
    public class StringRegion
    {
    }
}

namespace Microsoft.ProgramSynthesis.Wrangling.Schema.TableOutput
{
    public interface ITable<T>
    {
    }
}

namespace Microsoft.ProgramSynthesis.Wrangling.Constraints
{
    public abstract class Constraint<TInput, TOutput>
    {
    }
}

namespace Microsoft.ProgramSynthesis.Compound.Split.Constraints
{
    public class SimpleDelimiter : Constraint<StringRegion, ITable<StringRegion>>
    {
    }

    public class FixedWidth : Constraint<StringRegion, ITable<StringRegion>>
    {
    }
}

namespace Microsoft.ProgramSynthesis.Compound.Split
{
    public class Session
    {
        private readonly List<string> inputs = new List<string>();

        public Session(object logger = null)
        {
        }

        public ConstraintList Constraints { get; } = new ConstraintList();

        public void AddInput(TextReader input)
        {
            inputs.Add(input.ReadToEnd());
        }

        /// <summary>
        /// A fixed-width constraint learns column starts from blank-aligned text; otherwise the
        /// delimiter with the most evenly split lines is learned. Null when nothing splits.
        /// </summary>
        public SplitProgram Learn()
        {
            // This stub joins all inputs with newlines and picks a layout by fixed rules on
            // delimiters and blank-aligned columns, unlike the library, which learns its split
            // program by synthesis from the inputs and constraints.
            var lines = TextLayout.Lines(string.Join("\n", inputs));
            if (lines.Count == 0)
            {
                return null;
            }

            if (Constraints.OfType<FixedWidth>().Any())
            {
                var starts = TextLayout.ColumnStarts(lines);
                if (lines.Count < 2 || starts.Count < 2)
                {
                    return null;
                }

                var width = lines.Max(l => l.Length);
                var positions = starts.Select((s, i) => (s, i + 1 < starts.Count ? starts[i + 1] : width)).ToList();
                var rows = lines.Select(l => positions.Select(p => l.Substring(Math.Min(p.Item1, l.Length), Math.Min(p.Item2, l.Length) - Math.Min(p.Item1, l.Length)).Trim()).ToList()).ToList();
                return Build(rows, null, positions, 0);
            }

            var split = TextLayout.FindDelimiter(lines);
            if (split.Delimiter == null)
            {
                return null;
            }

            var table = lines.Skip(split.FirstRow).Select(l => TextLayout.Split(l, split.Delimiter.Value)).Where(r => r.Count == split.Columns).ToList();
            return Build(table, split.Delimiter.ToString(), null, split.FirstRow);
        }

        private static SplitProgram Build(List<List<string>> rows, string delimiter, List<(int, int)> positions, int linesBefore)
        {
            var header = TextLayout.HasHeader(rows) ? rows[0] : null;
            return new SplitProgram(new SplitProgramProperties
            {
                ColumnCount = rows[0].Count,
                ColumnDelimiter = delimiter,
                FieldPositions = positions,
                RawColumnNames = header,
                SkipLinesCount = linesBefore + (header == null ? 0 : 1),
            });
        }
    }

    public class ConstraintList : List<Constraint<StringRegion, ITable<StringRegion>>>
    {
        public void Add(IEnumerable<Constraint<StringRegion, ITable<StringRegion>>> constraints)
        {
            AddRange(constraints);
        }
    }

    public class SplitProgram
    {
        public SplitProgram(SplitProgramProperties properties)
        {
            Properties = properties;
        }

        public SplitProgramProperties Properties { get; }
    }

    public class SplitProgramProperties
    {
        public int ColumnCount { get; set; }
        public string ColumnDelimiter { get; set; }
        // One (start, end) pair a column.
        public List<(int, int)> FieldPositions { get; set; }
        // The header row's names, null when the table has none.
        public List<string> RawColumnNames { get; set; }
        // Lines before the table, plus the header line.
        public int SkipLinesCount { get; set; }
    }
}
