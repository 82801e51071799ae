/*
 * Queues the build actions that lay out a macOS standalone player from the staging area and player
 * package: a .app bundle, a flat server folder, or an Xcode workspace when an IDE project is
 * requested. SetupPlayerBuild chains the setup steps. Each step returns the paths it will produce
 * and registers copy, write, strip or code-sign actions on the backend. Every output path is built
 * from ContentsPath, which switches on GenerateIdeProject and ServerPlayer. IL2CPP binaries are
 * merged with lipo when there are several, get a dSYM and are stripped before being signed.
 * Signing the finished bundle is queued last.
 */
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Xml.Linq;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.MacOSX;
using UnityEditor.iOS.Xcode;
using UnityEditor.iOS.Xcode.Custom;
using UnityEditor.OSXStandalone.CodeSigning;

#pragma warning disable 618 // "NPath is obsolete"

public class MacStandalonePlayerBuildProgram : PlayerBuildProgramBase
{
    /// <summary>
    /// Read once in the constructor from the build input data; several methods below fetch the same
    /// config again through m_Context instead.
    /// </summary>
    MacPlayerBuildConfig MacPlayerBuildConfig { get; }

    /// <summary>
    /// Server builds use a flat folder with no Contents, Resources or Frameworks levels, and skip
    /// every app-only step (preferences, menu, icon, Info.plist).
    /// </summary>
    bool IsServer => MacPlayerBuildConfig.ServerPlayer;

    public MacStandalonePlayerBuildProgram(String[] args) : base(args)
    {
        MacPlayerBuildConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();
        ((Backend)m_Context.Backend).AddExtensionToBeScannedByHashInsteadOfTimeStamp(".plist");
    }

    /// <summary>
    /// Example: with DestinationPath "Out/Game.app", an app build gives "Out/Game.app/Contents",
    /// while a server build gives "Out/Game.app/" with a trailing slash. In IDE mode it is the
    /// product-named folder beside the .xcodeproj.
    /// </summary>
    NPath ContentsPath => PlayerBuildConfig.GenerateIdeProject ? IDEUnityProjectPath : $"{DestinationPath}/{(IsServer ? "" : "Contents")}";
    /// <summary>
    /// App: Contents/Resources. Server: &lt;destination&gt;/Data/Resources.
    /// </summary>
    NPath PlayerResourcesDir => $"{ContentsPath}{(IsServer ? "/Data" : "")}/Resources";
    NPath PlayerSourceDir => PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer";

    // The direct path to the Xcode Project.
    NPath XcodeProjectPath => DestinationPath.Extension == "xcodeproj" ? DestinationPath : $"{DestinationPath}/{DestinationPath.FileName}.xcodeproj";

    // The "IDEProjectRootDirectory" is the directory the Xcode workspace will reside in.
    NPath IDEProjectRootDirectory
    {
        get
        {
            // Guards the IDE-only paths, so reading IDEUnityProjectPath or ContentsPath in IDE
            // mode is the only valid use of this chain.
            if (!PlayerBuildConfig.GenerateIdeProject)
                throw new InvalidOperationException("Not generating an IDE project");

            // Example: DestinationPath "Out/Game" gives XcodeProjectPath
            // "Out/Game/Game.xcodeproj", so the workspace root is "Out/Game".
            return XcodeProjectPath.Parent;
        }
    }
    NPath GameAssemblyXcodeProjectPath
    {
        get
        {
            if (!PlayerBuildConfig.GenerateIdeProject)
                throw new InvalidOperationException("Not generating an IDE project");

            // Sits beside the player project and is populated only when IL2CPP is used.
            return $"{IDEProjectRootDirectory}/GameAssembly.xcodeproj";
        }
    }
    NPath IDEUnityProjectPath => $"{IDEProjectRootDirectory}/{PlayerBuildConfig.ProductName}";
    /// <summary>
    /// App: Contents/Resources/Data. Server: directly under the destination, e.g. "Out/Game/" +
    /// "/Data".
    /// </summary>
    protected override NPath PlayerDataDir => $"{ContentsPath}{(IsServer ? "" : "/Resources")}/Data";
    /// <summary>
    /// App binaries go in Contents/Frameworks; server binaries sit at the destination root next to
    /// the executable.
    /// </summary>
    protected override NPath PlayerLibDir => $"{ContentsPath}{(IsServer ? "" : "/Frameworks")}";
    protected override NPath PlayerPluginsDir => $"{ContentsPath}/PlugIns";

    protected override NPath GeneratedCodeLibraryExtension => ".dylib";

    protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data)
        => new MacOSXBuildLogic(data);

    protected override string Il2CppPlatformName => "MacOSX";

    /// <summary>
    /// A relative path, resolved against the working directory of the build, inside the editor's
    /// staging area.
    /// </summary>
    protected override NPath BurstPluginSourcePath => $"Temp/StagingArea/{DestinationPath.FileName}/Contents/Plugins";

    public override IEnumerable<NPath> SetupPlayerBuild()
    {
        // ToArray runs every lazy iterator now. Their actions are then registered on the backend
        // before SetupSignedBundle reads AllOutputFiles.
        var result = base.SetupPlayerBuild()
                    .Concat(base.SetupAppInfo())
                    .Concat(SetupDefaultPreferences())
                    .Concat(SetupMainMenu())
                    .Concat(SetupIcon())
                    .Concat(SetupInfoPlist())
                    .Concat(SetupVariation())
                    .Concat(SetupXcodeProject())
                    .ToArray();
        // SetupSignedBundle is called while this expression is built, after the ToArray above, so
        // it sees every output queued so far.
        return result.Concat(SetupSignedBundle());
    }

    IEnumerable<NPath> SetupSignedBundle()
    {
      // IDE projects and installs into the builds folder get no signing step here.
      if (PlayerBuildConfig.GenerateIdeProject || PlayerBuildConfig.InstallIntoBuildsFolder)
        return Array.Empty<NPath>();

      var variationFolder = m_Context.InputData.Get<MacPlayerBuildConfig>().VariationFolder;

      // Every queued output under the destination becomes an input of the in-place bundle signing,
      // so signing waits for them and reruns when any of them changes.
      var inputs = m_Context.Backend.AllOutputFiles.Where(p => p.IsChildOf(DestinationPath));

      if (IsServer)
      {
        // A server has no bundle, so only the UnityPlayer executable is copied from the variation
        // folder, renamed to the product name and signed.
        return new[] { MacOSCodeSignDylibCopy.Setup($"{variationFolder}/UnityPlayer", $"{DestinationPath}/{PlayerBuildConfig.ProductName}") };
      }
      else
        return MacOSCodeSignBundleInPlace.Setup(DestinationPath, $"{variationFolder}/MacOS/UnityPlayer", inputs.ToArray(), PlayerBuildConfig.ProductName, $"{m_Artifacts}/HashCache");
    }

    protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
    {
        if (PlayerBuildConfig.GenerateIdeProject)
            return base.SetupCopyPlugin(pluginPath, pluginDest, plugin);

        // A .bundle that is not a directory is a single binary file, so it is signed as a dylib.
        // Only directory bundles and frameworks take the bundle-copy path.
        if (pluginPath.HasExtension("dylib") ||
            (pluginPath.HasExtension("bundle") && !pluginPath.DirectoryExists()))
            return new[] { MacOSCodeSignDylibCopy.Setup(pluginPath, pluginDest) };

        if (pluginPath.HasExtension("framework") || pluginPath.HasExtension("bundle"))
            return MacOSCodeSignBundleCopy.Setup(pluginPath, pluginDest);

        else // unknown
            return Array.Empty<NPath>();
    }

    IEnumerable<NPath> SetupDefaultPreferences()
    {
        if (IsServer)
            yield break;

        // FilesHelper.SetupCopyFileTo takes the destination directory first and the source file
        // second.
        yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, $"{PlayerBuildConfig.StagingArea}/DefaultPreferences.plist");
    }

    IEnumerable<NPath> SetupIcon()
    {
        if (IsServer)
            yield break;

        NPath iconFile = $"{PlayerBuildConfig.StagingArea}/PlayerIcon.icns";
        // The icon the editor staged wins. The template icon is used only for IDE projects, and a
        // normal app build with no staged icon ships none.
        if (iconFile.FileExists())
            yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, iconFile);
        else if (PlayerBuildConfig.GenerateIdeProject)
            yield return FilesHelper.SetupCopyFileTo(PlayerResourcesDir, $"{PlayerSourceDir}/MacPlayerEntryPoint/Resources/PlayerIcon.icns");
    }

    protected override FeatureChecks FeatureChecks
    {
        get
        {
            var macConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();
            // A new checker is built from the current config on every read.
            return new MacStandaloneFeatureChecks(macConfig);
        }
    }

    internal static void AddStringValueIfNotEmpty(PlistElementDict dict, string name, string value)
    {
        // Null or empty values are skipped, so whatever the template holds for that key, or its
        // absence, remains.
        if (!String.IsNullOrEmpty(value))
        dict.SetString(name, value);
    }

    IEnumerable<NPath> SetupInfoPlist()
    {
        if (IsServer)
            yield break;

        var plistOutput = (NPath)$"{ContentsPath}/Info.plist";
        var macConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();
        // Append mode with an existing plist rewrites the file with its own text. It stays a
        // declared output, and local edits survive instead of being regenerated.
        if (macConfig.ShouldAppendBuild && plistOutput.FileExists())
        {
            Backend.Current.AddWriteTextAction(plistOutput, plistOutput.ReadAllText(), "Update Info.Plist");
        }
        else
        {
            // Otherwise the plist is rebuilt from the player package template on every run, and
            // the keys below override the template's values.
            NPath plistTemplate = $"{PlayerBuildConfig.PlayerPackage}/Source/Player/MacPlayer/MacPlayerEntryPoint/Info.plist";

            var text = plistTemplate.ReadAllText();
            var doc = new PlistDocument();
            doc.ReadFromString(text);

            var root = doc.root;
            root.SetString("CFBundleGetInfoString", $"Unity Player version {macConfig.FullUnityVersion}. {macConfig.UnityCopyright}");
            root.SetString("CFBundleExecutable", PlayerBuildConfig.ProductName);
            root.SetString("CFBundleIdentifier", macConfig.BundleIdentifier);
            root.SetString("LSApplicationCategoryType", macConfig.ApplicationCategoryType);
            root.SetString("CFBundleShortVersionString", macConfig.BundleVersion);
            root.SetString("CFBundleVersion", macConfig.BuildNumber);
            root.SetString("CFBundleName", PlayerBuildConfig.ProductName); // "Bundle name should be a substitution for PRODUCT_NAME"

             // Unity Player on Mac marks it up like this so we will too
            root.SetString("UnityBuildNumber", Regex.Match(macConfig.FullUnityVersion, @"\((.+)\)").Groups[1].Value);

            // Set deployment target (minimum MacOSX System version)
            root.SetString("LSMinimumSystemVersion", macConfig.TargetOSVersion);

            AddStringValueIfNotEmpty(root, "NSCameraUsageDescription", macConfig.CameraUsageDescription);
            AddStringValueIfNotEmpty(root, "NSMicrophoneUsageDescription", macConfig.MicrophoneUsageDescription);
            AddStringValueIfNotEmpty(root, "NSBluetoothAlwaysUsageDescription", macConfig.BluetoothUsageDescription);

            // With no schemes the template's URL types entry is removed. Otherwise one URL type
            // with an empty name lists every configured scheme.
            if (macConfig.SupportedURLSchemes == null || macConfig.SupportedURLSchemes.Length == 0)
            {
                root.values.Remove("CFBundleURLTypes");
            }
            else
            {
                var types = root.CreateArray("CFBundleURLTypes");
                var firstType = types.AddDict();
                firstType.SetString("CFBundleURLName", "");

                var schemes = firstType.CreateArray("CFBundleURLSchemes");
                foreach (var scheme in macConfig.SupportedURLSchemes)
                {
                    schemes.AddString(scheme);
                }
            }

            Backend.Current.AddWriteTextAction(plistOutput, doc.WriteToString());
        }
        // Returned in both branches, so the plist is always a declared output of this step.
        yield return plistOutput;
    }

    /// <summary>
    /// Copies the runtime pieces that differ per player variation into the output. Note the
    /// argument order: CopyTool.Setup takes the destination first, while
    /// MacOSCodeSignDylibCopy.Setup takes the source first.
    /// </summary>
    List<NPath> SetupVariation()
    {
        // Nothing is copied when installing into the builds folder.
        if (PlayerBuildConfig.InstallIntoBuildsFolder)
            return new List<NPath>();

        var variationFolder = m_Context.InputData.Get<MacPlayerBuildConfig>().VariationFolder;

        var files = new List<NPath>
        {
            CopyTool.Instance().Setup($"{PlayerResourcesDir}/unity default resources", $"{variationFolder}{(IsServer ? "/Data" : "")}/Resources/unity default resources")
        };

        // IDE projects get an unsigned copy of UnityPlayer.dylib; regular builds get a signed one.
        if (PlayerBuildConfig.GenerateIdeProject)
        {
            files.Add(CopyTool.Instance().Setup($"{PlayerLibDir}/UnityPlayer.dylib", $"{variationFolder}{(IsServer ? "" : "/Frameworks")}/UnityPlayer.dylib"));
        }
        else
        {
            files.Add(MacOSCodeSignDylibCopy.Setup($"{variationFolder}{(IsServer ? "" : "/Frameworks")}/UnityPlayer.dylib", $"{PlayerLibDir}/UnityPlayer.dylib"));
        }

        // Mono builds also need the three Mono dylibs and the MonoBleedingEdge/etc configuration
        // tree from the player package.
        if (!PlayerBuildConfig.UseIl2Cpp)
        {
            files.AddRange(new[]
            {
                CopyTool.Instance().Setup($"{PlayerLibDir}/libMonoPosixHelper.dylib", $"{variationFolder}{(IsServer ? "" : "/Frameworks")}/libMonoPosixHelper.dylib"),
                CopyTool.Instance().Setup($"{PlayerLibDir}/libmonobdwgc-2.0.dylib", $"{variationFolder}{(IsServer ? "" : "/Frameworks")}/libmonobdwgc-2.0.dylib"),
                CopyTool.Instance().Setup($"{PlayerLibDir}/libmono-native.dylib", $"{variationFolder}{(IsServer ? "" : "/Frameworks")}/libmono-native.dylib"),
            });
            files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory($"{ContentsPath}/MonoBleedingEdge/etc", PlayerBuildConfig.PlayerPackage + "/MonoBleedingEdge/etc"));
        }

        return files;
    }

    IEnumerable<NPath> SetupMainMenu()
    {
        if (IsServer)
            return Array.Empty<NPath>();

        // Copies every file inside the template MainMenu.nib folder into the app's Resources.
        return FilesHelper.SetupCopyOfExistingFilesInDirectory($"{PlayerResourcesDir}/MainMenu.nib", PlayerBuildConfig.PlayerPackage + "/Source/Player/MacPlayer/MacPlayerEntryPoint/Resources/MainMenu.nib");
    }

    /// <summary>
    /// Without symbol files, the unstripped binary is signed straight into place. With them,
    /// dsymutil extracts a dSYM, strip writes a ".unsigned" copy with local symbols removed, the
    /// dSYM is also copied to PlayerBackupDir, and the stripped copy is the one signed.
    /// </summary>
    IEnumerable<NPath> SetupIl2CppSymbolStrippingAndSigning(NPath unstrippedInput, NPath destinationExecutable)
    {
        NPath unsignedExecutable = unstrippedInput;
        List<NPath> outputs = new List<NPath>();
        if (Il2CppConfig.CreateSymbolFiles)
        {
            // Generate the .dSYM file
            var dSYMFilename = $"{unstrippedInput.FileNameWithoutExtension}.dSYM";
            NPath dSYMFile = $"{unstrippedInput.Parent}/{dSYMFilename}";

            unsignedExecutable = $"{unstrippedInput}.unsigned"; // We must not codesign this file, as ditto will mangle the file out from under us
            Backend.Current.AddAction(
                "IL2CPP Symbol File",
                targetFiles: Array.Empty<NPath>(),
                inputs: new[] { unstrippedInput },
                executableStringOrNPath: "dsymutil",
                arguments: new[] {
                    "-o", dSYMFile.InQuotes(),
                    unstrippedInput.InQuotes()
                },
                false, null, null, true, false, false, null, null,
                new[] { dSYMFile }
            );
            outputs.Add(dSYMFile);
            Backend.Current.AddAction(
                "IL2CPP Symbol Stripping",
                targetFiles: new[] {
                    unsignedExecutable
                },
                inputs: new[] { unstrippedInput },
                executableStringOrNPath: "strip",
                arguments: new[] {
                    "-x", // We can only strip local (non-global) symbols, as the string matching game object names (in symbols.mm in il2cppOutput) may be exported!
                    "-o", unsignedExecutable.InQuotes(),
                    unstrippedInput.InQuotes()
                },
                allowUnwrittenOutputFiles: true
            );
            outputs.AddRange(
                FilesHelper.SetupCopyOfGeneratedFilesInDirectory(
                    $"{PlayerBackupDir}/{dSYMFilename}",
                    dSYMFile));
        }

        // An existing signature is kept. Outputs are the signed executable plus, when symbols are
        // made, the dSYM and its backup copies.
        outputs.Add(MacOSCodeSignDylibCopy.Setup(unsignedExecutable, destinationExecutable, SignFlags.PreserveExistingSignature));
        return outputs;
    }

    /// <summary>
    /// Lipo merges the per-architecture builds into one universal binary, which is then copied into
    /// deployDirectory under the same file name.
    /// </summary>
    static NPath SetupIl2CppMergeArchitectures(List<BuiltNativeProgram> builtNativePrograms, NPath deployDirectory, ToolChain toolChain)
    {
        var xcodeSdk = toolChain.Sdk as XcodeSdk;
        var lipoOutput = Lipo.Setup(xcodeSdk, builtNativePrograms.Select(p => p.Path).ToArray());
        return CopyTool.Instance().Setup($"{deployDirectory}/{lipoOutput.FileName}", lipoOutput);
    }

    protected override IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory)
    {
        // The first toolchain supplies the Xcode SDK for lipo; it matters only when there is more
        // than one build.
        var toolChain = builtNativePrograms.First().Key;
        // Several architectures are merged into one binary inside Il2CppOutput. A single build is
        // used as it is.
        var unstrippedInput = builtNativePrograms.Count > 1 ? SetupIl2CppMergeArchitectures(builtNativePrograms.Values.ToList(), Il2CppOutput, toolChain) : builtNativePrograms.Values.First().Path;
        var destinationExecutable = $"{deployDirectory}/{GameAssemblyName}";
        return SetupIl2CppSymbolStrippingAndSigning(unstrippedInput, destinationExecutable);
    }

    /// <summary>
    /// Builds the IDE workspace. Template project files are copied except project.pbxproj and the
    /// scheme, which are generated below.
    /// </summary>
    IEnumerable<NPath> SetupXcodeProject()
    {
        if (!PlayerBuildConfig.GenerateIdeProject)
            return Array.Empty<NPath>();

        var files = new List<NPath>();
        files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(XcodeProjectPath, $"{PlayerSourceDir}/MacPlayer.xcodeproj", path => path.FileName != "project.pbxproj" && path.FileName != "scheme.xcscheme"));
        if (PlayerBuildConfig.UseIl2Cpp)
        {
            files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(GameAssemblyXcodeProjectPath, $"{PlayerSourceDir}/GameAssembly.xcodeproj", path => path.FileName != "project.pbxproj"));
        }

        // Server projects take only Main.cpp from the entry point sources. App projects take
        // everything except Info.plist and the icon, which SetupInfoPlist and SetupIcon produce.
        files.AddRange(FilesHelper.SetupCopyOfExistingFilesInDirectory(IDEUnityProjectPath, $"{PlayerSourceDir}/MacPlayerEntryPoint", path => IsServer ? path.FileName == "Main.cpp" : path.FileName != "Info.plist" && path.FileName != "PlayerIcon.icns"));

        List<NPath> sourcesToCompile = new List<NPath>(); // only collected for the il2cpp project
        List<string> additionalIl2cppArguments = null;

        if (PlayerBuildConfig.UseIl2Cpp)
        {
            var il2cppOutputFiles = SetupIl2CppIdeCommandLine(out additionalIl2cppArguments).ToArray();

            // Example: "<Il2CppOutput>/cpp/A/B.cpp" maps to
            // "Il2CppOutputProject/Source/il2cppOutput/A/B.cpp", relative to the workspace root.
            Func<NPath, NPath> mapPathToProject = p => $"Il2CppOutputProject/Source/il2cppOutput/{p.RelativeTo($"{Il2CppOutput}/cpp")}";
            var extensionsToCompile = new[] { "c", "cpp", "h", "m", "mm" };

            sourcesToCompile.AddRange(il2cppOutputFiles.Select(p => mapPathToProject(p)));
            files.AddRange(il2cppOutputFiles.Select(p => CopyTool.Instance().Setup($"{IDEProjectRootDirectory}/{mapPathToProject(p)}", p)));

            // We also need to compile all il2cpp runtime sources
            foreach (var subDir in new[] { "external", "libil2cpp", "libmono" })
                sourcesToCompile.AddRange($"{EditorConfig.Il2CppDir}/{subDir}".ToNPath().Files(extensionsToCompile, true).Select(p => $"Il2CppOutputProject/IL2CPP/{p.RelativeTo(EditorConfig.Il2CppDir)}").ToNPaths());

            files.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{IDEUnityProjectPath}/Managed", $"{LinkerOutput}"));

            // Copy the support files for the il2cpp IDE project
            var il2cppProjectBase = $"{IDEProjectRootDirectory}/Il2CppOutputProject";
            files.AddRange(SetupCopyIl2CppContentsForIDEProject(il2cppProjectBase, new[] { "build", "external", "libil2cpp", "libmono" }));

            var mapIl2CppRootFolder = (NPath)$"{il2cppProjectBase}/IL2CPP/il2cpp_root";
            // Copies the il2cpp_root file from the IL2CPP directory into the project's IL2CPP
            // folder.
            files.Add(CopyTool.Instance().Setup(mapIl2CppRootFolder, $"{EditorConfig.Il2CppDir}/{mapIl2CppRootFolder.FileName}"));

            files.AddRange(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerDataDir}/il2cpp_data", $"{Il2CppOutput}/data"));
        }

        // Stays null for Mono builds; PBXProjectFrom receives it either way.
        PBXProject xcodeProject = null;
        if (PlayerBuildConfig.UseIl2Cpp)
        {
            xcodeProject = MacStandalonePlayerXcodeProject.GameAssemblyPBXProjectFrom($"{PlayerSourceDir}/GameAssembly.xcodeproj/project.pbxproj", PlayerBuildConfig.Architecture, MacPlayerBuildConfig.TargetOSVersion, sourcesToCompile, additionalIl2cppArguments?.ToArray());
            NPath path = $"{GameAssemblyXcodeProjectPath}/project.pbxproj";
            Backend.Current.AddWriteTextAction(path, xcodeProject.WriteToString(), "Update GameAssembly Xcode Project");
            files.Add(path);
        }

        var macConfig = m_Context.InputData.Get<MacPlayerBuildConfig>();
        var xcodePBXprojPath = (NPath)$"{XcodeProjectPath}/project.pbxproj";
        // Same append rule as Info.plist: an existing project file is rewritten unchanged so local
        // edits are kept.
        if (macConfig.ShouldAppendBuild && xcodePBXprojPath.FileExists())
        {
            Backend.Current.AddWriteTextAction(xcodePBXprojPath, xcodePBXprojPath.ReadAllText(), "Update Xcode Project");
        }
        else
        {
            var file = MacStandalonePlayerXcodeProject.PBXProjectFrom($"{PlayerSourceDir}/Mac{(IsServer ? "Server" : "Player")}.xcodeproj/project.pbxproj", PlayerBuildConfig.ProductName, PlayerBuildConfig.ApplicationIdentifier,
                PlayerBuildConfig.Architecture, IsServer, m_Context.InputData.Get<PluginsData>().Plugins, EditorConfig.UnityVersion, MacPlayerBuildConfig.TargetOSVersion, PlayerBuildConfig.UseIl2Cpp, xcodeProject);
            Backend.Current.AddWriteTextAction(xcodePBXprojPath, file.WriteToString(), "Update Xcode Project");
        }
        files.Add(xcodePBXprojPath);

        // The scheme is named after the product, with FilesHelper.MakeValidFileName applied. Its
        // template comes from MacPlayer.xcodeproj even for server builds.
        NPath schemePath = $"{XcodeProjectPath}/xcshareddata/xcschemes/{FilesHelper.MakeValidFileName(PlayerBuildConfig.ProductName)}.xcscheme";
        if (macConfig.ShouldAppendBuild && schemePath.FileExists())
        {
            Backend.Current.AddWriteTextAction(schemePath, schemePath.ReadAllText(), "Update Xcode Scheme");
        }
        else
        {
            var scheme = MacStandalonePlayerXcodeProject.XcSchemeFrom($"{PlayerSourceDir}/MacPlayer.xcodeproj/xcshareddata/xcschemes/scheme.xcscheme", PlayerBuildConfig.ProductName, macConfig.XcodeDefaultRunConfig, XcodeProjectPath.FileName);
            Backend.Current.AddWriteTextAction(schemePath, scheme.WriteToString(), "Update Xcode Scheme");
        }
        files.Add(schemePath);

        return files;
    }
}

public static class PlayerBuildProgramTypeWrapper
{
    public static void Run(string[] args)
    {
        // The program is disposed once the build program has finished running.
        using (var program = new MacStandalonePlayerBuildProgram(args))
        {
            program.RunBuildProgram();
        }
    }
}
