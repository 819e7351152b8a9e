/*
 * Holds the GUIDs and numeric IDs that identify the package, its image manifest and its
 * code-editor context-menu commands. Each GUID is kept both as a string constant and as a Guid
 * parsed from that string.
 */
using System;

namespace PostSharp.VisualStudio.Metalama
{
    /// <summary>
    /// Helper class that exposes all GUIDs used across VS Package.
    /// </summary>
    internal sealed class VSCommandTable
    {
        internal sealed class ImageManifestGuid
        {
            public const string GuidString = "6c0728a3-8824-41a1-9da5-1e4fe9df8ec5";

            public static readonly Guid Guid = new Guid(GuidString);
            public const int MetalamaIcon = 1;
        }

        internal sealed class MetalamaPackage
        {
            public const string GuidString = "369716e4-c3d7-4a92-aa21-242b71a44100";

            public static readonly Guid Guid = new Guid(GuidString);
        }

        internal sealed class MetalamaPackageCommands
        {
            public const string GuidString = "3bb64001-1a69-46a1-b54c-e1ef2d4bc33a";

            public static readonly Guid Guid = new Guid(GuidString);
            /// <summary>
            /// These IDs pair with the MetalamaPackageCommands GUID to identify the context-menu
            /// group, the Metalama submenu, the group inside it and the transformed-diff command.
            /// </summary>
            public const int CodeEditorContextMenuGroup = 0x1020;
            public const int CodeEditorContextMenuGroup_MetalamaMenu = 0x0100;
            public const int CodeEditorContextMenuGroup_MetalamaMenu_Group = 0x0101;
            public const int ShowTransformedDiffCommand = 0x0102;
        }
    }
}
