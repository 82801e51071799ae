/*
 * Builds the Mac player's Xcode project and run scheme from text templates. In the player project,
 * placeholder names are replaced and the architecture and version settings are applied. Plugins
 * are copied and signed. Then either the Mono runtime libraries and data, or a dependency on a
 * separate GameAssembly project, are appended. The GameAssembly project lists the relative IL2CPP
 * sources and gets a shell phase that runs il2cpp once per architecture, merging the slices with
 * lipo for universal builds. For IL2CPP, GameAssemblyPBXProjectFrom must run first, because its
 * result is passed into PBXProjectFrom.
 */
using System.Collections.Generic;
using Bee.Tools;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.Extensions;
using System.Linq;

public static class MacStandalonePlayerXcodeProject
{
    /// <summary>
    /// Maps the build's architecture names to Xcode VALID_ARCHS values; "x64arm64" becomes the
    /// space-separated pair "arm64 x86_64" for a universal binary, and any other name throws before
    /// the project is changed.
    /// </summary>
    static string XCodeArchitectureForArchitecture(string architecture)
    {
        switch (architecture)
        {
            case "x64":
                return "x86_64";
            case "arm64":
                return "arm64";
            case "x64arm64":
                return "arm64 x86_64";
            default:
                throw new System.NotSupportedException("Unsupported Xcode architecture " + architecture);
        }
    }

    public static PBXProject PBXProjectFrom(NPath template, string productName, string applicationIdentifier, string architecture, bool isServer, Plugin[] plugins, string runtimeVersion, string targetOSVersion, bool useIl2cpp, PBXProject il2cppPBXProject)
    {
        var project = new PBXProject();
        // The sanitized name is used both for the text substitution and for the target lookups
        // below, so the two must agree or TargetGuidByName would not find the renamed target.
        string safeProductName = FilesHelper.MakeValidFileName(productName).ToString();
        // Placeholders are replaced in the raw project text before parsing, so the target,
        // executable, entry point and bundle identifier all change together.
        var projectFileContents = StringHelper.Replace(template.ReadAllText(), new Dictionary<string, string>
        {
            { "MacPlayerExec", safeProductName },
            { "MacPlayerEntryPoint", safeProductName },
            { "com.unity3d.ProductBundleIdentifier", applicationIdentifier }
        });

        project.ReadFromString(projectFileContents);

        var mainTargetGuid = project.TargetGuidByName(safeProductName);
        project.SetBuildProperty(mainTargetGuid, "VALID_ARCHS", XCodeArchitectureForArchitecture(architecture));
        project.SetBuildProperty(mainTargetGuid, "UNITY_RUNTIME_VERSION", runtimeVersion);
        project.SetBuildProperty(mainTargetGuid, "UNITY_SCRIPTING_IL2CPP", useIl2cpp ? "1" : "0");
        project.SetBuildProperty(mainTargetGuid, "MACOSX_DEPLOYMENT_TARGET", targetOSVersion);

        // With no plugins, no empty copy phase is added.
        if (plugins.Any())
        {
            var pluginSearchDirInXcode = safeProductName + "/Plugins";
            var copyPluginsPhase = project.AddCopyFilesBuildPhase(mainTargetGuid, "CopyPlugIns", "", "13");
            foreach (var plugin in plugins)
            {
                var pluginPathInXcode = $"{pluginSearchDirInXcode}/{plugin.AssetPath.ToNPath().FileName}";
                var pluginRef = project.AddFile(pluginPathInXcode, pluginPathInXcode);
                project.AddFileToBuildSection(mainTargetGuid, copyPluginsPhase, pluginRef);
                project.SetCodeSignOnCopy(mainTargetGuid, pluginRef, true);
            }
        }

        // The IL2CPP branch needs il2cppPBXProject to look up the GameAssembly target; the Mono
        // branch ignores it.
        return useIl2cpp ? AppendIl2CppConfigurationToXcodeProject(project, safeProductName, il2cppPBXProject) : AppendMonoConfigurationToXcodeProject(project, safeProductName, isServer);
    }

    /// <summary>
    /// Every source path must be project relative; an absolute path throws ArgumentException, and
    /// the partly filled project is discarded.
    /// </summary>
    public static PBXProject GameAssemblyPBXProjectFrom(NPath template, string architecture, string targetOSVersion, IEnumerable<NPath> il2CppSourceFiles, string[] il2cppCommandLine)
    {
        var project = new PBXProject();
        project.ReadFromString(template.ReadAllText());

        foreach (var file in il2CppSourceFiles)
        {
            if (!file.IsRelative)
                throw new System.ArgumentException($"Source file paths should be expressed in a project relative way '{file}'");
            project.AddFile(file.ToString(), file.ToString());
        }

        var gameAssemblyTargetGuid = project.TargetGuidByName("GameAssembly");

        // The shell phase runs il2cpp itself, so Xcode compiles no listed sources directly for
        // this target.
        project.AddShellScriptBuildPhase(gameAssemblyTargetGuid, name: null, shellPath: "/bin/sh", shellScript: GetIl2CppBuildScript(architecture, il2cppCommandLine));
        // Hard to imagine why anyone would want something different than $(TARGET_NAME), but for compat's sake we'll set it anyway
        foreach (var config in project.BuildConfigNames())
        {
            // Applied to every build configuration name, so Debug and Release builds both get the
            // same product name and deployment target.
            var buildConfigGuid = project.BuildConfigByName(gameAssemblyTargetGuid, config);
            project.SetBuildPropertyForConfig(buildConfigGuid, "PRODUCT_NAME", "$(TARGET_NAME)");
            project.SetBuildPropertyForConfig(buildConfigGuid, "MACOSX_DEPLOYMENT_TARGET", targetOSVersion);
        }

        return project;
    }

    /// <summary>
    /// Debug maps to the "Debug" configuration and Release to "ReleaseForRunning"; Debug runs also
    /// disable Metal validation and enable Metal frame capture.
    /// </summary>
    public static XcScheme XcSchemeFrom(NPath template, string productName, MacPlayerBuildConfig.XcodeBuildConfig runConfig, string xcodeproj)
    {
        string safeProductName = FilesHelper.MakeValidFileName(productName).ToString();
        XcScheme scheme = new XcScheme();
        var schemeFileContents = template.ReadAllText()
            .Replace("MacPlayerExec", safeProductName);
        scheme.ReadFromString(schemeFileContents);
        string configuration = "";
        switch (runConfig)
        {
            case MacPlayerBuildConfig.XcodeBuildConfig.Debug:
                configuration = "Debug"; break;
            case MacPlayerBuildConfig.XcodeBuildConfig.Release:
                configuration = "ReleaseForRunning"; break;
        }
        scheme.SetBuildConfiguration(configuration);
        if (runConfig == MacPlayerBuildConfig.XcodeBuildConfig.Debug)
        {
            scheme.SetMetalValidationOnRun(XcScheme.MetalValidation.Disabled);
            scheme.SetFrameCaptureModeOnRun(XcScheme.FrameCaptureMode.Metal);
        }
        scheme.UpdateXcodeProjectName(xcodeproj);
        return scheme;
    }


    /// <summary>
    /// Embeds the three Mono dylibs from "&lt;product&gt;/Frameworks", or from the product folder
    /// itself for server builds. It also copies the MonoBleedingEdge folder as a folder reference,
    /// into the "Contents" subpath unless building a server.
    /// </summary>
    static PBXProject AppendMonoConfigurationToXcodeProject(PBXProject pbxProject, string safeProductName, bool isServer)
    {
        var mainTargetGuid = pbxProject.TargetGuidByName(safeProductName);

        var frameworksDirInXcode = safeProductName + (isServer ? "" : "/Frameworks");
        var monoLibsInXcode = new[]
        {
            "libmonobdwgc-2.0.dylib",
            "libMonoPosixHelper.dylib",
            "libmono-native.dylib"
        };

        foreach (var lib in monoLibsInXcode)
        {
            var relativePathInXcode = $"{frameworksDirInXcode}/{lib}";
            var libRef = pbxProject.AddFile(relativePathInXcode, relativePathInXcode);
            pbxProject.AddFileToEmbedFrameworks(mainTargetGuid, libRef);
        }

        var monoDataDirInXcode = safeProductName + "/MonoBleedingEdge";
        var copyFilesBuildPhase = pbxProject.AddCopyFilesBuildPhase(mainTargetGuid, "CopyFiles", isServer ? "" : "Contents", "1");

        var monoDataFolderRef = pbxProject.AddFolderReference(monoDataDirInXcode, monoDataDirInXcode, sourceTree: PBXSourceTree.Source);
        pbxProject.AddFileToBuildSection(mainTargetGuid, copyFilesBuildPhase, monoDataFolderRef);

        return pbxProject;
    }

    /// <summary>
    /// Adds GameAssembly.xcodeproj as an external project, makes the main target depend on its
    /// GameAssembly target, and embeds the GameAssembly.dylib it produces, using the target GUID
    /// and product reference from il2cppPBXProject.
    /// </summary>
    static PBXProject AppendIl2CppConfigurationToXcodeProject(PBXProject proj, string safeProductName, PBXProject il2cppPBXProject)
    {
        var mainTargetGuid = proj.TargetGuidByName(safeProductName);
        var gameAssemblyTargetGuid = il2cppPBXProject.TargetGuidByName("GameAssembly");

        const string gameAssemblyPath = "GameAssembly.xcodeproj";
        proj.AddExternalProjectDependency(gameAssemblyPath, gameAssemblyPath, PBXSourceTree.Source);
        proj.AddTargetDependency(mainTargetGuid, gameAssemblyTargetGuid, "GameAssembly");
        proj.AddExternalLibraryToEmbedFrameworks(mainTargetGuid, "GameAssembly.dylib", il2cppPBXProject.GetTargetProductFileRef(gameAssemblyTargetGuid), "GameAssembly.xcodeproj", "GameAssembly");

        return proj;
    }

    /// <summary>
    /// Xcode variables stay inside quotes unexpanded so the shell resolves them at build time; the
    /// per-architecture cache directory keeps x64 and arm64 artifacts apart.
    /// </summary>
    static string[] Il2CppArgsForArchitecture(string architecture, string outputname)
    => new[]
    {
        $"--architecture={architecture}",
        $"--outputpath=\"{outputname}\"",
        $"--cachedirectory=\"$CONFIGURATION_TEMP_DIR/artifacts/{architecture}\"",
        $"--configuration=\"$CONFIGURATION\""
    };


    /// <summary>
    /// With args ["--a"], "x64" and "out", this yields "\"$IL2CPP\" --a --architecture=x64
    /// --outputpath=\"out\" ..." followed by the cache and configuration flags.
    /// </summary>
    static string Il2CppCommandArchitecture(string[] args, string architecture, string outputname)
        => "\"$IL2CPP\" " + args.Concat(Il2CppArgsForArchitecture(architecture, outputname)).SeparateWithSpace();


    /// <summary>
    /// Single-architecture builds write GameAssembly.dylib straight into the build directory. For
    /// x64arm64, each slice goes to its own temp directory, and lipo -create merges them into one
    /// universal dylib in the build directory.
    /// </summary>
    static string GetIl2CppBuildScript(string architecture, string[] il2cppCommandLine)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("IL2CPP=\"$PROJECT_DIR/Il2CppOutputProject/IL2CPP/build/deploy/il2cpp\"");

        switch (architecture)
        {
            case "x64":
            case "arm64":
                sb.AppendLine(Il2CppCommandArchitecture(il2cppCommandLine, architecture, "$CONFIGURATION_BUILD_DIR/GameAssembly.dylib"));
                break;
            case "x64arm64":
                sb.AppendLine(Il2CppCommandArchitecture(il2cppCommandLine, "x64", "$CONFIGURATION_TEMP_DIR/x64/GameAssembly.dylib"));
                sb.AppendLine(Il2CppCommandArchitecture(il2cppCommandLine, "arm64", "$CONFIGURATION_TEMP_DIR/arm64/GameAssembly.dylib"));
                sb.AppendLine("mkdir -p \"$CONFIGURATION_BUILD_DIR\""); // copying to build directory will not work unless $CONFIGURATION_BUILD_DIR exists
                sb.AppendLine("lipo \"$CONFIGURATION_TEMP_DIR/x64/GameAssembly.dylib\" \"$CONFIGURATION_TEMP_DIR/arm64/GameAssembly.dylib\" -create -output \"$CONFIGURATION_BUILD_DIR/GameAssembly.dylib\"");
                break;
            default:
                throw new System.NotSupportedException("Unsupported xcode architecture " + architecture);
        }

        return sb.ToString();
    }
}
