/*
 * Identifies the CodeLens process to the backstage services by passing its own assembly to the
 * base class and reporting a fixed name and process kind.
 */
using Metalama.Backstage.Application;
using Metalama.Backstage.Diagnostics;

namespace PostSharp.VisualStudio.CodeLens;

internal class CodeLensApplicationInfo : ApplicationInfoBase
{
    public CodeLensApplicationInfo() : base( typeof( CodeLensApplicationInfo ).Assembly ) { }

    public override string Name => "Metalama.Vsx.CodeLens";

    public override ProcessKind ProcessKind => ProcessKind.VisualStudioCodeLens;
}
