/*
 * Stand-in for the host's player build library. The base class reads the build's input from the
 * JSON file named by the last argument (one object a section, named after its type), does the
 * host's share of a player build and runs the back end. The il2cpp converter and the native tool
 * chain are the host's: what they wrote under {StagingArea}/Il2CppOutput is taken as input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Bee.BuildLogic;

namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string DestinationPath, StagingArea, PlayerPackage, ProductName, CompanyName, ApplicationIdentifier, Architecture;
        public bool UseIl2Cpp, GenerateIdeProject, InstallIntoBuildsFolder;
        public string[] UsedClasses = Array.Empty<string>();
    }

    public class EditorConfig
    {
        public string UnityVersion, Il2CppDir;
    }

    public class Il2CppConfig
    {
        public bool CreateSymbolFiles;
    }

    public class Plugin
    {
        public string AssetPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins = Array.Empty<Plugin>();
    }
}

namespace PlayerBuildProgramLibrary
{
    public class InputData
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
        readonly NPath m_File;
        readonly JsonObject m_Sections;

        public InputData(NPath file)
        {
            if (!file.FileExists())
                throw new FileNotFoundException($"Build input file {file} not found", file);
            m_File = file;
            m_Sections = JsonNode.Parse(file.ReadAllText()).AsObject();
        }

        public T Get<T>() => m_Sections[typeof(T).Name] is JsonNode section
            ? section.Deserialize<T>(s_Options)
            : throw new InvalidDataException($"Build input file {m_File} has no section {typeof(T).Name}");
    }

    public class BuildContext
    {
        public InputData InputData;
        public Backend Backend;
    }

    public class Feature
    {
        public Feature(string type, string message) { Type = type; Message = message; }
        public string Type { get; }
        public string Message { get; }
    }

    public abstract class FeatureChecks
    {
        public abstract IEnumerable<Feature> Features { get; }
    }

    public static class FilesHelper
    {
        public static bool SkipMetaFiles(NPath path) => !path.HasExtension("meta");

        public static NPath SetupCopyFileTo(NPath folder, NPath file) => CopyTool.Instance().Setup($"{folder}/{file.FileName}", file);

        public static NPath[] SetupCopyOfExistingFilesInDirectory(NPath dest, NPath source, Func<NPath, bool> filter = null) =>
            source.Files(true).Where(filter ?? (_ => true)).Select(f => CopyTool.Instance().Setup($"{dest}/{f.RelativeTo(source)}", f)).ToArray();

        /// <summary>
        /// One action that copies the folder as it is when the action runs, for folders that other
        /// actions fill.
        /// </summary>
        public static NPath[] SetupCopyOfGeneratedFilesInDirectory(NPath dest, NPath source)
        {
            Backend.Current.AddAction("CopyDirectory", Array.Empty<NPath>(), new[] { source }, "cp", new[] { "-R", $"{source}/.".ToNPath().InQuotes(), dest.InQuotes() }, targetDirectories: new[] { dest });
            return new[] { dest };
        }

        public static string MakeValidFileName(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    }

    public abstract class PlayerBuildProgramBase : IDisposable
    {
        protected readonly BuildContext m_Context;
        protected readonly NPath m_Artifacts = $"{Directory.GetCurrentDirectory()}/Library/Bee/artifacts";

        protected PlayerBuildProgramBase(string[] args)
        {
            Backend.Current = new Backend();
            m_Context = new BuildContext { InputData = new InputData(args.Last()), Backend = Backend.Current };
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
        }

        protected PlayerBuildConfig PlayerBuildConfig { get; }
        protected EditorConfig EditorConfig { get; }
        protected Il2CppConfig Il2CppConfig { get; }

        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath PlayerBackupDir => $"{DestinationPath.Parent}/{PlayerBuildConfig.ProductName}_BackUpThisFolder_ButDontShipItWithYourGame";
        protected NPath Il2CppOutput => $"{PlayerBuildConfig.StagingArea}/Il2CppOutput";
        protected NPath LinkerOutput => $"{PlayerBuildConfig.StagingArea}/Data/Managed";
        protected string GameAssemblyName => "GameAssembly" + GeneratedCodeLibraryExtension;

        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract FeatureChecks FeatureChecks { get; }
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory);

        public void RunBuildProgram()
        {
            SetupPlayerBuild().ToArray();
            m_Context.Backend.Run();
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var files = new List<NPath>(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerDataDir, $"{PlayerBuildConfig.StagingArea}/Data"));
            foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
                files.AddRange(SetupCopyPlugin(plugin.AssetPath, $"{PlayerPluginsDir}/{plugin.AssetPath.ToNPath().FileName}", plugin));
            if (BurstPluginSourcePath.DirectoryExists())
                files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(PlayerPluginsDir, BurstPluginSourcePath));

            foreach (var feature in FeatureChecks.Features.Where(f => PlayerBuildConfig.UsedClasses.Contains(f.Type)))
                Console.WriteLine($"warning: {feature.Message}");

            if (PlayerBuildConfig.UseIl2Cpp && !PlayerBuildConfig.GenerateIdeProject)
            {
                var architectures = PlayerBuildConfig.Architecture == "x64arm64" ? new[] { "x64", "arm64" } : new[] { PlayerBuildConfig.Architecture };
                var programs = architectures.ToDictionary(
                    a => MakePlatformBuildLogic(new EnvironmentData(a)).ToolChain,
                    a => new BuiltNativeProgram($"{Il2CppOutput}/build/{a}/{GameAssemblyName}"));
                files.AddRange(SetupPostProcessingAndDeploymentOfIl2CppPrograms(programs, PlayerLibDir));
            }
            return files;
        }

        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null) =>
            pluginPath.DirectoryExists()
                ? FilesHelper.SetupCopyOfExistingFilesInDirectory(pluginDest, pluginPath)
                : new[] { CopyTool.Instance().Setup(pluginDest, pluginPath) };

        protected IEnumerable<NPath> SetupAppInfo()
        {
            NPath appInfo = $"{PlayerDataDir}/app.info";
            Backend.Current.AddWriteTextAction(appInfo, $"{PlayerBuildConfig.CompanyName}\n{PlayerBuildConfig.ProductName}");
            return new[] { appInfo };
        }

        /// <summary>
        /// The C++ files that the host's il2cpp wrote, and the il2cpp arguments for the IDE build.
        /// </summary>
        protected IEnumerable<NPath> SetupIl2CppIdeCommandLine(out List<string> arguments)
        {
            arguments = new List<string> { $"--platform={Il2CppPlatformName}" };
            return $"{Il2CppOutput}/cpp".ToNPath().Files(true);
        }

        protected IEnumerable<NPath> SetupCopyIl2CppContentsForIDEProject(NPath dest, string[] directories) =>
            directories.SelectMany(d => FilesHelper.SetupCopyOfExistingFilesInDirectory($"{dest}/IL2CPP/{d}", $"{EditorConfig.Il2CppDir}/{d}")).ToArray();

        public void Dispose() {}
    }
}
