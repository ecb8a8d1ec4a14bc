/*
 * Builds the option pages' message maps in native memory the first time each is asked for, and
 * keeps one per slot in MessageMaps. Window_Dispatch walks these maps from a page's own map
 * through its base maps, and DestroyStaticObjects frees them so they can be built again. The other
 * helpers read a KernelManager back from its GCHandle slot and drive list and button controls
 * through SendMessageW and CWnd calls, reaching each control at a fixed offset inside the page
 * object. The empty structs only give native objects a pointer type.
 */
using System;
using System.Runtime.InteropServices;

internal struct COptionsDlg { }
internal struct COptionsPage { }
internal struct COutputAndMOPage
{
    internal struct DeviceUIInfo { }
}
internal struct CPluginsPage { }
internal struct CPluginInfoDlg { }
internal struct CRadioAndWishPage { }
internal struct CUISettingsPage
{
    internal struct skin_and_frame { }
}
internal struct CBrowseFolderWithEditDlg { }
internal struct CCustomCheckListBox { }
internal struct CMultiCheckListCtrl { }
internal struct CPluginStateUpdater { }
internal struct INativeToManagedConverter { }
internal struct OptionsDialogRoot { }
internal struct ManagedObjectRoot { }
internal struct KernelManagerRoot { }
internal struct OptionsPageArray { }
internal struct DeviceUIInfoArray { }
internal struct StringArray { }
internal struct SearchPluginsMap { }

namespace boost
{
    internal struct OutputDeviceSharedPtr { }
    internal struct DeviceUIInfoPtr { }
    internal struct PluginSharedPtr { }
    internal struct PluginInfoSharedPtr { }
    internal struct PluginDirSharedPtr { }
    internal struct PluginStateSharedPtr { }

    namespace detail
    {
        internal struct ConverterCountedImpl { }
    }
}

namespace std
{
    internal struct PluginStateUpdaterVector { }
    internal struct PluginStateUpdaterIterator { }
}

internal unsafe partial class Module1
{
    // The message maps of COptionsPage, COutputAndMOPage, CPluginInfoDlg, CPluginsPage,
    // CRadioAndWishPage and CUISettingsPage, built once and freed by DestroyStaticObjects.
    internal static readonly IntPtr[] MessageMaps = new IntPtr[6];
    /// <summary>
    /// Makes the first map built call RegisterStaticCleanup; later builds skip it, even after
    /// DestroyStaticObjects has emptied the slots.
    /// </summary>
    private static bool staticCleanupRegistered;

    // Entries come in fours: message, notification code, control ID, handler.
    private static AFX_MSGMAP* MessageMap_Build(int slot, delegate*<AFX_MSGMAP*> baseMap, params int[] entries)
    {
        if (MessageMaps[slot] == IntPtr.Zero)
        {
            if (!staticCleanupRegistered)
            {
                staticCleanupRegistered = true;
                RegisterStaticCleanup();
            }
            // Base-map function +0, entries +4, then 24-byte entries (message, code, first ID,
            // last ID, signature, handler) ended by a zeroed one. Signature 1 is a command
            // handler, 2 a notify handler.
            int* map = (int*)Native_Alloc(8 + (entries.Length / 4 + 1) * 24);
            // A null base map stores 0, which ends Window_Dispatch's walk. Function pointers are
            // kept as 32-bit ints.
            map[0] = (int)baseMap;
            map[1] = (int)(map + 2);
            for (int i = 0; i < entries.Length; i += 4)
            {
                // Each entry is six ints, so the third group of four (i = 8) lands at map + 2 +
                // 12.
                int* entry = map + 2 + i / 4 * 6;
                entry[0] = entries[i];
                entry[1] = entries[i + 1];
                entry[2] = entry[3] = entries[i + 2];
                // Both signatures are non-zero, so no built entry can be taken for the terminator.
                entry[4] = entries[i] == 273 ? 1 : 2;
                entry[5] = entries[i + 3];
            }
            MessageMaps[slot] = (IntPtr)map;
        }
        return (AFX_MSGMAP*)MessageMaps[slot];
    }

    internal static AFX_MSGMAP* COptionsPage_GetThisMessageMap()
    {
        // With no base and no entries, this map is only the 32-byte header and terminator, and it
        // ends every chain that names it.
        return MessageMap_Build(0, null);
    }

    internal static AFX_MSGMAP* COutputAndMOPage_GetThisMessageMap()
    {
        // WM_NOTIFY (78) from list 3262: LVN_ITEMCHANGED (-101) and NM_DBLCLK (-3).
        return MessageMap_Build(1, &COptionsPage_GetThisMessageMap,
            78, -101, 3262, (int)(delegate*<COutputAndMOPage*, tagNMHDR*, int*, void>)&COutputAndMOPage_OnOutputSelected,
            78, -3, 3262, (int)(delegate*<COutputAndMOPage*, tagNMHDR*, int*, void>)&COutputAndMOPage_OnDblClkOutputSettings);
    }

    internal static AFX_MSGMAP* CPluginInfoDlg_GetThisMessageMap()
    {
        // This map has neither a base nor entries, so a command sent to this dialog reaches no
        // handler and dispatch returns 0.
        return MessageMap_Build(2, null);
    }

    internal static AFX_MSGMAP* CPluginsPage_GetThisMessageMap()
    {
        // WM_COMMAND (273): LBN_SELCHANGE (1) from list 3160, BN_CLICKED (0) from the buttons.
        return MessageMap_Build(3, &COptionsPage_GetThisMessageMap,
            273, 1, 3160, (int)(delegate*<CPluginsPage*, void>)&CPluginsPage_OnSelChangePluginList,
            273, 0, 3161, (int)(delegate*<CPluginsPage*, void>)&CPluginsPage_OnInvertFirstList,
            273, 0, 3163, (int)(delegate*<CPluginsPage*, void>)&CPluginsPage_OnInvertSecondList,
            273, 0, 3164, (int)(delegate*<CPluginsPage*, void>)&CPluginsPage_OnMoveUp,
            273, 0, 3167, (int)(delegate*<CPluginsPage*, void>)&CPluginsPage_OnMoveDown);
    }

    internal static AFX_MSGMAP* CRadioAndWishPage_GetThisMessageMap()
    {
        return MessageMap_Build(4, &COptionsPage_GetThisMessageMap,
            273, 0, 3296, (int)(delegate*<CRadioAndWishPage*, void>)&CRadioAndWishPage_OnRadioRestrictions,
            273, 0, 3044, (int)(delegate*<CRadioAndWishPage*, void>)&CRadioAndWishPage_OnWishlistSettings,
            273, 0, 3034, (int)(delegate*<CRadioAndWishPage*, void>)&CRadioAndWishPage_OnAdvancedFilterSettings,
            273, 0, 3302, (int)(delegate*<CRadioAndWishPage*, void>)&CRadioAndWishPage_OnClearResults);
    }

    internal static AFX_MSGMAP* CUISettingsPage_GetThisMessageMap()
    {
        // CBN_SELCHANGE (1) from combo box 3030.
        return MessageMap_Build(5, &COptionsPage_GetThisMessageMap,
            273, 1, 3030, (int)(delegate*<CUISettingsPage*, void>)&CUISettingsPage_OnSelChangeSkin);
    }

    internal static void DestroyStaticObjects()
    {
        // Slots that were never built hold IntPtr.Zero, which Marshal.FreeHGlobal ignores. Zeroing
        // each slot makes the next GetThisMessageMap build the map afresh.
        for (int i = 0; i < MessageMaps.Length; i++)
        {
            Marshal.FreeHGlobal(MessageMaps[i]);
            MessageMaps[i] = IntPtr.Zero;
        }
    }

    internal static AudialsComponents.KernelManager KernelManagerRoot_Dereference(KernelManagerRoot* root)
    {
        return KernelManagerRoot_GetTarget(root);
    }

    internal static AudialsComponents.KernelManager KernelManagerRoot_GetTarget(KernelManagerRoot* root)
    {
        // The slot holds a GCHandle as a 32-bit int, like OptionsDialogRoot.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        // The slot must hold a live handle from GCHandle.ToIntPtr. A zero slot gives an
        // unallocated GCHandle whose Target throws.
        return (AudialsComponents.KernelManager)handle.Target;
    }

    internal static void COutputAndMOPage_UpdateOutputDeviceButtonStatus(COutputAndMOPage* page)
    {
        // Button 3257 at 448 acts on the selected row of list 3262 at 736 (LVM_GETNEXTITEM,
        // LVNI_SELECTED).
        HWND__* deviceList = *(HWND__**)((byte*)page + 736 + 32);
        // uint.MaxValue reaches the list as -1, so the search starts at row 0. With no selected
        // row it returns -1 and the button is disabled.
        CWnd_EnableWindow((CWnd*)((byte*)page + 448), SendMessageW(deviceList, 4108u, uint.MaxValue, 2) >= 0 ? 1 : 0);
    }

    /// <summary>
    /// Moves the current row of the check list at +504 by one place. Example: with rows first,
    /// second, third, row 2 selected and up set, from is 2, to is 1 and the count is 3. "third" is
    /// removed and inserted at 1, giving first, third, second with row 1 selected. Moving down from
    /// the last row gives to 3, which is not below the count, so nothing changes.
    /// </summary>
    internal static void CPluginsPage_MoveSelectedItems(CPluginsPage* page, bool up)
    {
        CCheckListBox* list = (CCheckListBox*)((byte*)page + 504);
        HWND__* hwnd = *(HWND__**)((byte*)list + 32);
        int from = SendMessageW(hwnd, 392u, 0u, 0);
        int to = up ? from - 1 : from + 1;
        // Nothing moves without a selection or past an end of the list.
        if (from < 0 || to < 0 || to >= SendMessageW(hwnd, 395u, 0u, 0))
        {
            return;
        }
        // The row is taken out and inserted again with its text, item data and check, and the
        // selection follows it.
        char* text = stackalloc char[SendMessageW(hwnd, 394u, (uint)from, 0) + 1];
        SendMessageW(hwnd, 393u, (uint)from, (int)text);
        int data = SendMessageW(hwnd, 409u, (uint)from, 0);
        int check = CCheckListBox_GetCheck(list, from);
        SendMessageW(hwnd, 386u, (uint)from, 0);
        // The delete has already shifted the later rows, so inserting at to puts the row past its
        // neighbour in either direction.
        SendMessageW(hwnd, 385u, (uint)to, (int)text);
        SendMessageW(hwnd, 410u, (uint)to, data);
        CCheckListBox_SetCheck(list, to, check);
        SendMessageW(hwnd, 390u, (uint)to, 0);
    }

    internal static void CRadioAndWishPage_UpdateControlStates(CRadioAndWishPage* page)
    {
        // Results can be cleared only with wishes and one result per plugin.
        bool canClear = AudialsComponents.AudialsInfo.Instance.HasWishes && *(int*)((byte*)page + 576) != 0;
        CWnd_EnableWindow(CWnd_GetDlgItem((CWnd*)page, 3302), canClear ? 1 : 0);
    }

    internal static int CMultiCheckListCtrl_GetItemCount(CMultiCheckListCtrl* list)
    {
        return SendMessageW(*(HWND__**)((byte*)list + 32), 4100u, 0u, 0);
    }

    internal static int CMultiCheckListCtrl_GetSelectedIndex(CMultiCheckListCtrl* list)
    {
        // LVM_GETNEXTITEM from -1 with LVNI_SELECTED returns the first selected row, or -1 when
        // there is none.
        return SendMessageW(*(HWND__**)((byte*)list + 32), 4108u, uint.MaxValue, 2);
    }

    internal static int CMultiCheckListCtrl_GetCheck(CMultiCheckListCtrl* list, int index)
    {
        // The check box is the state image in bits 12 to 15 (LVM_GETITEMSTATE): 1 unchecked,
        // 2 checked.
        return (SendMessageW(*(HWND__**)((byte*)list + 32), 4140u, (uint)index, 0xF000) >> 12) - 1;
    }

    internal static void CPluginStateUpdater_CopyConstruct(CPluginStateUpdater* destination, CPluginStateUpdater* source)
    {
        // A raw 16-byte copy, the element size PluginStateUpdaterVector uses, with nothing inside
        // the element adjusted.
        Buffer.MemoryCopy(source, destination, 16, 16);
    }
}
