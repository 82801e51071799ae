/*
 * Stand-in for the NiceIO path library of the host: an NPath keeps a path relative or absolute as
 * given, with '/' and no trailing '/', and works on the real file system. Only the members that
 * the build program calls are here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public class NPath : IEquatable<NPath>
    {
        readonly string m_Path;

        public NPath(string path)
        {
            path = path.Replace('\\', '/');
            m_Path = path.Length > 1 ? path.TrimEnd('/') : path;
        }

        public static implicit operator NPath(string path) => new NPath(path);
        public static implicit operator string(NPath path) => path.m_Path;
        public override string ToString() => m_Path;

        public NPath Parent
        {
            get
            {
                var parent = Path.GetDirectoryName(m_Path);
                return string.IsNullOrEmpty(parent) ? "." : parent;
            }
        }

        public string FileName => Path.GetFileName(m_Path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(m_Path);
        public string Extension => Path.GetExtension(m_Path).TrimStart('.');
        public bool HasExtension(string extension) => Extension == extension.TrimStart('.');
        public bool IsRelative => !Path.IsPathRooted(m_Path);
        public bool FileExists() => File.Exists(m_Path);
        public bool DirectoryExists() => Directory.Exists(m_Path);
        public string ReadAllText() => File.ReadAllText(m_Path);
        public void SetLastWriteTimeUtc(DateTime time) => File.SetLastWriteTimeUtc(m_Path, time);

        public NPath RelativeTo(NPath basePath) => Path.GetRelativePath(basePath, m_Path);

        public bool IsChildOf(NPath parent) => Path.GetFullPath(m_Path).StartsWith(Path.GetFullPath(parent).TrimEnd('/') + "/");

        public NPath[] Files(bool recurse = false) =>
            Directory.GetFiles(m_Path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Select(f => new NPath(f)).ToArray();

        public NPath[] Files(string[] extensions, bool recurse = false) => Files(recurse).Where(f => extensions.Any(f.HasExtension)).ToArray();

        /// <summary>
        /// Copies as cp does: into dest when it is an existing directory, else to dest itself; a
        /// directory is copied with all its files that pass the filter.
        /// </summary>
        public NPath Copy(NPath dest, Func<NPath, bool> fileFilter = null)
        {
            if (dest.DirectoryExists())
                dest = $"{dest}/{FileName}";
            var files = DirectoryExists() ? Files(true).Where(fileFilter ?? (_ => true)) : new[] { this };
            foreach (var file in files)
            {
                NPath target = file == this ? dest : $"{dest}/{file.RelativeTo(this)}";
                Directory.CreateDirectory(target.Parent);
                File.Copy(file, target, true);
            }
            return dest;
        }

        public bool Equals(NPath other) => other is not null && m_Path == other.m_Path;
        public override bool Equals(object obj) => Equals(obj as NPath);
        public static bool operator ==(NPath a, NPath b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(NPath a, NPath b) => !(a == b);

        // The same in every run, unlike string.GetHashCode: file names are made from it.
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (var c in m_Path)
                    hash = hash * 31 + c;
                return hash;
            }
        }
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
        public static string InQuotes(this NPath path) => $"\"{path}\"";
    }
}
