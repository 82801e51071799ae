/*
 * Stand-in for the host's build back end (Bee). The back end keeps the actions in the order they
 * are set up and runs them all, printing a line for each; an action that fails stops the build
 * with a BuildFailedException. Only the members that the build program calls are here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace Bee.Core
{
    public class CSharpActionContext
    {
        public NPath[] Inputs, Targets;
    }

    /// <summary>
    /// HResult 1, as the process exit code keeps only the low byte of it.
    /// </summary>
    public class BuildFailedException : Exception
    {
        public BuildFailedException(string message, Exception cause) : base(message, cause) { HResult = 1; }
    }

    public class Backend
    {
        public static Backend Current { get; set; }

        record BuildAction(string Name, NPath[] Targets, NPath[] TargetDirectories, bool AllowUnwrittenOutputFiles, Action Run);

        readonly List<BuildAction> m_Actions = new List<BuildAction>();
        readonly HashSet<string> m_ActionKeys = new HashSet<string>();

        public IEnumerable<NPath> AllOutputFiles => m_Actions.SelectMany(a => a.Targets);

        void Add(string name, NPath[] targets, NPath[] inputs, Action run, NPath[] targetDirectories = null, bool allowUnwrittenOutputFiles = false)
        {
            // The same action set up twice, as two copies of one file to one place, runs once.
            if (m_ActionKeys.Add($"{name}|{string.Join("|", targets.Select(t => t.ToString()))}|{string.Join("|", inputs.Select(i => i.ToString()))}"))
                m_Actions.Add(new BuildAction(name, targets, targetDirectories ?? Array.Empty<NPath>(), allowUnwrittenOutputFiles, run));
        }

        public void AddCSharpAction<T>(string actionName, NPath[] targets, NPath[] inputs, T data, Action<CSharpActionContext, T> action) =>
            Add(actionName, targets, inputs, () => action(new CSharpActionContext { Inputs = inputs, Targets = targets }, data));

        public void AddWriteTextAction(NPath file, string text, string actionName = "WriteText") =>
            Add(actionName, new[] { file }, Array.Empty<NPath>(), () => File.WriteAllText(file, text));

        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executableStringOrNPath, string[] arguments,
            bool supportResponseFile = false, Dictionary<string, string> environmentVariables = null, string[] allowedOutputSubstrings = null,
            bool allowUnexpectedOutput = false, bool allowUnwrittenOutputFiles = false, bool cachingDisabled = false,
            NPath[] inputDirectories = null, string[] tags = null, NPath[] targetDirectories = null)
        {
            Add(actionName, targetFiles, inputs, () =>
            {
                var process = Process.Start(new ProcessStartInfo(executableStringOrNPath, string.Join(" ", arguments))
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                // Both streams are read at once, so a tool that fills one is not left waiting.
                var errors = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception($"{executableStringOrNPath} exited with code {process.ExitCode}: {output}");
            }, targetDirectories, allowUnwrittenOutputFiles);
        }

        // Every action runs on every build here, so no file is scanned for changes at all.
        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string extension) {}

        public void Run()
        {
            foreach (var action in m_Actions)
            {
                var outputs = action.Targets.Concat(action.TargetDirectories).ToArray();
                Console.WriteLine($"{action.Name} {string.Join(" ", outputs.Select(t => t.ToString()))}");
                try
                {
                    foreach (var target in outputs)
                        Directory.CreateDirectory(target.Parent);
                    action.Run();
                    var missing = action.Targets.Where(t => !t.FileExists()).Concat(action.TargetDirectories.Where(t => !t.DirectoryExists()));
                    if (!action.AllowUnwrittenOutputFiles && missing.Any())
                        throw new Exception($"the action did not write {string.Join(", ", missing.Select(t => t.ToString()))}");
                }
                catch (Exception e)
                {
                    throw new BuildFailedException($"Build action {action.Name} failed: {e.Message}", e);
                }
            }
        }
    }

    public class CopyTool
    {
        static readonly CopyTool s_Instance = new CopyTool();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath target, NPath source)
        {
            Backend.Current.AddCSharpAction("Copy", new[] { target }, new[] { source }, 0, (ctx, _) => source.Copy(target));
            return target;
        }
    }
}

namespace Bee.Tools
{
    public static class StringHelper
    {
        public static string Replace(string text, Dictionary<string, string> replacements) =>
            replacements.Aggregate(text, (result, replacement) => result.Replace(replacement.Key, replacement.Value));

        public static string SeparateWithSpace(this IEnumerable<string> values) => string.Join(" ", values);
    }
}

namespace Bee.NativeProgramSupport
{
    public class ToolChain
    {
        public ToolChain(object sdk) { Sdk = sdk; }
        public object Sdk { get; }
    }

    public class BuiltNativeProgram
    {
        public BuiltNativeProgram(NPath path) { Path = path; }
        public NPath Path { get; }
    }
}

namespace Bee.Toolchain.Xcode
{
    public class XcodeSdk {}

    public static class Lipo
    {
        /// <summary>
        /// Merges the slices into one universal binary; returns where lipo writes it.
        /// </summary>
        public static NPath Setup(XcodeSdk sdk, NPath[] inputs)
        {
            NPath output = $"Library/Bee/artifacts/lipo/{inputs[0].FileName}";
            Backend.Current.AddAction("Lipo", new[] { output }, inputs, "lipo",
                inputs.Select(i => i.InQuotes()).Concat(new[] { "-create", "-output", output.InQuotes() }).ToArray());
            return output;
        }
    }
}
