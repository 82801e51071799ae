/*
 * Embedding and code signing on copy, built on PBXProject's objects: a file embedded in a target
 * goes into its "Embed Frameworks" copy phase (Frameworks folder, dstSubfolderSpec 10).
 */
using System.Linq;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode.Extensions
{
    public static class PBXProjectExtensions
    {
        public static void SetCodeSignOnCopy(this PBXProject proj, string targetGuid, string fileGuid, bool codeSign)
        {
            var buildFiles = proj.Guids(targetGuid, "buildPhases").SelectMany(p => proj.Guids(p, "files"))
                .Where(b => PBXProject.Value(proj.Object(b), "fileRef") == fileGuid);
            foreach (var buildFile in buildFiles)
            {
                proj.Object(buildFile).Remove("settings");
                if (codeSign)
                    proj.Object(buildFile).Add("settings", new NSDictionary { { "ATTRIBUTES", new NSArray(new NSString("CodeSignOnCopy"), new NSString("RemoveHeadersOnCopy")) } });
            }
        }

        public static void AddFileToEmbedFrameworks(this PBXProject proj, string targetGuid, string fileGuid)
        {
            var embedPhase = proj.Guids(targetGuid, "buildPhases").FirstOrDefault(p => PBXProject.Value(proj.Object(p), "name") == "Embed Frameworks")
                ?? proj.AddCopyFilesBuildPhase(targetGuid, "Embed Frameworks", "", "10");
            proj.AddFileToBuildSection(targetGuid, embedPhase, fileGuid);
            proj.SetCodeSignOnCopy(targetGuid, fileGuid, true);
        }

        /// <summary>
        /// Embeds a product of an external project added by AddExternalProjectDependency, through a
        /// reference proxy in that project's product group.
        /// </summary>
        public static void AddExternalLibraryToEmbedFrameworks(this PBXProject proj, string targetGuid, string fileName, string remoteFileGuid, string projectPath, string remoteInfo)
        {
            var projectReference = proj.ProjectReference(projectPath);
            var proxy = proj.AddContainerItemProxy(PBXProject.Value(projectReference, "ProjectRef"), "2", remoteFileGuid, remoteInfo);
            var file = proj.AddObject("PBXReferenceProxy", ("fileType", PBXProject.FileTypeOf(fileName)), ("path", fileName), ("remoteRef", proxy), ("sourceTree", "BUILT_PRODUCTS_DIR"));
            PBXProject.List(proj.Object(PBXProject.Value(projectReference, "ProductGroup")), "children").Add(file);
            proj.AddFileToEmbedFrameworks(targetGuid, file);
        }
    }
}
