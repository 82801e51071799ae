/*
 * Prepares a build in a fresh temp folder and runs the program in-process. Run sets the working
 * directory to the root that FindRoot located, copies the example staging area, and points the
 * example input at that copy. It then lets the test edit the JSON and calls RunMain, which
 * captures console output around Program.Main. Plist and the two file assertions check what was
 * produced.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Claunia.PropertyList;
using NiceIO;
using Xunit;

// The builds share Backend.Current.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the program on the example's input, changed by the test, with the staging area copied to
/// and the destination in a new temp folder.
/// </summary>
static class Build
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    /// <summary>
    /// Walks up one parent folder per call from the test binaries until the example input is found.
    /// </summary>
    static string FindRoot(string dir) => File.Exists($"{dir}/stubs/example/build.json") ? dir : FindRoot(Path.GetDirectoryName(dir));

    public static (string dir, int code, string output) Run(Action<JsonNode, string> edit = null)
    {
        // The stub paths below are relative, so the working directory must be the root first.
        Directory.SetCurrentDirectory(Root);
        var dir = Directory.CreateTempSubdirectory("macbuild").FullName;
        new NPath("stubs/example/StagingArea").Copy(dir);
        var input = JsonNode.Parse(File.ReadAllText("stubs/example/build.json"));
        input["PlayerBuildConfig"]["StagingArea"] = $"{dir}/StagingArea";
        input["PlayerBuildConfig"]["DestinationPath"] = $"{dir}/Game.app";
        // The edit runs after the defaults are set, so a test can override DestinationPath or
        // create files under dir before the input is written.
        edit?.Invoke(input, dir);
        File.WriteAllText($"{dir}/build.json", input.ToJsonString());
        return (dir, RunMain($"{dir}/build.json", out var output), output);
    }

    public static int RunMain(string inputFile, out string output)
    {
        var stdout = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            return Program.Main(new[] { AppContext.BaseDirectory, inputFile });
        }
        finally
        {
            // Restored in finally, so a Main that throws does not leave later tests writing into
            // this writer.
            Console.SetOut(stdout);
            output = writer.ToString();
        }
    }

    public static NSDictionary Plist(string file) => (NSDictionary)PropertyListParser.Parse(new FileInfo(file));

    public static void AssertFiles(string dir, params string[] files)
    {
        foreach (var file in files)
            Assert.True(File.Exists($"{dir}/{file}"), $"{file} missing");
    }

    public static void AssertNoFiles(string dir, params string[] files)
    {
        foreach (var file in files)
            Assert.False(File.Exists($"{dir}/{file}"), $"{file} written");
    }
}
