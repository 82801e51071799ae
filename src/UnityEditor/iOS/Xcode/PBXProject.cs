/*
 * An Xcode project.pbxproj: an ASCII property list whose "objects" map 24-hex-digit ids to
 * objects, each with an "isa", and whose "rootObject" is the PBXProject. Parsing and writing are
 * plist-cil's; the members here find and add the objects that the build program needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode
{
    public enum PBXSourceTree
    {
        Source
    }

    public class PBXProject
    {
        /// <summary>
        /// Only Source is mapped, and its string becomes the sourceTree of each file reference that
        /// AddFileReference makes.
        /// </summary>
        static readonly Dictionary<PBXSourceTree, string> s_SourceTrees = new Dictionary<PBXSourceTree, string> { { PBXSourceTree.Source, "SOURCE_ROOT" } };

        /// <summary>
        /// Keys include the dot and match case-sensitively: "libfoo.dylib" gives
        /// compiled.mach-o.dylib, while "notes.txt" or "Foo.M" finds nothing, so FileTypeOf returns
        /// null and AddObject leaves the type out.
        /// </summary>
        static readonly Dictionary<string, string> s_FileTypes = new Dictionary<string, string>
        {
            { ".c", "sourcecode.c.c" }, { ".h", "sourcecode.c.h" }, { ".m", "sourcecode.c.objc" },
            { ".cpp", "sourcecode.cpp.cpp" }, { ".mm", "sourcecode.cpp.objcpp" },
            { ".dylib", "compiled.mach-o.dylib" }, { ".bundle", "wrapper.plug-in" },
            { ".framework", "wrapper.framework" }, { ".xcodeproj", "wrapper.pb-project" }
        };

        /// <summary>
        /// Null until ReadFromString runs, and every other member reads through it, so that call
        /// must come first.
        /// </summary>
        NSDictionary m_Root;

        public void ReadFromString(string text)
        {
            m_Root = (NSDictionary)PropertyListParser.Parse(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// The marker line that project.pbxproj files open with is put in front of the ASCII
        /// property list.
        /// </summary>
        public string WriteToString() => "// !$*UTF8*$!\n" + m_Root.ToASCIIPropertyList();

        NSDictionary Objects => (NSDictionary)m_Root["objects"];
        internal NSDictionary Object(string guid) => (NSDictionary)Objects[guid];
        internal NSDictionary Project => Object(m_Root["rootObject"].ToString());

        internal static string Value(NSDictionary obj, string key) => obj.TryGetValue(key, out var value) ? value.ToString() : null;

        /// <summary>
        /// Creates and stores an empty array when the key is missing, so callers can always Add to
        /// the result and the item lands in obj; a key that holds something other than an array
        /// makes the cast throw.
        /// </summary>
        internal static NSArray List(NSDictionary obj, string key)
        {
            if (!obj.ContainsKey(key))
                obj.Add(key, new NSArray());
            return (NSArray)obj[key];
        }

        /// <summary>
        /// The ids are copied into a list at call time, so objects added afterwards do not appear
        /// in a list already taken.
        /// </summary>
        internal IEnumerable<string> Guids(string guid, string key) => List(Object(guid), key).Select(g => g.ToString()).ToList();

        internal static string FileTypeOf(string path) => s_FileTypes.TryGetValue(Path.GetExtension(path), out var type) ? type : null;

        /// <summary>
        /// Adds an object of that isa with the given properties, those that are null left out, and
        /// returns its new id.
        /// </summary>
        internal string AddObject(string isa, params (string key, object value)[] properties)
        {
            // A new GUID written as 32 hex digits is cut to its first 24 and upper-cased, the form
            // of the ids in objects.
            var guid = Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
            var obj = new NSDictionary { { "isa", isa } };
            // Properties whose value is null are dropped, so a missing file type leaves no key at
            // all.
            foreach (var (key, value) in properties.Where(p => p.value != null))
                obj.Add(key, value);
            Objects.Add(guid, obj);
            return guid;
        }

        string AddGroup(string name) => AddObject("PBXGroup", ("children", new NSArray()), ("name", name), ("sourceTree", "<group>"));

        /// <summary>
        /// Scans every object for the first PBXNativeTarget with that name; when none matches,
        /// FirstOrDefault yields a default pair whose Key is null.
        /// </summary>
        public string TargetGuidByName(string name) =>
            Objects.FirstOrDefault(o => Value((NSDictionary)o.Value, "isa") == "PBXNativeTarget" && Value((NSDictionary)o.Value, "name") == name).Key;

        public string GetTargetProductFileRef(string targetGuid) => Value(Object(targetGuid), "productReference");

        public IEnumerable<string> BuildConfigNames() => Guids(Value(Project, "buildConfigurationList"), "buildConfigurations").Select(c => Value(Object(c), "name"));

        IEnumerable<string> BuildConfigs(string targetGuid) => Guids(Value(Object(targetGuid), "buildConfigurationList"), "buildConfigurations");

        public string BuildConfigByName(string targetGuid, string name) => BuildConfigs(targetGuid).FirstOrDefault(c => Value(Object(c), "name") == name);

        /// <summary>
        /// Overwrites any existing value; a configuration without a buildSettings dictionary makes
        /// this throw.
        /// </summary>
        public void SetBuildPropertyForConfig(string configGuid, string name, string value)
        {
            ((NSDictionary)Object(configGuid)["buildSettings"])[name] = new NSString(value);
        }

        public void SetBuildProperty(string targetGuid, string name, string value)
        {
            // The same value goes into each configuration of the target, for example into both
            // Debug and Release when it has those two.
            foreach (var config in BuildConfigs(targetGuid))
                SetBuildPropertyForConfig(config, name, value);
        }

        public string AddFile(string path, string projectPath, PBXSourceTree sourceTree = PBXSourceTree.Source) =>
            AddFileReference(path, projectPath, sourceTree, FileTypeOf(path));

        public string AddFolderReference(string path, string projectPath, PBXSourceTree sourceTree = PBXSourceTree.Source) =>
            AddFileReference(path, projectPath, sourceTree, "folder");

        /// <summary>
        /// The reference goes into the groups under the main group along projectPath's folders,
        /// made where missing.
        /// </summary>
        string AddFileReference(string path, string projectPath, PBXSourceTree sourceTree, string fileType)
        {
            var group = Value(Project, "mainGroup");
            // For projectPath "Frameworks/Plugins/foo.bundle" the folders are Frameworks, then
            // Plugins; a bare "foo.bundle" gives an empty directory name, so the loop is skipped
            // and the file lands in the main group.
            foreach (var folder in Path.GetDirectoryName(projectPath).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                // A child group matches by its name, or by its path when it has no name; file
                // references and other kinds are passed over.
                var child = Guids(group, "children").FirstOrDefault(c => Value(Object(c), "isa") == "PBXGroup" && (Value(Object(c), "name") ?? Value(Object(c), "path")) == folder);
                if (child == null)
                {
                    child = AddGroup(folder);
                    List(Object(group), "children").Add(child);
                }
                group = child;
            }
            // The reference shows under the last part of projectPath but points at path, which is
            // read relative to the mapped sourceTree.
            var file = AddObject("PBXFileReference", ("lastKnownFileType", fileType), ("name", Path.GetFileName(projectPath)), ("path", path), ("sourceTree", s_SourceTrees[sourceTree]));
            List(Object(group), "children").Add(file);
            return file;
        }

        public void AddFileToBuildSection(string targetGuid, string sectionGuid, string fileGuid)
        {
            // Each call adds a new PBXBuildFile that wraps the reference, so adding one file twice
            // lists it twice in the section.
            List(Object(sectionGuid), "files").Add(AddObject("PBXBuildFile", ("fileRef", fileGuid)));
        }

        string AddBuildPhase(string targetGuid, string isa, params (string, object)[] properties)
        {
            // Every phase gets an empty files array, which AddFileToBuildSection appends to, with
            // the caller's properties in between and runOnlyForDeploymentPostprocessing last.
            var phase = AddObject(isa, new (string, object)[] { ("buildActionMask", "2147483647"), ("files", new NSArray()) }
                .Concat(properties).Append(("runOnlyForDeploymentPostprocessing", "0")).ToArray());
            List(Object(targetGuid), "buildPhases").Add(phase);
            return phase;
        }

        public string AddCopyFilesBuildPhase(string targetGuid, string name, string dstPath, string subfolderSpec) =>
            AddBuildPhase(targetGuid, "PBXCopyFilesBuildPhase", ("dstPath", dstPath), ("dstSubfolderSpec", subfolderSpec), ("name", name));

        public string AddShellScriptBuildPhase(string targetGuid, string name, string shellPath, string shellScript) =>
            AddBuildPhase(targetGuid, "PBXShellScriptBuildPhase", ("name", name), ("shellPath", shellPath), ("shellScript", shellScript));

        public void AddExternalProjectDependency(string path, string projectPath, PBXSourceTree sourceTree)
        {
            var projectRef = AddFile(path, projectPath, sourceTree);
            var productGroup = AddGroup("Products");
            // The new Products group is referenced only from this projectReferences entry, not
            // from any group's children.
            List(Project, "projectReferences").Add(new NSDictionary { { "ProductGroup", productGroup }, { "ProjectRef", projectRef } });
        }

        /// <summary>
        /// Matches on the path property of the referenced file, which is the path argument given to
        /// AddExternalProjectDependency, not its projectPath; First throws
        /// InvalidOperationException when nothing matches.
        /// </summary>
        internal NSDictionary ProjectReference(string projectPath) =>
            List(Project, "projectReferences").Cast<NSDictionary>().First(r => Value(Object(Value(r, "ProjectRef")), "path") == projectPath);

        internal string AddContainerItemProxy(string containerPortal, string proxyType, string remoteGuid, string remoteInfo) =>
            AddObject("PBXContainerItemProxy", ("containerPortal", containerPortal), ("proxyType", proxyType), ("remoteGlobalIDString", remoteGuid), ("remoteInfo", remoteInfo));

        /// <summary>
        /// The dependency is on a target of the external project added last.
        /// </summary>
        public void AddTargetDependency(string targetGuid, string remoteTargetGuid, string remoteInfo)
        {
            // Last throws when the project has no projectReferences yet, so
            // AddExternalProjectDependency has to run before this.
            var containerPortal = Value((NSDictionary)List(Project, "projectReferences").Last(), "ProjectRef");
            var proxy = AddContainerItemProxy(containerPortal, "1", remoteTargetGuid, remoteInfo);
            // The dependency is named by remoteInfo and reaches the remote target only through the
            // proxy.
            List(Object(targetGuid), "dependencies").Add(AddObject("PBXTargetDependency", ("name", remoteInfo), ("targetProxy", proxy)));
        }
    }
}
