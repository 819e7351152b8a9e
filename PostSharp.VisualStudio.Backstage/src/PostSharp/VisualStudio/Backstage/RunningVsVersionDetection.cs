/*
 * Caches the detected Visual Studio version so the COM query runs only on first access.
 */
using System;
using System.Threading;

namespace PostSharp.VisualStudio.Backstage
{
    public static class RunningVsVersionDetection
    {
        /// <summary>
        /// PublicationOnly lets concurrent first callers each run detection, but one result is kept
        /// and returned to all.
        /// </summary>
        private static readonly Lazy<RunningVisualStudioVersionInfo> _mVsVersion = new Lazy<RunningVisualStudioVersionInfo>(RunningVisualStudioVersionDetection.GetVersionInfoFromActiveProcess, LazyThreadSafetyMode.PublicationOnly);

        public static RunningVisualStudioVersionInfo VisualStudioVersionInfo => _mVsVersion.Value;
    }
}
