/*
 * Holds the settings suggested for reading a data source: encoding, reader type, delimiter, header
 * and skip-line handling, and column count and positions.
 */
using Microsoft.DPrep.Engine;
using System.Collections.Generic;

namespace Microsoft.DPrep.DataSourceInferencing
{
    public class DataSourceProperties
    {
        public FileEncoding? Encoding { get; set; }
        public string DataSourceType { get; set; }
        public string Delimiter { get; set; }
        public int SkipLinesCount { get; set; }
        public bool PromoteHeaders { get; set; }
        public int ColumnCount { get; set; }
        public IEnumerable<int> ColumnPositions { get; set; }
    }
}
