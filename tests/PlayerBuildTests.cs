/*
 * Drives end-to-end builds from the example input with small edits. It checks the output tree,
 * Info.plist keys, code-signature seals and console warnings. Each test goes through Build.Run, so
 * each works in its own temp folder. Failure cases check both a nonzero exit status and the
 * printed message.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Claunia.PropertyList;
using Xunit;

public class PlayerBuildTests
{
    /// <summary>
    /// Exact warning texts searched for in captured output; the camera one is expected from the
    /// unedited example, the microphone one only once its description is emptied.
    /// </summary>
    const string CameraWarning = "warning: WebCamTexture class is used but Camera Usage Description is empty";
    const string MicrophoneWarning = "warning: Microphone class is used";

    [Fact]
    public void Example_IsLaidOutAsSignedAppBundle()
    {
        var (dir, code, output) = Build.Run();

        Assert.Equal(0, code);
        var contents = $"{dir}/Game.app/Contents";
        Build.AssertFiles(contents, "Resources/DefaultPreferences.plist", "Resources/MainMenu.nib/keyedobjects.nib", "Resources/PlayerIcon.icns",
            "Resources/unity default resources", "Resources/Data/globalgamemanagers", "Frameworks/UnityPlayer.dylib", "Frameworks/libMonoPosixHelper.dylib",
            "Frameworks/libmonobdwgc-2.0.dylib", "Frameworks/libmono-native.dylib", "MonoBleedingEdge/etc/mono/config", "PlugIns/Native.dylib",
            "PlugIns/Sound.bundle/Contents/MacOS/Sound", "PlugIns/Sound.bundle/Contents/_CodeSignature/CodeResources", "MacOS/Example");
        // A .meta file inside a plugin bundle must not be copied into the app.
        Build.AssertNoFiles(contents, "PlugIns/Sound.bundle/Contents.meta");
        // app.info holds the company and product names separated by a newline, with no trailing
        // newline.
        Assert.Equal("Example Company\nExample", File.ReadAllText($"{contents}/Resources/Data/app.info"));

        var info = Build.Plist($"{contents}/Info.plist");
        Assert.Equal("com.example.game", info["CFBundleIdentifier"].ToString());
        Assert.Equal("1.2", info["CFBundleShortVersionString"].ToString());
        Assert.Equal("7", info["CFBundleVersion"].ToString());
        Assert.Equal("Example", info["CFBundleExecutable"].ToString());
        Assert.Equal("Voice chat", info["NSMicrophoneUsageDescription"].ToString());
        // The key is absent, and the camera warning checked below reports that the example's
        // camera description is empty.
        Assert.False(info.ContainsKey("NSCameraUsageDescription"));
        var urlType = (NSDictionary)((NSArray)info["CFBundleURLTypes"]).Single();
        Assert.Equal("example", ((NSArray)urlType["CFBundleURLSchemes"]).Single().ToString());

        // The outer seal lists the executable and the nested bundle's signature file, but not its
        // own CodeResources.
        var sealedFiles = (NSDictionary)Build.Plist($"{contents}/_CodeSignature/CodeResources")["files"];
        Assert.Contains("Contents/MacOS/Example", sealedFiles.Keys);
        Assert.Contains("Contents/PlugIns/Sound.bundle/Contents/_CodeSignature/CodeResources", sealedFiles.Keys);
        Assert.DoesNotContain("Contents/_CodeSignature/CodeResources", sealedFiles.Keys);

        Assert.Contains(CameraWarning, output);
        Assert.DoesNotContain(MicrophoneWarning, output);
    }

    [Fact]
    public void ServerPlayer_IsFlatWithSignedExecutableAndNoInfoPlist()
    {
        var (dir, code, _) = Build.Run((input, dir) =>
        {
            // Replaces the .app destination set by Build.Run with a plain folder for the server
            // layout.
            input["PlayerBuildConfig"]["DestinationPath"] = $"{dir}/Server";
            input["MacPlayerBuildConfig"]["ServerPlayer"] = true;
            input["MacPlayerBuildConfig"]["VariationFolder"] = "stubs/PlayerPackage/Variations/server";
        });

        Assert.Equal(0, code);
        Build.AssertFiles($"{dir}/Server", "Example", "UnityPlayer.dylib", "libmonobdwgc-2.0.dylib", "Data/Resources/unity default resources",
            "Data/app.info", "Data/globalgamemanagers", "PlugIns/Native.dylib", "MonoBleedingEdge/etc/mono/config");
        // A server player is flat: no Contents folder, no Info.plist and no default preferences
        // anywhere.
        Build.AssertNoFiles($"{dir}/Server", "Info.plist", "Contents/Info.plist", "Resources/DefaultPreferences.plist", "Data/Resources/DefaultPreferences.plist");
    }

    [Fact]
    public void Plugins_AreCopiedAndSignedByKind()
    {
        var (dir, code, _) = Build.Run((input, dir) =>
        {
            // A shallow framework with Resources at its top; the test expects the copy to gain
            // Contents/_CodeSignature once signed.
            Directory.CreateDirectory($"{dir}/Plugins/Lib.framework/Resources");
            File.WriteAllText($"{dir}/Plugins/Lib.framework/Resources/Info.plist", "<plist><dict/></plist>");
            File.WriteAllText($"{dir}/Plugins/Lib.framework/Lib", "lib");
            // Flat.bundle is a plain file, not a folder, and must still be copied.
            File.WriteAllText($"{dir}/Plugins/Flat.bundle", "flat");
            File.WriteAllText($"{dir}/Plugins/Notes.txt", "notes");
            var plugins = input["PluginsData"]["Plugins"].AsArray();
            foreach (var name in new[] { "Lib.framework", "Flat.bundle", "Notes.txt" })
                plugins.Add(new JsonObject { ["AssetPath"] = $"{dir}/Plugins/{name}" });
        });

        Assert.Equal(0, code);
        var plugIns = $"{dir}/Game.app/Contents/PlugIns";
        Build.AssertFiles(plugIns, "Native.dylib", "Flat.bundle", "Sound.bundle/Contents/_CodeSignature/CodeResources",
            "Lib.framework/Lib", "Lib.framework/Contents/_CodeSignature/CodeResources");
        // The sorted listing must hold exactly these four entries, which shows Notes.txt was not
        // copied even though it was listed as a plugin.
        Assert.Equal(new[] { "Flat.bundle", "Lib.framework", "Native.dylib", "Sound.bundle" },
            Directory.EnumerateFileSystemEntries(plugIns).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void UsageDescriptions_WarnWhenEmptyAndAreLeftOutOfInfoPlist()
    {
        var (dir, code, output) = Build.Run((input, _) =>
        {
            // Both classes are marked used, so both usage descriptions are checked.
            input["PlayerBuildConfig"]["UsedClasses"] = new JsonArray("UnityEngine.WebCamTexture", "UnityEngine.Microphone");
            input["MacPlayerBuildConfig"]["MicrophoneUsageDescription"] = "";
            // An empty scheme list must drop CFBundleURLTypes rather than write an empty array.
            input["MacPlayerBuildConfig"]["SupportedURLSchemes"] = new JsonArray();
        });

        Assert.Equal(0, code);
        Assert.Contains(CameraWarning, output);
        Assert.Contains(MicrophoneWarning, output);
        var info = Build.Plist($"{dir}/Game.app/Contents/Info.plist");
        Assert.DoesNotContain(info.Keys, key => key.EndsWith("UsageDescription") || key == "CFBundleURLTypes");

        (_, code, output) = Build.Run((input, _) =>
        {
            // Second run: the camera description is filled in and the microphone one keeps the
            // example's value, so no warning of any kind may appear.
            input["PlayerBuildConfig"]["UsedClasses"] = new JsonArray("UnityEngine.WebCamTexture", "UnityEngine.Microphone");
            input["MacPlayerBuildConfig"]["CameraUsageDescription"] = "Video chat";
        });
        Assert.Equal(0, code);
        Assert.DoesNotContain("warning:", output);
    }

    [Fact]
    public void ShouldAppendBuild_KeepsExistingInfoPlist()
    {
        // With ShouldAppendBuild, the file written before the build must survive byte for byte.
        const string existing = "<plist><dict><key>Kept</key><true/></dict></plist>";
        var (dir, code, _) = Build.Run((input, dir) =>
        {
            Directory.CreateDirectory($"{dir}/Game.app/Contents");
            File.WriteAllText($"{dir}/Game.app/Contents/Info.plist", existing);
            input["MacPlayerBuildConfig"]["ShouldAppendBuild"] = true;
        });

        Assert.Equal(0, code);
        Assert.Equal(existing, File.ReadAllText($"{dir}/Game.app/Contents/Info.plist"));
    }

    [Fact]
    public void InstallIntoBuildsFolder_SkipsVariationAndSigning()
    {
        var (dir, code, _) = Build.Run((input, _) => input["PlayerBuildConfig"]["InstallIntoBuildsFolder"] = true);

        Assert.Equal(0, code);
        Build.AssertFiles($"{dir}/Game.app/Contents", "Info.plist", "Resources/Data/app.info");
        // Only Info.plist and the data are produced; the variation binaries and the code signature
        // are skipped.
        Build.AssertNoFiles($"{dir}/Game.app/Contents", "Frameworks/UnityPlayer.dylib", "Resources/unity default resources",
            "MacOS/Example", "_CodeSignature/CodeResources");
    }

    [Fact]
    public void MissingInputFile_IsReportedWithNonZeroExitCode()
    {
        // Called directly rather than through Build.Run, since no input file is prepared.
        var code = Build.RunMain("/nonexistent/build.json", out var output);

        // Only the low byte is compared, the part a process exit status keeps.
        Assert.NotEqual(0, code & 0xff);
        Assert.Contains("/nonexistent/build.json", output);
    }

    [Fact]
    public void BundlePluginWithoutInfoPlist_FailsTheBuild()
    {
        var (_, code, output) = Build.Run((input, dir) =>
        {
            // A folder with Contents/MacOS but no Info.plist, which the signing copy step must
            // reject.
            Directory.CreateDirectory($"{dir}/Broken.bundle/Contents/MacOS");
            File.WriteAllText($"{dir}/Broken.bundle/Contents/MacOS/Broken", "broken");
            input["PluginsData"]["Plugins"].AsArray().Add(new JsonObject { ["AssetPath"] = $"{dir}/Broken.bundle" });
        });

        Assert.NotEqual(0, code & 0xff);
        // The output must name the failing build action and the offending bundle.
        Assert.Contains("MacOSCodeSignBundleCopy", output);
        Assert.Contains("Broken.bundle: bundle format unrecognized", output);
    }
}
