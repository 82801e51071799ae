/*
 * Registers a build action that copies an app bundle, skipping .meta files, and signs the copy;
 * Setup predicts every output file so the build can track them.
 */
using System;
using System.Linq;
using NiceIO;
using Bee.NativeProgramSupport;
using Bee.Core;
using UnityEditor.OSXStandalone.CodeSigning;

public static class MacOSCodeSignBundleCopy
{
    static void Run(CSharpActionContext ctx, Data data)
    {
        var bundle = (NPath)data.source;
        var dst = (NPath)data.dst;
        bundle.Copy(dst.Parent, PlayerBuildProgramLibrary.FilesHelper.SkipMetaFiles);

        // Every copied file is stamped with the current time so the outputs count as newer than
        // the inputs they came from.
        foreach (var p in dst.Files(true))
            p.SetLastWriteTimeUtc(DateTime.UtcNow);

        var signFlags = default(SignFlags);
        // A forced digest is requested only when the source bundle carries no existing signature
        // resources.
        if (!$"{bundle}/Contents/_CodeSignature/CodeResources".ToNPath().FileExists())
            signFlags |= SignFlags.ForceDigest;

        var signer = new BundleSigner(dst.ToString());
        var result = signer.Sign(signFlags, out _);

        // Unlike the dylib copy, signing that succeeds with warnings is accepted here.
        if (result != SigningError.Ok && result != SigningError.Ok_With_Warnings)
        {
            throw new System.Exception(result.Message);
        }
    }

    public static NPath[] Setup(NPath source, NPath dst)
    {
        var allFiles = source.Files(true);
        // Outputs mirror each non-meta source file under dst; when the source has no
        // CodeResources, the one signing will create is added so it is tracked as a target too.
        var outputs = allFiles.Where(PlayerBuildProgramLibrary.FilesHelper.SkipMetaFiles).Select(path => (NPath)$"{dst}/{path.RelativeTo(source)}");
        if (!$"{source}/Contents/_CodeSignature/CodeResources".ToNPath().FileExists())
            outputs = outputs.Concat(new NPath[] { $"{dst}/Contents/_CodeSignature/CodeResources" });
        var outputsArr = outputs.ToArray();

        Backend.Current.AddCSharpAction(
            actionName: nameof(MacOSCodeSignBundleCopy),
            targets: outputsArr,
            inputs: allFiles,
            data: new Data { source = source.ToString(), dst = dst.ToString() },
            action: Run
        );
        return outputsArr;
    }

    struct Data
    {
        public string source, dst;
    }
}
