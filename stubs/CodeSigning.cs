/*
 * Stand-in for the host's macOS code signer. Real Mach-O signing can't be had here, so a bundle is
 * sealed by writing Contents/_CodeSignature/CodeResources, an XML plist with a SHA-256 digest of
 * each file of the bundle, and a dylib is left as it is. Digests are cached by path, size and
 * write time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Claunia.PropertyList;
using NiceIO;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [Flags]
    public enum SignFlags
    {
        Force = 1,
        ForceDigest = 2,
        DeepVerification = 4,
        PreserveExistingSignature = 8
    }

    public class SigningError
    {
        public static readonly SigningError Ok = new SigningError("Ok");
        public static readonly SigningError Ok_With_Warnings = new SigningError("Ok with warnings");

        public SigningError(string message) { Message = message; }
        public string Message { get; }
    }

    public static class HashUtils
    {
        static Dictionary<string, string> s_Digests = new Dictionary<string, string>();

        public static void LoadCache(NPath file) => s_Digests = JsonSerializer.Deserialize<Dictionary<string, string>>(file.ReadAllText());

        public static void WriteCache(NPath file)
        {
            Directory.CreateDirectory(file.Parent);
            File.WriteAllText(file, JsonSerializer.Serialize(s_Digests));
        }

        internal static string Digest(NPath file)
        {
            var info = new FileInfo(file);
            var key = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            if (!s_Digests.TryGetValue(key, out var digest))
                s_Digests[key] = digest = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(file)));
            return digest;
        }
    }

    public class BundleSigner
    {
        readonly NPath m_Bundle;

        public BundleSigner(string bundle) { m_Bundle = bundle; }

        /// <summary>
        /// In this stub flags is ignored and warnings always comes back empty, so Force,
        /// PreserveExistingSignature and the other options change nothing.
        /// </summary>
        public SigningError Sign(SignFlags flags, out string[] warnings)
        {
            warnings = Array.Empty<string>();
            if (!$"{m_Bundle}/Contents/Info.plist".ToNPath().FileExists() && !$"{m_Bundle}/Resources/Info.plist".ToNPath().FileExists())
                return new SigningError($"{m_Bundle}: bundle format unrecognized, invalid, or unsuitable (no Info.plist)");

            NPath seal = $"{m_Bundle}/Contents/_CodeSignature/CodeResources";
            var files = new NSDictionary();
            foreach (var file in m_Bundle.Files(true).Where(f => f != seal).OrderBy(f => f.ToString(), StringComparer.Ordinal))
                files.Add(file.RelativeTo(m_Bundle), new NSData(HashUtils.Digest(file)));
            Directory.CreateDirectory(seal.Parent);
            File.WriteAllText(seal, new NSDictionary { { "files", files } }.ToXmlPropertyList());
            return SigningError.Ok;
        }

        public static SigningError SignDylib(string path, SignFlags flags) =>
            File.Exists(path) ? SigningError.Ok : new SigningError($"{path}: No such file");
    }
}
