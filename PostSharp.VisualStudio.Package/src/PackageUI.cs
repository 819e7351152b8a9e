/*
 * Holds the GUIDs and integer IDs that name this package's commands, menus, groups, toolbars and
 * images, so code can build command identities as GUID-plus-ID pairs. GuidList exposes four GUIDs
 * both as strings and as parsed Guid values. VsPackageUI repeats the same GUIDs in lowercase
 * inside nested classes that also carry the integer IDs for each set. Nothing here has behavior:
 * each value is fixed at compile time or parsed when its class is first initialized.
 */
namespace PostSharp.VisualStudio.Package
{
    #region Command keys defined in PostSharp.VisualStudio.Package.vsct

    using System;

    /// <summary>Helper class that encapsulate all CommandIDs uses by this package.</summary>
    public static class GuidList
    {
        /// <summary>
        /// These strings name the same sets as VsPackageUI's nested classes: this one matches
        /// AspectPackagePkg, the next matches AspectPackageCmdSet, the images GUID matches Images,
        /// and the dynamic-menu GUID matches DynamicMenuDevelopmentCmdSet. Only letter case
        /// differs, and Guid parsing ignores case, so the parsed values compare equal.
        /// </summary>
        public const string GuidPostSharpPackagePkgString = "A3BC2802-87E4-4BFA-B3B4-169728639FB2";
        public const string GuidPostSharpPackageCmdSetString = "8D8166CC-6397-40A7-9E2F-916F74C975A7";
        public const string GuidImagesString = "9F847D34-8B7C-43E7-9B7C-C179466B41AA";
        public const string GuidDynamicMenuDevelopmentCmdSetString = "9EE16BA8-A174-4496-8B0E-01E00C895D47";

        /// <summary>
        /// Parsed during type initialization, so a malformed string would surface as
        /// TypeInitializationException on the first use of GuidList rather than here.
        /// </summary>
        public static Guid GuidPostSharpPackagePkg = new(GuidPostSharpPackagePkgString);
        public static Guid GuidPostSharpPackageCmdSet = new(GuidPostSharpPackageCmdSetString);
        public static Guid GuidImages = new(GuidImagesString);
        public static Guid GuidDynamicMenuDevelopmentCmdSet = new(GuidDynamicMenuDevelopmentCmdSetString);
    }
    #endregion

    #region Package Members

    /// <summary>Helper class that encapsulates all CommandIDs uses by the aspect package</summary>
    internal sealed class VsPackageUI
    {
        /// <summary>Command set containing all commands from the PostSharpPackage.</summary>
        internal sealed class AspectPackageCmdSet
        {
            /// <summary>
            /// Same GUID as GuidList.GuidPostSharpPackageCmdSetString, in lowercase; each ID below
            /// only needs to be unique when paired with this GUID.
            /// </summary>
            public const string GuidString = "8d8166cc-6397-40a7-9e2f-916f74c975a7";


            /// <summary>
            /// As a static readonly field it is parsed once, when the class is initialized, and
            /// cannot be reassigned afterwards.
            /// </summary>
            public readonly static Guid Guid = new(GuidString);
            public const int cmdAET_AddAspect = 0x600;
            public const int cmdAET_AddPolicy = 0x500;
            public const int cmdAET_AddSolutionPolicy = 0x501;
            public const int cmdAET_CopyName = 0x301;
            public const int cmdAET_HelpAbout = 0x221;
            public const int cmdAET_HelpCombo = 0x220;
            public const int cmdAET_HelpContent = 0x222;
            /// <summary>
            /// Upper and lower sort and group commands mirror each other by range. For example,
            /// UpperSortAlphabetically 0x304 pairs with LowerSortAlphabetically 0x404, and
            /// UpperGroupByProjectNamespace 0x30A pairs with LowerGroupByProjectNamespace 0x40A.
            /// Keep that pattern when adding a sibling command.
            /// </summary>
            public const int cmdAET_LowerGroupByNamespace = 0x408;
            public const int cmdAET_LowerGroupByNamespaceType = 0x407;
            public const int cmdAET_LowerGroupByProjectNamespace = 0x40A;
            public const int cmdAET_LowerGroupByProjectNamespaceType = 0x409;
            public const int cmdAET_LowerSortAlphabetically = 0x404;
            public const int cmdAET_LowerSortByObjectAccess = 0x406;
            public const int cmdAET_LowerSortByObjectType = 0x405;
            /// <summary>
            /// NavigateTo 0x300 and CopyName 0x301 share the 0x30x range with the Upper sort and
            /// group commands, ending just below UpperSortAlphabetically 0x304.
            /// </summary>
            public const int cmdAET_NavigateTo = 0x300;
            public const int cmdAET_Refresh = 0x200;
            public const int cmdAET_RegisterLicense = 0x225;
            public const int cmdAET_SettingsCombo = 0x204;
            public const int cmdAET_ShowMarkers = 0x203;
            public const int cmdAET_ShowOptions = 0x206;
            public const int cmdAET_UpperGroupByNamespace = 0x308;
            public const int cmdAET_UpperGroupByNamespaceType = 0x307;
            public const int cmdAET_UpperGroupByProjectNamespace = 0x30A;
            public const int cmdAET_UpperGroupByProjectNamespaceType = 0x309;
            public const int cmdAET_UpperSortAlphabetically = 0x304;
            public const int cmdAET_UpperSortByObjectAccess = 0x306;
            public const int cmdAET_UpperSortByObjectType = 0x305;
            public const int cmdAspectExplorer = 0x101;
            public const int cmdAspectOptions = 0x120;
            /// <summary>
            /// The debug commands 0x3102, 0x3103 and 0x3105 share the 0x31xx range with
            /// toolbarDebug 0x3101 and toolbarGroupDebug 0x3104.
            /// </summary>
            public const int cmdDebug_PrettifyCallStack = 0x3103;
            public const int cmdDebug_ResetDebuggingOptions = 0x3105;
            public const int cmdDebug_StepIntoAspects = 0x3102;
            public const int cmdLearnPostSharp = 0x102;
            public const int cmdMetrics = 0x103;
            public const int cmdNavigateToOptions = 0x3001;
            public const int cmdOpenBlog = 0x3004;
            public const int cmdOpenCommercialSupport = 0x3006;
            public const int cmdOpenDocumentationPage = 0x3002;
            public const int cmdOpenStackOverflow = 0x3005;
            /// <summary>
            /// Context-menu groups mirror the commands: the upper ones run 0x1301–0x1305, the lower
            /// ones 0x1403–0x1405, and the two Misc groups sit at 0x100A and 0x100B.
            /// </summary>
            public const int GroupAspectExplorerContextActions = 0x1302;
            public const int GroupAspectExplorerContextNavigation = 0x1301;
            public const int GroupAspectExplorerLowerContextGrouping2 = 0x1405;
            public const int GroupAspectExplorerLowerContextMisc = 0x100B;
            public const int GroupAspectExplorerLowerContextOrdering = 0x1403;
            public const int GroupAspectExplorerLowerContextOrdering2 = 0x1404;
            public const int GroupAspectExplorerUpperContextGrouping2 = 0x1305;
            public const int GroupAspectExplorerUpperContextMisc = 0x100A;
            public const int GroupAspectExplorerUpperContextOrdering = 0x1303;
            public const int GroupAspectExplorerUpperContextOrdering2 = 0x1304;
            /// <summary>
            /// The top-level menu groups run 0x2021–0x2027, apart from the menus themselves at
            /// 0x1021–0x1023.
            /// </summary>
            public const int groupMyMenuAspects = 0x2021;
            public const int groupMyMenuConfiguration = 0x2022;
            public const int groupMyMenuFeedback = 0x2027;
            public const int groupMyMenuHelpAndFeedback = 0x2023;
            public const int groupMyMenuHelpDocumentation = 0x2024;
            public const int groupMyMenuHelpPurchase = 0x2026;
            public const int groupMyMenuHelpSupport = 0x2025;
            /// <summary>
            /// The Aspect Explorer menus run 0x1002–0x1009, just below the Misc groups at 0x100A.
            /// </summary>
            public const int MenuAspectExplorerHelp = 0x1004;
            public const int MenuAspectExplorerLowerContext = 0x1005;
            public const int MenuAspectExplorerLowerContextGrouping = 0x1006;
            public const int MenuAspectExplorerLowerContextOrdering = 0x1007;
            public const int MenuAspectExplorerSettings = 0x1003;
            public const int MenuAspectExplorerUpperContext = 0x1002;
            public const int MenuAspectExplorerUpperContextGrouping = 0x1008;
            public const int MenuAspectExplorerUpperContextOrdering = 0x1009;
            public const int menuPostSharpFeedback = 0x1023;
            public const int menuPostSharpHelp = 0x1022;
            public const int menuTopLevelPostSharp = 0x1021;
            public const int toolbarDebug = 0x3101;
            public const int toolbarGroupDebug = 0x3104;
        }
        /// <summary>Command set containing all commands from the AspectPackage.</summary>
        internal sealed class AspectPackagePkg
        {
            /// <summary>
            /// Same GUID as GuidList.GuidPostSharpPackagePkgString. This class carries no command
            /// IDs, only the package identity.
            /// </summary>
            public const string GuidString = "a3bc2802-87e4-4bfa-b3b4-169728639fb2";

            public readonly static Guid Guid = new(GuidString);
        }
        /// <summary>Packages commands for the source code editors.</summary>
        internal sealed class DynamicMenuDevelopmentCmdSet
        {
            /// <summary>
            /// Same GUID as GuidList.GuidDynamicMenuDevelopmentCmdSetString. Because a command is
            /// identified by GUID plus ID, the small IDs below cannot collide with
            /// AspectPackageCmdSet's.
            /// </summary>
            public const string GuidString = "9ee16ba8-a174-4496-8b0e-01e00c895d47";


            public readonly static Guid Guid = new(GuidString);
            /// <summary>
            /// The IDs here, 0xD, 0xE, 0xF, 0x1F and 0x2F, are all distinct from each other, as
            /// they must be under one GUID.
            /// </summary>
            public const int cmdAET_AddPostSharp = 0xE;
            public const int GroupCodeWindowContextMenuAddItem = 0x2F;
            public const int GroupProjectNodeContextMenu = 0xD;
            public const int GroupProjectNodeContextMenuAddItem = 0xF;
            public const int GroupSolutionNodeContextMenuAddItem = 0x1F;
        }

        /// <summary>Command set containing all images from Resources/Images.png.</summary>
        internal sealed class Images
        {
            /// <summary>
            /// Same GUID as GuidList.GuidImagesString. The sixteen bitmap indices are declared out
            /// of order but cover 0x0001 to 0x0010 without gaps or repeats.
            /// </summary>
            public const string GuidString = "9f847d34-8b7c-43e7-9b7c-c179466b41aa";
            public const int bmpAET_Back = 0x0004;
            public const int bmpAET_Copy = 0x0007;
            public const int bmpAET_Facepalm = 0x000F;
            public const int bmpAET_Forward = 0x0005;
            public const int bmpAET_Frown = 0x000E;
            public const int bmpAET_GoToDefinition = 0x0006;
            public const int bmpAET_Help = 0x0008;
            public const int bmpAET_Refresh = 0x0002;
            public const int bmpAET_RegisterLicense = 0x000A;
            public const int bmpAET_ReportBug = 0x0009;
            public const int bmpAET_Settings = 0x0003;
            public const int bmpAET_ShowDetails = 0x000C;
            public const int bmpAET_ShowMarkers = 0x000B;
            public const int bmpAET_Smile = 0x000D;
            public const int bmpAET_Twitter = 0x0010;
            public const int bmpAET_Window = 0x0001;

            /// <summary>
            /// Declared after the constants, yet still set during type initialization before any
            /// member is read.
            /// </summary>
            public readonly static Guid Guid = new(GuidString);
        };

        internal sealed class SolutionExplorerMenu
        {
            /// <summary>
            /// Unlike the other nested classes, this GUID has no counterpart in GuidList;
            /// menuProjectContextMenu is only meaningful when paired with it.
            /// </summary>
            public const string GuidString = "d309f791-903f-11d0-9efc-00a0c911004f";
            public const int menuProjectContextMenu = 0x402;

            public readonly static Guid Guid = new(GuidString);
        }
    }
    #endregion
}
