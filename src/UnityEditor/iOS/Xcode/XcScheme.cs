/*
 * An Xcode .xcscheme, an XML file: its LaunchAction says how the product runs from Xcode.
 */
using System.Xml.Linq;

namespace UnityEditor.iOS.Xcode
{
    public class XcScheme
    {
        // Each value is the one that the scheme stores for it.
        public enum MetalValidation
        {
            Disabled = 1
        }

        public enum FrameCaptureMode
        {
            Metal = 1
        }

        XDocument m_Doc;

        XElement LaunchAction => m_Doc.Root.Element("LaunchAction");

        public void ReadFromString(string text)
        {
            m_Doc = XDocument.Parse(text);
        }

        public string WriteToString() => m_Doc.Declaration + "\n" + m_Doc;

        public void SetBuildConfiguration(string name) => LaunchAction.SetAttributeValue("buildConfiguration", name);

        public void SetMetalValidationOnRun(MetalValidation validation) => LaunchAction.SetAttributeValue("enableGPUValidationMode", (int)validation);

        public void SetFrameCaptureModeOnRun(FrameCaptureMode mode) => LaunchAction.SetAttributeValue("enableGPUFrameCaptureMode", (int)mode);

        public void UpdateXcodeProjectName(string name)
        {
            foreach (var reference in m_Doc.Descendants("BuildableReference"))
                reference.SetAttributeValue("ReferencedContainer", $"container:{name}");
        }
    }
}
