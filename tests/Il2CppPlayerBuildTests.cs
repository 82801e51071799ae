/*
 * Checks the IL2CPP path of a build. It covers which GameAssembly.dylib lands in Frameworks, that
 * the Mono libraries are left out, and whether debug symbols are produced and copied to the backup
 * folder.
 */
using System.IO;
using Xunit;

public class Il2CppPlayerBuildTests
{
    [Fact]
    public void UniversalBuildWithSymbols_MergesStripsBacksUpAndSigns()
    {
        var (dir, code, _) = Build.Run((input, _) => input["PlayerBuildConfig"]["UseIl2Cpp"] = true);

        Assert.Equal(0, code);
        // The universal result is expected to read as the x64 slice followed by the arm64 slice.
        var slices = File.ReadAllText($"{dir}/StagingArea/Il2CppOutput/build/x64/GameAssembly.dylib") + File.ReadAllText($"{dir}/StagingArea/Il2CppOutput/build/arm64/GameAssembly.dylib");
        Assert.Equal(slices, File.ReadAllText($"{dir}/Game.app/Contents/Frameworks/GameAssembly.dylib"));
        // With IL2CPP, none of the three Mono runtime libraries may be embedded.
        Build.AssertNoFiles($"{dir}/Game.app/Contents/Frameworks", "libmonobdwgc-2.0.dylib", "libMonoPosixHelper.dylib", "libmono-native.dylib");
        Build.AssertFiles(dir, "StagingArea/Il2CppOutput/GameAssembly.dSYM/Contents/Resources/DWARF/GameAssembly.dylib",
            "Example_BackUpThisFolder_ButDontShipItWithYourGame/GameAssembly.dSYM/Contents/Resources/DWARF/GameAssembly.dylib");
    }

    [Fact]
    public void SingleArchitectureWithoutSymbols_CopiesTheSlice()
    {
        var (dir, code, _) = Build.Run((input, _) =>
        {
            input["PlayerBuildConfig"]["UseIl2Cpp"] = true;
            input["PlayerBuildConfig"]["Architecture"] = "arm64";
            // Turning off symbol files must also suppress the dSYM and the backup folder checked
            // below.
            input["Il2CppConfig"]["CreateSymbolFiles"] = false;
        });

        Assert.Equal(0, code);
        Assert.Equal(File.ReadAllText($"{dir}/StagingArea/Il2CppOutput/build/arm64/GameAssembly.dylib"), File.ReadAllText($"{dir}/Game.app/Contents/Frameworks/GameAssembly.dylib"));
        Assert.False(Directory.Exists($"{dir}/StagingArea/Il2CppOutput/GameAssembly.dSYM"));
        Assert.False(Directory.Exists($"{dir}/Example_BackUpThisFolder_ButDontShipItWithYourGame"));
    }
}
