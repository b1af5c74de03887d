// Stand-in for the program-synthesis library: the text analysis that its file-type identifier and
// its split session share (lines, delimited fields, fixed-width column starts, header rows).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Microsoft.ProgramSynthesis
{
    internal static class TextLayout
    {
        private static readonly char[] Delimiters = { ',', '\t', ';', '|' };

        public static List<string> Lines(string text)
        {
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }

            return lines;
        }

        /// <summary>
        /// The delimiter that gives the most lines one same field count over 1: that count, the
        /// first line that has it and how many lines have it; a null delimiter when none splits.
        /// </summary>
        public static (char? Delimiter, int Columns, int FirstRow, int Rows) FindDelimiter(List<string> lines)
        {
            (char? Delimiter, int Columns, int FirstRow, int Rows) best = (null, 0, 0, 0);
            foreach (var delimiter in Delimiters)
            {
                var counts = lines.Select(l => Split(l, delimiter).Count).ToList();
                var group = counts.Where(c => c > 1).GroupBy(c => c).OrderByDescending(g => g.Count()).FirstOrDefault();
                if (group != null && group.Count() > best.Rows)
                {
                    best = (delimiter, group.Key, counts.IndexOf(group.Key), group.Count());
                }
            }

            return best;
        }

        // Delimiters inside double quotes do not split.
        public static List<string> Split(string line, char delimiter)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            foreach (var c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (c == delimiter && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }

            fields.Add(field.ToString());
            return fields;
        }

        /// <summary>
        /// Column starts of text aligned on blanks: 0, then each position that holds text in some
        /// line and follows a position that is blank in every line.
        /// </summary>
        public static List<int> ColumnStarts(List<string> lines)
        {
            bool Blank(int position) => lines.All(l => position >= l.Length || l[position] == ' ');
            var width = lines.Max(l => l.Length);
            return Enumerable.Range(0, width).Where(p => p == 0 || (!Blank(p) && Blank(p - 1))).ToList();
        }

        // A header is a first row of text over at least one column that holds numbers in every row below.
        public static bool HasHeader(List<List<string>> rows)
        {
            return rows.Count > 1 && !rows[0].Any(IsNumber)
                && Enumerable.Range(0, rows[0].Count).Any(c => rows.Skip(1).All(r => IsNumber(r[c])));
        }

        private static bool IsNumber(string field)
        {
            return double.TryParse(field.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }
    }
}
