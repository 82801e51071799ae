/*
 * Stand-in for the host's il2cpp build logic: it hands out the native tool chain for one
 * architecture slice. The il2cpp converter and the native build are the host's and are not here.
 */
using Bee.NativeProgramSupport;
using Bee.Toolchain.Xcode;

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class EnvironmentData
    {
        public EnvironmentData(string architecture) { Architecture = architecture; }
        public string Architecture { get; }
    }

    public abstract class PlatformBuildLogic
    {
        protected PlatformBuildLogic(EnvironmentData data) { Data = data; }
        public EnvironmentData Data { get; }
        public abstract ToolChain ToolChain { get; }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.MacOSX
{
    public class MacOSXBuildLogic : PlatformBuildLogic
    {
        public MacOSXBuildLogic(EnvironmentData data) : base(data) {}
        public override ToolChain ToolChain => new ToolChain(new XcodeSdk());
    }
}
