/*
 * Orders Roslyn VersionStamp values so that the newer stamp counts as greater.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    public class VersionStampComparer : IComparer<VersionStamp>
    {
        public static readonly VersionStampComparer Instance = new VersionStampComparer();
        private VersionStampComparer()
        {
        }
        public int Compare(VersionStamp x, VersionStamp y)
        {
            if (x == y)
            {
                return 0;
            }

            // GetNewerVersion picks one of the two stamps. If it picks x, x sorts after y (1); if
            // y, x sorts before (-1); otherwise they count as equal.
            var result = x.GetNewerVersion( y );
            if (result == x)
            {
                return 1;
            }

            if (result == y)
            {
                return -1;
            }

            return 0;
        }
    }
}
