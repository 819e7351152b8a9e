// Small working replacement of the second framework's design-time RPC contracts
// (Metalama.Framework.DesignTime.Rpc), written from their callers.
namespace Metalama.Framework.DesignTime.Rpc
{
    /// <summary>Base of the interfaces that the design-time RPC endpoints expose.</summary>
    public interface IRpcApi
    {
    }
}
