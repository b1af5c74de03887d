// Stand-in for the data-prep shared library: the extensions, errors and telemetry that the
// inferencing library calls. Telemetry goes to Trace only; nothing is sent anywhere.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.DPrep.SharedLibrary
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }

        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }

        public static string Name(this Enum value)
        {
            return value.ToString();
        }
    }
}

namespace Microsoft.DPrep.SharedLibrary.ErrorHandling
{
    public class NotFoundException : Exception
    {
        private NotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public static NotFoundException FromRawException(Exception rawException, string message)
        {
            return new NotFoundException(message, rawException);
        }
    }

    public class StreamAccessException : Exception
    {
        private StreamAccessException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public static StreamAccessException FromNotFoundException(NotFoundException notFoundException)
        {
            return new StreamAccessException(notFoundException.Message, notFoundException);
        }
    }
}

namespace Microsoft.DPrep.SharedLibrary.Logging
{
    public enum Event
    {
        AutoDetectEncodingAnalysis,
        AutoDetectFileFormatAnalysis,
        AutoDetectDelimiterAnalysis,
    }

    public enum Property
    {
        EncodingDetection,
        ParentId,
        Id,
        Properties,
    }

    public static class Log
    {
        public static void TrackEvent(Event trackedEvent, Dictionary<string, double> metrics, Dictionary<string, string> properties)
        {
            Trace.WriteLine(trackedEvent.Name() + " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)));
        }

        public static void TrackException(Exception exception)
        {
            Trace.WriteLine(exception);
        }
    }
}

namespace Microsoft.DPrep.Engine.ProseHelper
{
    /// <summary>
    /// The logger handed to program-synthesis sessions; the stand-in session writes nothing to it.
    /// </summary>
    public class ProseLogger
    {
        public ProseLogger(Guid userId, bool enabled)
        {
        }
    }
}
