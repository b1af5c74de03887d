// Stand-in for the data-prep engine's program steps and activities, as the inferencing library
// builds and runs them.
using Microsoft.DPrep.Engine.Blocks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DPrep.Engine
{
    public class ProgramStep : BlockArguments
    {
        private ProgramStep(string type, Dictionary<string, object> arguments) : base(type, arguments)
        {
        }

        public static ProgramStep Create(BlockDescription description, Dictionary<string, object> arguments)
        {
            return new ProgramStep(description.Type, description.GetValuesFor(arguments));
        }
    }

    public class ActivityReference
    {
        private ActivityReference(List<ProgramStep> steps)
        {
            Steps = steps;
        }

        public List<ProgramStep> Steps { get; }

        public static ActivityReference CreateAnonymous(IEnumerable<ProgramStep> steps)
        {
            return new ActivityReference(steps.ToList());
        }
    }

    /// <summary>
    /// Resolves references to named activities; an anonymous activity needs none, so the stand-in
    /// asks nothing of it.
    /// </summary>
    public interface IActivityReferenceResolver
    {
    }

    public class ScriptExecutionException : Exception
    {
        public ScriptExecutionException(ActivityReference activity, Guid activityId, Exception innerException)
            : base("Executing the activity failed.", innerException)
        {
        }
    }
}
