/*
 * Registers an action that copies a freshly built executable into an existing bundle under
 * Contents/MacOS and re-signs the whole bundle in place. A hash cache file is loaded before
 * signing and written after, so digests can be reused across runs.
 */
using System;
using System.Linq;
using Bee.NativeProgramSupport;
using Bee.Core;
using NiceIO;
using UnityEditor.OSXStandalone.CodeSigning;

public static class MacOSCodeSignBundleInPlace
{
    static void Run(CSharpActionContext ctx, Data data)
    {
        var source = (NPath) data.executableSource;
        var hashCache = (NPath) data.hashCache;

        source.Copy(data.bundle + "/Contents/MacOS/" + data.executableName);

        // A broken or unreadable cache only prints a warning; signing then proceeds without it.
        try
        {
            if (hashCache.FileExists())
                HashUtils.LoadCache(hashCache);
        }
        catch (System.Exception ex)
        {
            Console.WriteLine($"warning: An Exception was throw loading the code signing hash cache: {ex}");
        }
        var signer = new BundleSigner(data.bundle);
        var result = signer.Sign(SignFlags.Force | SignFlags.ForceDigest | SignFlags.DeepVerification, out _);

        // The cache is written before the result is checked, so it is saved even when signing
        // fails.
        HashUtils.WriteCache(hashCache);

        if (result != SigningError.Ok)
        {
            throw new System.Exception(result.Message);
        }
    }

    public static NPath[] Setup(NPath bundle, NPath executableSource, NPath[] explicitInputs, string executableName, NPath hashCache)
    {
        // The cache file name combines the bundle's file name with its hash code as eight hex
        // digits, giving each bundle its own cache file in the hashCache directory.
        var hashCacheName = $"{bundle.FileName}-{bundle.GetHashCode():x8}.json";
        var cachePath = $"{hashCache}/{hashCacheName}".ToNPath();
        var outputs = new [] {
            (NPath)$"{bundle}/Contents/MacOS/{executableName}",
            (NPath)$"{bundle}/Contents/_CodeSignature/CodeResources"
        };
        // The action's own targets are removed from the caller's inputs so it never lists its
        // outputs as inputs; the executable source is always added.
        var inputs = explicitInputs.Where(p => !outputs.Contains(p)).Concat(new[] { executableSource }).ToArray();

        Backend.Current.AddCSharpAction(
            actionName: nameof(MacOSCodeSignBundleInPlace),
            targets: outputs,
            inputs: inputs,
            data: new Data {bundle = bundle.ToString(), executableSource = executableSource.ToString(), executableName = executableName, hashCache = cachePath.ToString()},
            action: Run
        );

        return outputs;
    }

    struct Data
    {
        public string bundle;
        public string executableSource;
        public string executableName;
        public string hashCache;
    }
}
