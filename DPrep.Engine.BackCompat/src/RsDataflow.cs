/*
 * Holds a dataflow description made of a loader, transformations and metadata; EnsureValid checks
 * the loader part only and throws ArgumentException when it is malformed.
 */
using System;
using System.Collections.Generic;

namespace DPrep.Engine.BackCompat
{
    public class RsDataflow
    {
        public List<Dictionary<string, object>> Paths { get; set; }
        public QuerySource QuerySource { get; set; }

        public List<Object> Transformations { get; set; }
        public Dictionary<string, string> Metadata { get; set; }

        public void EnsureValid()
        {
            // Both null and both set are rejected alike, so a path list and a query source can
            // never be combined in one dataflow.
            if ((Paths == null && QuerySource == null) || (Paths != null && QuerySource != null))
            {
                throw new ArgumentException("Dataflow requires a exactly 1 Loader.");
            }

            // A path list that is present but empty counts as no usable loader.
            if (Paths != null && Paths.Count == 0)
            {
                throw new ArgumentException("loadFiles loader can't be empty.");
            }
        }

    }

    public class QuerySource
    {
        public string Handler { get; set; }
        public Dictionary<string, object> HandlerArguments { get; set; }
        public object Connection { get; set; }
        public string Query { get; set; }
    }
}
