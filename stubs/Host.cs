// Stand-ins for the host program that loads this module: its managed components and config
// singletons, its native config snapshot CConfigData and its folder browser CBrowseFolderDlg.
// They hold what the host sets and record what the pages ask of them.
using System;
using System.Collections.Generic;

namespace ManagedInterfaces
{
    // The host hands its options dialog in; the module only keeps it.
    internal interface IAudialsOptionsDialog { }
}

namespace AudialsComponents
{
    internal class AudialsInfo
    {
        public static readonly AudialsInfo Instance = new AudialsInfo();
        public bool HasRadio { get; set; }
        public bool HasWishes { get; set; }
    }

    internal static class AudialsGUICallbacks
    {
        // Set by the host; shows the wishlist settings dialog for the kernel manager.
        public static Action<KernelManager> Action_ShowWishlistSettingsDialogFromOptions;
    }

    internal class KernelManager
    {
        public readonly Kernel Kernel = new Kernel();

        public Kernel getAudialsKernel()
        {
            return Kernel;
        }
    }

    internal class Kernel
    {
        public int RadioStationsRestrictionsShown, FilterSettingsAdvancedShown;

        public void ShowRadioStationsRestrictionsDialog()
        {
            RadioStationsRestrictionsShown++;
        }

        public void ShowFilterSettingsAdvancedDialog()
        {
            FilterSettingsAdvancedShown++;
        }
    }

    namespace Wishes
    {
        internal class ClipIdFilter
        {
            public static readonly ClipIdFilter Instance = new ClipIdFilter();
            // The clip IDs of found results, for the default media format and for the other one.
            public readonly List<string> DefaultFormatClipIds = new List<string>(), OtherFormatClipIds = new List<string>();

            public void clearResults(bool isDefaultMediaFormat)
            {
                (isDefaultMediaFormat ? DefaultFormatClipIds : OtherFormatClipIds).Clear();
            }
        }
    }
}

namespace ManagedConfig
{
    internal class PostProcessingConfig
    {
        public static readonly PostProcessingConfig Instance = new PostProcessingConfig();
        public bool DownloadOneResultPerPlugin { get; set; }
    }

    internal class WishlistJobSettingsConfig
    {
        public static readonly WishlistJobSettingsConfig Instance = new WishlistJobSettingsConfig();
        public int MediaFormatType { get; set; }
    }
}

internal struct CConfigData { }
internal struct CBrowseFolderDlg { }

internal unsafe partial class Module1
{
    // CConfigData: output path CString +0, one-result-per-plugin flag byte +4.
    internal static ATL.CString* CConfigData_GetOutputPath(CConfigData* configData)
    {
        return (ATL.CString*)configData;
    }

    internal static bool CConfigData_GetDownloadOneResultPerPlugin(CConfigData* configData)
    {
        return *((byte*)configData + 4) != 0;
    }

    // CBrowseFolderDlg: the chosen folder's CString +4.
    internal static void CBrowseFolderDlg_Destruct(CBrowseFolderDlg* dialog)
    {
        CString_Destruct((ATL.CString*)((byte*)dialog + 4));
    }
}
