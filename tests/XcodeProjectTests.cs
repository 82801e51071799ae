/*
 * Checks the generated Xcode projects and schemes. ReadProject parses a project.pbxproj and stores
 * its objects table in the static s_Objects, which every lookup helper reads. So it must run
 * before those helpers, and a later call replaces what they see. The helpers follow GUID
 * references from targets to configuration lists, build phases and file references. The last test
 * calls the project and scheme generators directly to check inputs they reject and settings that
 * vary by configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Claunia.PropertyList;
using NiceIO;
using Xunit;

public class XcodeProjectTests
{
    const string PlayerProjectTemplate = "stubs/PlayerPackage/Source/Player/MacPlayer/MacPlayer.xcodeproj/project.pbxproj";

    /// <summary>
    /// Holds the objects dictionary of the project read last; all helpers below depend on it.
    /// </summary>
    static NSDictionary s_Objects;

    static NSDictionary ReadProject(string file)
    {
        var text = File.ReadAllText(file);
        // The UTF-8 marker must be the very first line of the written project.
        Assert.StartsWith("// !$*UTF8*$!\n", text);
        return s_Objects = (NSDictionary)((NSDictionary)PropertyListParser.Parse(Encoding.UTF8.GetBytes(text)))["objects"];
    }

    static NSDictionary Object(NSObject guid) => (NSDictionary)s_Objects[guid.ToString()];
    static IEnumerable<NSDictionary> Objects(string isa) => s_Objects.Values.Cast<NSDictionary>().Where(o => o["isa"].ToString() == isa);
    /// <summary>
    /// Turns the array of GUIDs under key into the referenced objects, keeping their order.
    /// </summary>
    static IEnumerable<NSDictionary> Each(NSDictionary obj, string key) => ((NSArray)obj[key]).Select(Object);
    /// <summary>
    /// Fails if no native target, or more than one, has this name.
    /// </summary>
    static NSDictionary Target(string name) => Objects("PBXNativeTarget").Single(t => t["name"].ToString() == name);
    /// <summary>
    /// One settings dictionary per build configuration, reached through the target's configuration
    /// list.
    /// </summary>
    static IEnumerable<NSDictionary> Settings(NSDictionary target) => Each(Object(target["buildConfigurationList"]), "buildConfigurations").Select(c => (NSDictionary)c["buildSettings"]);
    /// <summary>
    /// Phases without a name key are skipped rather than failing the match.
    /// </summary>
    static NSDictionary Phase(NSDictionary target, string name) => Each(target, "buildPhases").Single(p => p.TryGetValue("name", out var n) && n.ToString() == name);
    /// <summary>
    /// Build files point at file references through fileRef; this yields those references.
    /// </summary>
    static IEnumerable<NSDictionary> Files(NSDictionary phase) => Each(phase, "files").Select(b => Object(b["fileRef"]));

    /// <summary>
    /// Every build file in the phase must carry CodeSignOnCopy among its ATTRIBUTES.
    /// </summary>
    static void AssertCodeSignedOnCopy(NSDictionary phase) =>
        Assert.All(Each(phase, "files"), b => Assert.Contains("CodeSignOnCopy", ((NSArray)((NSDictionary)b["settings"])["ATTRIBUTES"]).Select(a => a.ToString())));

    [Fact]
    public void MonoProject_HasProductTargetPluginsMonoAndScheme()
    {
        var (dir, code, _) = Build.Run((input, dir) =>
        {
            input["PlayerBuildConfig"]["DestinationPath"] = $"{dir}/Game";
            // With GenerateIdeProject the destination is a folder holding Game.xcodeproj and the
            // Example sources checked below.
            input["PlayerBuildConfig"]["GenerateIdeProject"] = true;
        });

        Assert.Equal(0, code);
        ReadProject($"{dir}/Game/Game.xcodeproj/project.pbxproj");
        var target = Target("Example");
        Assert.All(Settings(target), s =>
        {
            Assert.Equal("arm64 x86_64", s["VALID_ARCHS"].ToString());
            Assert.Equal("11.0", s["MACOSX_DEPLOYMENT_TARGET"].ToString());
            Assert.Equal("2022.3.1f1", s["UNITY_RUNTIME_VERSION"].ToString());
            Assert.Equal("0", s["UNITY_SCRIPTING_IL2CPP"].ToString());
            Assert.Equal("com.example.game", s["PRODUCT_BUNDLE_IDENTIFIER"].ToString());
        });
        var plugins = Phase(target, "CopyPlugIns");
        // Plugins keep input order and are referenced under the product's folder.
        Assert.Equal(new[] { "Example/Plugins/Native.dylib", "Example/Plugins/Sound.bundle" }, Files(plugins).Select(f => f["path"].ToString()));
        AssertCodeSignedOnCopy(plugins);
        var embedded = Phase(target, "Embed Frameworks");
        Assert.Equal(new[] { "libmonobdwgc-2.0.dylib", "libMonoPosixHelper.dylib", "libmono-native.dylib" }, Files(embedded).Select(f => f["name"].ToString()));
        AssertCodeSignedOnCopy(embedded);
        // MonoBleedingEdge is added as one folder reference, not as separate files.
        Assert.Equal("folder", Files(Phase(target, "CopyFiles")).Single(f => f["path"].ToString() == "Example/MonoBleedingEdge")["lastKnownFileType"].ToString());

        var launch = XDocument.Load($"{dir}/Game/Game.xcodeproj/xcshareddata/xcschemes/Example.xcscheme").Root.Element("LaunchAction");
        Assert.Equal("Debug", launch.Attribute("buildConfiguration").Value);
        // The scheme must point at the generated project by its file name.
        Assert.Equal("container:Game.xcodeproj", launch.Descendants("BuildableReference").Single().Attribute("ReferencedContainer").Value);
        Build.AssertFiles($"{dir}/Game/Example", "main.mm", "Info.plist", "Resources/MainMenu.nib/keyedobjects.nib", "Resources/unity default resources");
    }

    [Fact]
    public void Il2CppProject_BuildsGameAssemblyAndEmbedsIt()
    {
        var (dir, code, _) = Build.Run((input, dir) =>
        {
            input["PlayerBuildConfig"]["DestinationPath"] = $"{dir}/Game";
            input["PlayerBuildConfig"]["GenerateIdeProject"] = true;
            input["PlayerBuildConfig"]["UseIl2Cpp"] = true;
        });

        Assert.Equal(0, code);
        // The GameAssembly project is read first; its target and product GUIDs are saved before
        // the next ReadProject replaces s_Objects.
        ReadProject($"{dir}/Game/GameAssembly.xcodeproj/project.pbxproj");
        var sources = Objects("PBXFileReference").Select(f => f["path"].ToString()).ToArray();
        Assert.Contains("Il2CppOutputProject/Source/il2cppOutput/Assembly-CSharp.cpp", sources);
        Assert.Contains("Il2CppOutputProject/IL2CPP/libil2cpp/il2cpp-api.cpp", sources);
        var gameAssembly = Target("GameAssembly");
        // The single shell-script phase builds each architecture and then combines both into one
        // dylib in the build folder.
        var script = Each(gameAssembly, "buildPhases").Single(p => p["isa"].ToString() == "PBXShellScriptBuildPhase")["shellScript"].ToString();
        Assert.Contains("--platform=MacOSX --architecture=x64", script);
        Assert.Contains("--platform=MacOSX --architecture=arm64", script);
        Assert.Contains("-create -output \"$CONFIGURATION_BUILD_DIR/GameAssembly.dylib\"", script);
        Assert.All(Settings(gameAssembly), s =>
        {
            Assert.Equal("$(TARGET_NAME)", s["PRODUCT_NAME"].ToString());
            Assert.Equal("11.0", s["MACOSX_DEPLOYMENT_TARGET"].ToString());
        });
        // Finds the target's GUID by matching the very object found above.
        var gameAssemblyGuid = s_Objects.Single(o => o.Value == gameAssembly).Key;
        var productGuid = gameAssembly["productReference"].ToString();
        Build.AssertFiles($"{dir}/Game", "Il2CppOutputProject/IL2CPP/il2cpp_root", "Il2CppOutputProject/IL2CPP/build/deploy/il2cpp",
            "Il2CppOutputProject/Source/il2cppOutput/Assembly-CSharp.cpp", "Example/Managed/Assembly-CSharp.dll",
            "Example/Resources/Data/il2cpp_data/Metadata/global-metadata.dat");

        ReadProject($"{dir}/Game/Game.xcodeproj/project.pbxproj");
        var target = Target("Example");
        Assert.All(Settings(target), s => Assert.Equal("1", s["UNITY_SCRIPTING_IL2CPP"].ToString()));
        // The player target has one dependency, whose proxy must name the GameAssembly target in
        // the other project.
        var dependencyProxy = Object(Each(target, "dependencies").Single()["targetProxy"]);
        Assert.Equal(gameAssemblyGuid, dependencyProxy["remoteGlobalIDString"].ToString());
        Assert.Equal("GameAssembly.xcodeproj", Object(dependencyProxy["containerPortal"])["path"].ToString());
        // GameAssembly.dylib is embedded through a reference proxy whose remote reference names
        // the other project's product.
        var embedded = Files(Phase(target, "Embed Frameworks")).Single();
        Assert.Equal("PBXReferenceProxy", embedded["isa"].ToString());
        Assert.Equal("GameAssembly.dylib", embedded["path"].ToString());
        Assert.Equal(productGuid, Object(embedded["remoteRef"])["remoteGlobalIDString"].ToString());
    }

    [Fact]
    public void Rules_ArchitecturesSourcePathsAndRunConfigurations()
    {
        // Needed because this test calls the generators directly with relative template paths.
        Directory.SetCurrentDirectory(Build.Root);
        // "x86" is not an accepted architecture for the player project.
        Assert.Throws<NotSupportedException>(() => MacStandalonePlayerXcodeProject.PBXProjectFrom(PlayerProjectTemplate, "Example", "com.example.game", "x86", false,
            Array.Empty<PlayerBuildProgramLibrary.Data.Plugin>(), "2022.3.1f1", "11.0", false, null));
        // Generated sources given as absolute paths are rejected.
        Assert.Throws<ArgumentException>(() => MacStandalonePlayerXcodeProject.GameAssemblyPBXProjectFrom(
            "stubs/PlayerPackage/Source/Player/MacPlayer/GameAssembly.xcodeproj/project.pbxproj", "x64", "11.0", new NPath[] { "/abs/Generated.cpp" }, new string[0]));

        const string scheme = "stubs/PlayerPackage/Source/Player/MacPlayer/MacPlayer.xcodeproj/xcshareddata/xcschemes/scheme.xcscheme";
        // Debug launches with GPU validation and frame capture turned on.
        var debug = XDocument.Parse(MacStandalonePlayerXcodeProject.XcSchemeFrom(scheme, "Example", MacPlayerBuildConfig.XcodeBuildConfig.Debug, "Game.xcodeproj").WriteToString()).Root.Element("LaunchAction");
        Assert.Equal("Debug", debug.Attribute("buildConfiguration").Value);
        Assert.Equal("1", debug.Attribute("enableGPUValidationMode").Value);
        Assert.Equal("1", debug.Attribute("enableGPUFrameCaptureMode").Value);
        var release = XDocument.Parse(MacStandalonePlayerXcodeProject.XcSchemeFrom(scheme, "Example", MacPlayerBuildConfig.XcodeBuildConfig.Release, "Game.xcodeproj").WriteToString()).Root.Element("LaunchAction");
        // Release runs under ReleaseForRunning and leaves out the GPU validation attribute.
        Assert.Equal("ReleaseForRunning", release.Attribute("buildConfiguration").Value);
        Assert.Null(release.Attribute("enableGPUValidationMode"));
    }
}
