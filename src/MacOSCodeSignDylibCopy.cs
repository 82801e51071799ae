/*
 * Registers a build action that copies one dylib to dst and signs it with the given flags; Setup
 * returns dst so callers can depend on it.
 */
using System;
using NiceIO;
using Bee.NativeProgramSupport;
using Bee.Core;
using UnityEditor.OSXStandalone.CodeSigning;

static class MacOSCodeSignDylibCopy
{
    static void Run(CSharpActionContext ctx, SignFlags signFlags)
    {
        var lib = ctx.Inputs[0];
        var dst = ctx.Targets[0];
        lib.Copy(dst);

        var result = BundleSigner.SignDylib(dst.ToString(), signFlags);

        // Only a plain Ok is accepted; any warning result fails the action.
        if (result != SigningError.Ok)
        {
            throw new System.Exception(result.Message);
        }

        // Stamped after signing so the signed target is newer than its input.
        dst.SetLastWriteTimeUtc(DateTime.UtcNow);
    }

    public static NPath Setup(NPath source, NPath dst, SignFlags signFlags = default(SignFlags))
    {
        Backend.Current.AddCSharpAction(
            actionName: nameof(MacOSCodeSignDylibCopy),
            targets: new[] { dst },
            inputs: new[] { source },
            data: signFlags,
            action: Run
        );

        return dst;
    }
}
