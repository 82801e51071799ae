/*
 * The Mac player's section of the build's input, as the editor writes it.
 */
public class MacPlayerBuildConfig
{
    public enum XcodeBuildConfig
    {
        Debug,
        Release
    }

    /// <summary>
    /// Public fields, not properties: System.Text.Json binds them only when IncludeFields is set,
    /// as it is in InputData's options.
    /// </summary>
    public bool ServerPlayer;
    public bool ShouldAppendBuild;
    public string VariationFolder;
    public string FullUnityVersion;
    public string UnityCopyright;
    public string BundleIdentifier;
    public string ApplicationCategoryType;
    public string BundleVersion;
    public string BuildNumber;
    public string TargetOSVersion;
    public string CameraUsageDescription;
    public string MicrophoneUsageDescription;
    public string BluetoothUsageDescription;
    public string[] SupportedURLSchemes;
    /// <summary>
    /// Under a JsonStringEnumConverter, which InputData's options include, the JSON may give this
    /// as "Debug" or "Release" as well as 0 or 1.
    /// </summary>
    public XcodeBuildConfig XcodeDefaultRunConfig;
}
