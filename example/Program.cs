/*
 * A command-line tool with two modes. Convert reads a YAML dataflow description, turns it into a
 * DataFlow with RsDataflowToDataflowConverter and prints the result as indented JSON. Suggest
 * wraps a local path in a single GetFiles step, asks DataSourceProvider for read-setting
 * suggestions and prints them the same way. Main picks the mode from the first word and the
 * argument count and returns the exit code: 0 on success, 1 when an expected exception is caught,
 * and 2 for bad usage.
 */
using DPrep.Engine.BackCompat;
using Microsoft.DPrep.DataSourceInferencing;
using Microsoft.DPrep.Engine;
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Engine.ScriptExecution.Interactive;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// convert FILE.yaml [SUBSCRIPTION WORKSPACE RESOURCE_GROUP]: prints the DataFlow that the YAML describes.
    /// suggest PATH: prints the read settings suggested for a file, a folder or a pattern.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Suggest needs exactly two arguments; any other count falls through to the usage
            // message.
            if (args.Length == 2 && args[0] == "suggest")
            {
                return await Suggest(args[1]);
            }

            if ((args.Length == 2 || args.Length == 5) && args[0] == "convert")
            {
                // The three workspace values are given together or not at all, so either two or
                // five arguments are accepted. With two, all three reach the converter as null;
                // with "convert flow.yaml s w g", s, w and g go in as subscription, workspace and
                // resource group.
                return Convert(args[1], args.Length == 5 ? args[2] : null, args.Length == 5 ? args[3] : null, args.Length == 5 ? args[4] : null);
            }

            Console.Error.WriteLine("usage: convert FILE.yaml [SUBSCRIPTION WORKSPACE RESOURCE_GROUP] | suggest PATH");
            return 2;
        }

        private static int Convert(string file, string subscription, string workspace, string resourceGroup)
        {
            // basePath is the folder of the YAML file as an absolute path; for example,
            // "flow.yaml" run from /work gives /work.
            var converter = new RsDataflowToDataflowConverter(subscription, workspace, resourceGroup, basePath: Path.GetDirectoryName(Path.GetFullPath(file)));
            try
            {
                Console.WriteLine(ToJson(converter.Convert(File.ReadAllText(file))));
                return 0;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                // Only ArgumentException and NotSupportedException are caught here. Any other
                // exception, such as FileNotFoundException from File.ReadAllText, leaves Main
                // uncaught.
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static async Task<int> Suggest(string path)
        {
            // A host registers the code pages at start, so that ANSI text can be read.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The path is made absolute first, so a relative argument is taken from the current
            // directory.
            var getFiles = ProgramStep.Create(GetFilesBlock.Description, new Dictionary<string, object>
            {
                ["path"] = new DataSourcePropertyValue(DataSourceTarget.LocalFileSystem, new[] { new LocalResourceDetails(Path.GetFullPath(path)) }),
            });
            try
            {
                // CancellationToken.None is passed, so nothing here can cancel the suggestion run
                // once it has started.
                var properties = await DataSourceProvider.GetProseSuggestionsFromContext(new[] { getFiles }, new ScriptOrchestrator(), null, CancellationToken.None);
                Console.WriteLine(ToJson(properties));
                return 0;
            }
            catch (ScriptExecutionException ex)
            {
                // Prints the message of the caught exception and then each inner exception in
                // turn, outermost first, so the deepest cause comes last.
                for (Exception e = ex; e != null; e = e.InnerException)
                {
                    Console.Error.WriteLine(e.Message);
                }

                return 1;
            }
        }

        private static string ToJson(object value)
        {
            // StringEnumConverter writes enum values by name rather than by number in both
            // outputs.
            return JsonConvert.SerializeObject(value, Formatting.Indented, new StringEnumConverter());
        }
    }
}
