using System.Threading;

namespace PostSharp.Settings
{
    /// <summary>
    /// Token that is cancelled when the host application closes.
    /// </summary>
    public static class ApplicationClosingCancellation
    {
        private static readonly CancellationTokenSource _source = new();

        public static CancellationToken Token => _source.Token;
    }
}
