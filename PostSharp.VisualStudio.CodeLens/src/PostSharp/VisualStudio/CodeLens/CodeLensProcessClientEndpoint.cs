using System;
using Metalama.Framework.DesignTime.Rpc;

namespace PostSharp.VisualStudio.CodeLens;

/// <summary>
/// The CodeLens process's connection to a notification hub of the IDE process, by the hub's pipe name.
/// </summary>
internal sealed class CodeLensProcessClientEndpoint : ClientEndpoint
{
    public CodeLensProcessClientEndpoint( IServiceProvider serviceProvider, string pipeName ) : base( serviceProvider, pipeName ) { }
}
