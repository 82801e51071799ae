/*
 * Lists player features that need a permission text the config lacks. Each null or empty camera or
 * microphone usage description yields a Feature pairing the engine type name with a warning
 * message.
 */
using System.Collections.Generic;
using PlayerBuildProgramLibrary;

class MacStandaloneFeatureChecks : FeatureChecks
{
    MacPlayerBuildConfig m_Config;

    public MacStandaloneFeatureChecks(MacPlayerBuildConfig config)
    {
        m_Config = config;
    }

    /// <summary>
    /// The iterator reads the config each time it is enumerated, so it reflects values current at
    /// that moment.
    /// </summary>
    public override IEnumerable<Feature> Features
    {
        get
        {
            if (string.IsNullOrEmpty(m_Config.CameraUsageDescription))
            {
                yield return new Feature("UnityEngine.WebCamTexture", "WebCamTexture class is used but Camera Usage Description is empty in Player Settings.");
            }

            if (string.IsNullOrEmpty(m_Config.MicrophoneUsageDescription))
            {
                yield return new Feature("UnityEngine.Microphone", "Microphone class is used but Microphone Usage Description is empty in Player Settings.");
            }
        }
    }
}
