/*
 * Helpers for several option-dialog pages and their containers, working on raw pointers with fixed
 * byte offsets into each native object. A managed object is kept alive from native memory by
 * storing a GCHandle as a 32-bit int in the first slot of a root struct. Construct allocates that
 * handle with no target, Assign and Get then use it, and Destroy frees it and zeroes the slot, so
 * calls must come in that order. Array helpers write or read an element count through an archive
 * and then stream the raw element bytes in bounded chunks. Page helpers bind control ids to
 * embedded control objects, enable or hide controls, and copy values between config objects and
 * page fields before refreshing the controls.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module1
{
    /// <summary>
    /// The UI settings page binds these ids in this order. An id's index picks both its control
    /// slot (128 bytes apart, starting at offset 1376) and its check int (4 bytes apart, starting
    /// at 2656), so reordering the array changes which fields each id uses. With ten ids the
    /// control block ends at 1376+10*128=2656, where the int block starts, and the ints end at
    /// 2696, where the skin string sits.
    /// </summary>
    private static readonly int[] OptionalCheckBoxIds = { 3300, 3303, 3305, 3306, 3307, 3309, 3310, 3311, 3312, 3320 };

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool COptionsDlg_GetStateFlag(COptionsDlg* dialog)
    {
        // Reads one byte at offset 28 of the dialog; any nonzero value counts as set.
        return *((byte*)dialog + 28) != 0;
    }

    [SecuritySafeCritical]
    internal static ManagedInterfaces.IAudialsOptionsDialog OptionsDialogRoot_Get(OptionsDialogRoot* root)
    {
        // The first 4 bytes of the root hold the handle value as an int and are rebuilt into a
        // GCHandle here, so OptionsDialogRoot_Construct must have filled the slot first.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        // If no target has been assigned yet this returns null; a target of another type makes the
        // cast throw.
        return (ManagedInterfaces.IAudialsOptionsDialog)handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static OptionsDialogRoot* OptionsDialogRoot_Assign(OptionsDialogRoot* root, ManagedInterfaces.IAudialsOptionsDialog dialog)
    {
        // Uses the same handle from the root slot; only its target changes, so the int stored in
        // native memory stays the same.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        handle.Target = dialog;
        return root;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void OptionsDialogRoot_Destroy(OptionsDialogRoot* root)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        // After Free the slot is set to zero so no freed handle value is left behind; the root
        // must be constructed again before any other helper reads it.
        handle.Free();
        *(int*)root = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static OptionsDialogRoot* OptionsDialogRoot_Construct(OptionsDialogRoot* root)
    {
        // Allocates a strong handle with no target; OptionsDialogRoot_Assign sets the object
        // later. ToInt32 narrows the handle value into the 4-byte slot.
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)root = handle.ToInt32();
        return root;
    }

    internal static void OptionsPageArray_Serialize(OptionsPageArray* array, CArchive* archive)
    {
        // Bit 0 of the int at offset 24 of the archive decides the direction: clear means storing,
        // set means loading.
        bool isStoring = (*(int*)((byte*)archive + 24) & 1) == 0;
        if (isStoring)
        {
            // The count written is the int at offset 8 of the array, which is also the count
            // passed to the element loop.
            CArchive_WriteCount(archive, (uint)*(int*)((byte*)array + 8));
        }
        else
        {
            // On load the array is resized to the stored count first; the buffer pointer at offset
            // 4 and the count are read after that, so they reflect the resized array.
            uint count = CArchive_ReadCount(archive);
            OptionsPageArray_SetSize(array, (int)count, -1);
        }
        // Element bytes are copied as-is, 4 bytes per entry, with no per-element serialization.
        OptionsPageArray_SerializeElements(archive, *(COptionsPage***)((byte*)array + 4), *(int*)((byte*)array + 8));
    }

    internal static void OptionsPageArray_SerializeElements(CArchive* ar, COptionsPage** pElements, int nCount)
    {
        // A nonzero count with a null buffer throws; a zero count with a null buffer is allowed
        // and the loops below do nothing.
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        // Largest element count whose byte size at 4 bytes each stays below 2^31: 536870911*4 =
        // 2147483644.
        const uint maxChunk = 536870911u;
        uint remaining = (uint)nCount;
        byte* position = (byte*)pElements;
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            while (remaining > 0u)
            {
                // Example: 600000000 elements go as one chunk of 536870911 and then one of
                // 63129089, with position advancing by the bytes written each time.
                uint chunk = remaining < maxChunk ? remaining : maxChunk;
                CArchive_Write(ar, position, chunk * 4u);
                remaining -= chunk;
                position += chunk * 4u;
            }
        }
        else
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < maxChunk ? remaining : maxChunk;
                uint bytes = chunk * 4u;
                // Getting fewer bytes than requested raises an archive exception with code 3, so a
                // partly filled buffer is never accepted.
                if (CArchive_Read(ar, position, bytes) != bytes)
                {
                    AfxThrowArchiveException(3, 0);
                }
                remaining -= chunk;
                position += bytes;
            }
        }
    }

    internal static CRuntimeClass* COptionsPage_GetBaseClass()
    {
        return CPropertyPage_GetThisClass();
    }

    internal static AFX_MSGMAP* COptionsPage_GetMessageMap(COptionsPage* page)
    {
        return COptionsPage_GetThisMessageMap();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool COptionsPage_ValidateAllInput(COptionsPage* page, ATL.CString* warningMessage)
    {
        return false;
    }

    [SecuritySafeCritical]
    internal static ManagedInterfaces.IAudialsOptionsDialog OptionsDialogRoot_GetTarget(OptionsDialogRoot* root)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        return (ManagedInterfaces.IAudialsOptionsDialog)handle.Target;
    }

    /// <summary>
    /// Sets the three leading bytes to 0, constructs the string at offset 4, sets byte 8 to 1 and
    /// bytes 9 to 11 to 0; DeviceUIInfo_Destruct only tears down that string.
    /// </summary>
    internal static void DeviceUIInfo_Construct(COutputAndMOPage.DeviceUIInfo* info)
    {
        byte* fields = (byte*)info;
        fields[0] = 0;
        fields[1] = 0;
        fields[2] = 0;
        CString_Construct((ATL.CSimpleString*)(fields + 4));
        fields[8] = 1;
        fields[9] = 0;
        fields[10] = 0;
        fields[11] = 0;
    }

    internal static void COutputAndMOPage_InitFromConfig(COutputAndMOPage* page, CConfigData* configData)
    {
        // Copies the config's output path into the string that DoDataExchange binds to id 3205,
        // and UpdateData(0) then shows it in the control.
        CString_Assign((ATL.CString*)((byte*)page + 900), CConfigData_GetOutputPath(configData));
        CWnd_UpdateData((CWnd*)page, 0);
    }

    internal static void OutputDeviceSharedPtr_Destroy(boost.OutputDeviceSharedPtr* pointer)
    {
        // The second word of the shared pointer holds its counter block; an empty pointer has zero
        // there, and then nothing is released.
        int counter = *(int*)((byte*)pointer + 4);
        if (counter != 0)
        {
            SharedCount_Release(counter);
        }
    }

    internal static int COutputAndMOPage_FindIndexForDevice(COutputAndMOPage* page, ATL.CString* deviceID)
    {
        CListCtrl* deviceList = (CListCtrl*)((byte*)page + 736);
        byte* devices = (byte*)page + 712;
        // The loop bound is queried from the list's window on every pass, so the row count is
        // never cached.
        for (int i = 0; i < SendMessageW(*(HWND__**)((byte*)deviceList + 32), 4100u, 0u, 0); i++)
        {
            int arrayIndex = (int)CListCtrl_GetItemData(deviceList, i);
            byte* element = null;
            // Each row's item data indexes the device array at offset 712, whose entries are 8
            // bytes apart with the device pointer first; an out-of-range index throws instead of
            // reading past the count at offset 8.
            if (arrayIndex >= 0 && arrayIndex < *(int*)(devices + 8))
            {
                element = *(byte**)(devices + 4) + arrayIndex * 8;
            }
            else
            {
                AfxThrowInvalidArgException();
            }
            byte* device = *(byte**)element;
            // Compares the device's id string at offset 12 with deviceID; the first matching row
            // wins, and -1 is returned when no row matches.
            if (CString_Compare((ATL.CString*)(device + 12), CString_GetString((ATL.CSimpleString*)deviceID)) == 0)
            {
                return i;
            }
        }
        return -1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool COutputAndMOPage_SelectOutputDevice(COutputAndMOPage* page, ATL.CString* deviceID)
    {
        int index = COutputAndMOPage_FindIndexForDevice(page, deviceID);
        if (index == -1)
        {
            return false;
        }
        // State and mask are both 2u for the found row, and success is reported only when the call
        // returns exactly 1.
        return CListCtrl_SetItemState((CListCtrl*)((byte*)page + 736), index, 2u, 2u) == 1;
    }

    internal static void DeviceUIInfo_Destruct(COutputAndMOPage.DeviceUIInfo* info)
    {
        CString_Destruct((ATL.CString*)((byte*)info + 4));
    }

    internal static void COutputAndMOPage_DoDataExchange(COutputAndMOPage* page, CDataExchange* pDX)
    {
        // Each call binds a dialog id to the control object embedded at that byte offset, so the
        // offsets must match the page's native layout.
        DDX_Control(pDX, 3180, (CWnd*)((byte*)page + 192));
        DDX_Control(pDX, 3293, (CWnd*)((byte*)page + 576));
        DDX_Control(pDX, 3184, (CWnd*)((byte*)page + 320));
        DDX_Control(pDX, 3262, (CWnd*)((byte*)page + 736));
        DDX_Control(pDX, 3257, (CWnd*)((byte*)page + 448));
        DDX_Text(pDX, 3205, (ATL.CString*)((byte*)page + 900));
    }

    internal static AFX_MSGMAP* COutputAndMOPage_GetMessageMap(COutputAndMOPage* page)
    {
        return COutputAndMOPage_GetThisMessageMap();
    }

    internal static void COutputAndMOPage_OnOutputSelected(COutputAndMOPage* page, tagNMHDR* pNMHDR, int* pResult)
    {
        *pResult = 0;
        // Writes 0 to the notification result, then recomputes which device buttons are enabled.
        COutputAndMOPage_UpdateOutputDeviceButtonStatus(page);
    }

    internal static void COutputAndMOPage_OnDblClkOutputSettings(COutputAndMOPage* page, tagNMHDR* pNMHDR, int* pResult)
    {
        *pResult = 0;
    }

    internal static void CBrowseFolderWithEditDlg_Destruct(CBrowseFolderWithEditDlg* dialog)
    {
        // Destruction is forwarded unchanged to the base folder dialog.
        CBrowseFolderDlg_Destruct((CBrowseFolderDlg*)dialog);
    }

    internal static void DeviceUIInfoArray_Serialize(DeviceUIInfoArray* array, CArchive* archive)
    {
        // Same storing test and count handling as OptionsPageArray_Serialize, but for 8-byte
        // shared-pointer elements.
        bool isStoring = (*(int*)((byte*)archive + 24) & 1) == 0;
        if (isStoring)
        {
            CArchive_WriteCount(archive, (uint)*(int*)((byte*)array + 8));
        }
        else
        {
            uint count = CArchive_ReadCount(archive);
            DeviceUIInfoArray_SetSize(array, (int)count, -1);
        }
        // The shared-pointer structs are copied byte for byte, 8 bytes per element.
        DeviceUIInfoArray_SerializeElements(archive, *(boost.DeviceUIInfoPtr**)((byte*)array + 4), *(int*)((byte*)array + 8));
    }

    internal static void DeviceUIInfoArray_SerializeElements(CArchive* ar, boost.DeviceUIInfoPtr* pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        // Same chunk loop sized for 8-byte elements: 268435455*8 = 2147483640, which stays below
        // 2^31.
        const uint maxChunk = 268435455u;
        uint remaining = (uint)nCount;
        byte* position = (byte*)pElements;
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < maxChunk ? remaining : maxChunk;
                CArchive_Write(ar, position, chunk * 8u);
                remaining -= chunk;
                position += chunk * 8u;
            }
        }
        else
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < maxChunk ? remaining : maxChunk;
                uint bytes = chunk * 8u;
                if (CArchive_Read(ar, position, bytes) != bytes)
                {
                    AfxThrowArchiveException(3, 0);
                }
                remaining -= chunk;
                position += bytes;
            }
        }
    }

    /// <summary>
    /// Same bounded chunk loop as the page-pointer version, applied to plain 4-byte ints.
    /// </summary>
    internal static void IntArray_SerializeElements(CArchive* ar, int* pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }

        const uint maxChunk = 536870911u;
        uint remaining = (uint)nCount;
        byte* position = (byte*)pElements;
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < maxChunk ? remaining : maxChunk;
                CArchive_Write(ar, position, chunk * 4u);
                remaining -= chunk;
                position += chunk * 4u;
            }
        }
        else
        {
            while (remaining > 0u)
            {
                uint chunk = remaining < maxChunk ? remaining : maxChunk;
                uint bytes = chunk * 4u;
                if (CArchive_Read(ar, position, bytes) != bytes)
                {
                    AfxThrowArchiveException(3, 0);
                }
                remaining -= chunk;
                position += bytes;
            }
        }
    }

    internal static int CompareStringElements(ATL.CString* pElement1, char** pElement2)
    {
        if (pElement1 == null || pElement2 == null)
        {
            AfxThrowInvalidArgException();
        }
        // Returns 1 when the strings are equal and 0 otherwise, so it answers equality, not
        // ordering.
        return CString_Compare(pElement1, *pElement2) == 0 ? 1 : 0;
    }

    internal static int CBitmap_LoadBitmap(CBitmap* bitmap, uint nIDResource)
    {
        // Finds the module that holds resource nIDResource and attaches the loaded bitmap to this
        // object; the id is cut to 16 bits for both calls.
        return CGdiObject_Attach((CGdiObject*)bitmap, LoadBitmapW(AfxFindResourceHandle((ushort)nIDResource, 2), (ushort)nIDResource));
    }

    internal static int CListCtrl_GetNextSelectedItem(CListCtrl* list, __POSITION** pos)
    {
        // The position holds the item index plus one, so zero can mark the end. Example: pos 3
        // returns item 2 and asks for the next item after 2; a reply of -1 stores 0 in pos and
        // ends the walk.
        uint oldPosition = (uint)(*(int*)pos - 1);
        HWND__* hwnd = *(HWND__**)((byte*)list + 32);
        *(int*)pos = SendMessageW(hwnd, 4108u, oldPosition, 2) + 1;
        return (int)oldPosition;
    }

    internal static CRuntimeClass* CPluginInfoDlg_GetBaseClass()
    {
        return CDialog_GetThisClass();
    }

    internal static AFX_MSGMAP* CPluginInfoDlg_GetMessageMap(CPluginInfoDlg* dialog)
    {
        return CPluginInfoDlg_GetThisMessageMap();
    }

    internal static void CPluginInfoDlg_DoDataExchange(CPluginInfoDlg* dialog, CDataExchange* pDX)
    {
        // Binds five ids to controls embedded at fixed offsets in the dialog object; the offsets
        // must match its native layout.
        DDX_Control(pDX, 1023, (CWnd*)((byte*)dialog + 560));
        DDX_Control(pDX, 1024, (CWnd*)((byte*)dialog + 704));
        DDX_Control(pDX, 1025, (CWnd*)((byte*)dialog + 224));
        DDX_Control(pDX, 1026, (CWnd*)((byte*)dialog + 368));
        DDX_Control(pDX, 1, (CWnd*)((byte*)dialog + 864));
    }

    internal static void PluginSharedPtr_Destroy(boost.PluginSharedPtr* pointer)
    {
        // Releases the counter block in the second word only when it is nonzero, as the other
        // shared-pointer destroy helpers do.
        int counter = *(int*)((byte*)pointer + 4);
        if (counter != 0)
        {
            SharedCount_Release(counter);
        }
    }

    internal static void PluginInfoSharedPtr_Destroy(boost.PluginInfoSharedPtr* pointer)
    {
        int counter = *(int*)((byte*)pointer + 4);
        if (counter != 0)
        {
            SharedCount_Release(counter);
        }
    }

    internal static AFX_MSGMAP* CPluginsPage_GetMessageMap(CPluginsPage* page)
    {
        return CPluginsPage_GetThisMessageMap();
    }

    internal static void CPluginsPage_DoDataExchange(CPluginsPage* page, CDataExchange* pDX)
    {
        // Thirteen ids map to controls embedded in the page at fixed offsets; the lists at 328,
        // 504 and 680 are the ones the other page helpers address directly.
        DDX_Control(pDX, 3168, (CWnd*)((byte*)page + 200));
        DDX_Control(pDX, 3159, (CWnd*)((byte*)page + 328));
        DDX_Control(pDX, 3160, (CWnd*)((byte*)page + 504));
        DDX_Control(pDX, 3332, (CWnd*)((byte*)page + 680));
        DDX_Control(pDX, 3166, (CWnd*)((byte*)page + 864));
        DDX_Control(pDX, 3167, (CWnd*)((byte*)page + 992));
        DDX_Control(pDX, 3165, (CWnd*)((byte*)page + 1632));
        DDX_Control(pDX, 3163, (CWnd*)((byte*)page + 1120));
        DDX_Control(pDX, 3161, (CWnd*)((byte*)page + 1248));
        DDX_Control(pDX, 3164, (CWnd*)((byte*)page + 1376));
        DDX_Control(pDX, 3162, (CWnd*)((byte*)page + 1504));
        DDX_Control(pDX, 3276, (CWnd*)((byte*)page + 1760));
        DDX_Control(pDX, 3277, (CWnd*)((byte*)page + 1888));
    }

    internal static void CPluginsPage_StoreCheckStates(CPluginsPage* page, CCheckListBox* ctlListBox, SearchPluginsMap* searchPluginsMap)
    {
        // The count is read once before the loop, and each item's checked state is written into
        // the slot SearchPluginsMap_At returns for that item's data value.
        int count = SendMessageW(*(HWND__**)((byte*)ctlListBox + 32), 395u, 0u, 0);
        for (int i = 0; i < count; i++)
        {
            bool isChecked = CCheckListBox_GetCheck(ctlListBox, i) != 0;
            // The item data is used as the map key, not the row index, so reordering rows does not
            // change which entry gets updated.
            uint pluginId = (uint)SendMessageW(*(HWND__**)((byte*)ctlListBox + 32), 409u, (uint)i, 0);
            *(bool*)SearchPluginsMap_At(searchPluginsMap, pluginId) = isChecked;
        }
    }

    internal static void CPluginsPage_OnSelChangePluginList(CPluginsPage* page)
    {
        // The window handle sits at offset 32 of the control object, here the list at offset 504.
        HWND__* secondList = *(HWND__**)((byte*)page + 504 + 32);
        int selection = SendMessageW(secondList, 392u, 0u, 0);
        // A selection counts only when it lies in 0..count-1, so a negative reply disables the
        // buttons that depend on it.
        bool hasSelection = selection >= 0 && selection < SendMessageW(secondList, 395u, 0u, 0);
        CWnd_EnableWindow(CWnd_GetDlgItem((CWnd*)page, 3164), hasSelection ? 1 : 0);

        HWND__* firstList = *(HWND__**)((byte*)page + 328 + 32);
        int firstCount = SendMessageW(firstList, 395u, 0u, 0);
        int firstSelection = SendMessageW(firstList, 392u, 0u, 0);
        if (firstSelection >= 0 || firstSelection < firstCount)
        {
            SendMessageW(firstList, 390u, uint.MaxValue, 0);
        }

        CWnd_EnableWindow(CWnd_GetDlgItem((CWnd*)page, 3167), hasSelection ? 1 : 0);
        // Control 3162 is disabled whenever the selection changes, whatever the selection is.
        CWnd_EnableWindow(CWnd_GetDlgItem((CWnd*)page, 3162), 0);
    }

    internal static void CPluginsPage_OnInvertFirstList(CPluginsPage* page)
    {
        CPluginsPage_InvertChecks(page, (CCheckListBox*)((byte*)page + 328));
    }

    internal static void CPluginsPage_OnInvertSecondList(CPluginsPage* page)
    {
        CPluginsPage_InvertChecks(page, (CCheckListBox*)((byte*)page + 504));
    }

    internal static void CPluginsPage_InvertChecks(CPluginsPage* page, CCheckListBox* ctlListBox)
    {
        int count = SendMessageW(*(HWND__**)((byte*)ctlListBox + 32), 395u, 0u, 0);
        for (int i = 0; i < count; i++)
        {
            // Each item's check flips: 0 becomes 1 and any nonzero state becomes 0.
            CCheckListBox_SetCheck(ctlListBox, i, CCheckListBox_GetCheck(ctlListBox, i) == 0 ? 1 : 0);
        }
    }

    internal static void CPluginsPage_OnMoveUp(CPluginsPage* page)
    {
        CPluginsPage_MoveSelectedItems(page, true);
    }

    internal static void CPluginsPage_OnMoveDown(CPluginsPage* page)
    {
        CPluginsPage_MoveSelectedItems(page, false);
    }

    internal static void PluginDirSharedPtr_Destroy(boost.PluginDirSharedPtr* pointer)
    {
        int counter = *(int*)((byte*)pointer + 4);
        if (counter != 0)
        {
            SharedCount_Release(counter);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CPluginsPage_GetActualDllUiId(CPluginsPage* page, uint* uiDllId)
    {
        // A negative index means no row is selected; uiDllId is then left untouched and false is
        // returned.
        int nListIndex = CMultiCheckListCtrl_GetSelectedIndex((CMultiCheckListCtrl*)((byte*)page + 680));
        if (nListIndex < 0)
        {
            return false;
        }
        *uiDllId = CListCtrl_GetItemData((CListCtrl*)((byte*)page + 680), nListIndex);
        return true;
    }

    internal static void PluginStateSharedPtr_Destroy(boost.PluginStateSharedPtr* pointer)
    {
        int counter = *(int*)((byte*)pointer + 4);
        if (counter != 0)
        {
            SharedCount_Release(counter);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CPluginsPage_ValidateAllInput(CPluginsPage* page, ATL.CString* warningMessage)
    {
        // Returns true and loads warning string 5017 only when all three lists have nothing
        // checked; if any list has a check, warningMessage is left alone.
        if (CCustomCheckListBox_HasNoCheckedItems((CCustomCheckListBox*)((byte*)page + 328))
            && CCustomCheckListBox_HasNoCheckedItems((CCustomCheckListBox*)((byte*)page + 504))
            && CMultiCheckListCtrl_HasNoCheckedItems((CMultiCheckListCtrl*)((byte*)page + 680)))
        {
            CString_LoadString(warningMessage, 5017u);
            return true;
        }
        return false;
    }

    internal static void PluginStateUpdaterVector_Destroy(std.PluginStateUpdaterVector* vector)
    {
        PluginStateUpdaterVector_Tidy(vector);
    }

    internal static void PluginStateUpdaterVector_PushBack(std.PluginStateUpdaterVector* vector, CPluginStateUpdater* value)
    {
        // The vector keeps first, last and end-of-storage pointers at offsets 0, 4 and 8, with
        // 16-byte elements; in both branches last advances by one element at the end.
        byte* first = *(byte**)vector;
        byte* last = *(byte**)((byte*)vector + 4);
        // When value points into the vector's own storage, its index is saved before reserving,
        // because reserving may move the buffer, and the source is then rebuilt from the new first
        // pointer.
        if ((byte*)value < last && first <= (byte*)value)
        {
            // Example: value 48 bytes past first gives index 48>>4 = 3.
            uint index = (uint)(((byte*)value - first) >> 4);
            if (*(int*)((byte*)vector + 4) == *(int*)((byte*)vector + 8))
            {
                PluginStateUpdaterVector_Reserve(vector, 1u);
            }
            CPluginStateUpdater* source = (CPluginStateUpdater*)(*(byte**)vector + index * 16u);
            CPluginStateUpdater* destination = *(CPluginStateUpdater**)((byte*)vector + 4);
            if (destination != null)
            {
                CPluginStateUpdater_CopyConstruct(destination, source);
            }
        }
        else
        {
            // For an outside value, storage is grown only when last equals end of storage, and
            // value is copied directly.
            if (*(int*)((byte*)vector + 4) == *(int*)((byte*)vector + 8))
            {
                PluginStateUpdaterVector_Reserve(vector, 1u);
            }
            CPluginStateUpdater* destination = *(CPluginStateUpdater**)((byte*)vector + 4);
            if (destination != null)
            {
                CPluginStateUpdater_CopyConstruct(destination, value);
            }
        }
        *(byte**)((byte*)vector + 4) += 16;
    }

    /// <summary>
    /// Copies the current last pointer into the caller's iterator and returns that same iterator.
    /// </summary>
    internal static std.PluginStateUpdaterIterator* PluginStateUpdaterVector_End(std.PluginStateUpdaterVector* vector, std.PluginStateUpdaterIterator* iterator)
    {
        *(CPluginStateUpdater**)iterator = *(CPluginStateUpdater**)((byte*)vector + 4);
        return iterator;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CCustomCheckListBox_HasNoCheckedItems(CCustomCheckListBox* ctlListBox)
    {
        // The count is re-queried on each pass; the scan stops at the first checked item, and an
        // empty list gives true.
        for (int i = 0; i < SendMessageW(*(HWND__**)((byte*)ctlListBox + 32), 395u, 0u, 0); i++)
        {
            if (CCheckListBox_GetCheck((CCheckListBox*)ctlListBox, i) != 0)
            {
                return false;
            }
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CMultiCheckListCtrl_HasNoCheckedItems(CMultiCheckListCtrl* ctlListBox)
    {
        // Same scan as the check list box version, using the control's own item count and check
        // getters.
        for (int i = 0; i < CMultiCheckListCtrl_GetItemCount(ctlListBox); i++)
        {
            if (CMultiCheckListCtrl_GetCheck(ctlListBox, i) != 0)
            {
                return false;
            }
        }
        return true;
    }

    internal static void StringArray_SetAtGrow(StringArray* array, int nIndex, ATL.CString* newElement)
    {
        // Negative indexes throw. An index at or past the count grows the array to nIndex+1 first;
        // for example, count 2 and nIndex 5 grow it to 6.
        if (nIndex < 0)
        {
            AfxThrowInvalidArgException();
        }
        if (nIndex >= *(int*)((byte*)array + 8))
        {
            StringArray_SetSize(array, nIndex + 1, -1);
        }
        // String elements are 4 bytes apart in the buffer at offset 4, and the element is
        // assigned, not constructed.
        CString_Assign((ATL.CString*)(*(byte**)((byte*)array + 4) + nIndex * 4), newElement);
    }

    internal static void* ConverterCountedImpl_GetUntypedDeleter(boost.detail.ConverterCountedImpl* counted)
    {
        // No deleter is exposed, so both deleter queries return null.
        return null;
    }

    internal static void* ConverterCountedImpl_GetDeleter(boost.detail.ConverterCountedImpl* counted, type_info* type)
    {
        return null;
    }

    internal static void ConverterCountedImpl_Dispose(boost.detail.ConverterCountedImpl* counted)
    {
        // The owned converter pointer sits at offset 12 of the counted block and is deleted with
        // size 4.
        INativeToManagedConverter* converter = *(INativeToManagedConverter**)((byte*)counted + 12);
        delete(converter, 4u);
    }

    internal static void CheckedDeleteConverter(INativeToManagedConverter* converter)
    {
        delete(converter, 4u);
    }

    internal static AFX_MSGMAP* CRadioAndWishPage_GetMessageMap(CRadioAndWishPage* page)
    {
        return CRadioAndWishPage_GetThisMessageMap();
    }

    internal static void CRadioAndWishPage_DoDataExchange(CRadioAndWishPage* page, CDataExchange* pDX)
    {
        // The check state goes to the int at offset 576, the same field that InitFromConfig and
        // OnWishlistSettings fill.
        DDX_Check(pDX, 3326, (int*)((byte*)page + 576));
        DDX_Control(pDX, 3044, (CWnd*)((byte*)page + 320));
        DDX_Control(pDX, 3034, (CWnd*)((byte*)page + 192));
        DDX_Control(pDX, 3296, (CWnd*)((byte*)page + 448));
    }

    internal static int CRadioAndWishPage_OnInitDialog(CRadioAndWishPage* page)
    {
        // Base initialization runs first so the controls exist, then UpdateData(0) moves field
        // values into them.
        CDialog_OnInitDialog((CDialog*)page);
        CWnd_UpdateData((CWnd*)page, 0);
        // Without radio, four controls are hidden; without wishes, four are disabled instead.
        // Either way the shared state update runs afterwards.
        if (!AudialsComponents.AudialsInfo.Instance.HasRadio)
        {
            CWnd_ShowWindow(CWnd_GetDlgItem((CWnd*)page, 3296), 0);
            CWnd_ShowWindow(CWnd_GetDlgItem((CWnd*)page, 3298), 0);
            CWnd_ShowWindow(CWnd_GetDlgItem((CWnd*)page, 3299), 0);
            CWnd_ShowWindow(CWnd_GetDlgItem((CWnd*)page, 3297), 0);
        }
        if (!AudialsComponents.AudialsInfo.Instance.HasWishes)
        {
            CWnd_EnableWindow(CWnd_GetDlgItem((CWnd*)page, 3044), 0);
            CWnd_EnableWindow(CWnd_GetDlgItem((CWnd*)page, 3303), 0);
            CWnd_EnableWindow(CWnd_GetDlgItem((CWnd*)page, 3302), 0);
            CWnd_EnableWindow(CWnd_GetDlgItem((CWnd*)page, 3293), 0);
        }
        CRadioAndWishPage_UpdateControlStates(page);
        // Returning 1 leaves initial focus to the framework's default.
        return 1;
    }

    internal static void CRadioAndWishPage_InitFromConfig(CRadioAndWishPage* page, CConfigData* configData)
    {
        *(int*)((byte*)page + 576) = CConfigData_GetDownloadOneResultPerPlugin(configData) ? 1 : 0;
        // The bool is stored as 0 or 1 in the check field before UpdateData(0) shows it.
        CWnd_UpdateData((CWnd*)page, 0);
    }

    internal static void CRadioAndWishPage_OnRadioRestrictions(CRadioAndWishPage* page)
    {
        // The kernel is reached through the handle root at offset 184 of the page.
        KernelManagerRoot_Dereference((KernelManagerRoot*)((byte*)page + 184)).getAudialsKernel().ShowRadioStationsRestrictionsDialog();
    }

    internal static void CRadioAndWishPage_OnWishlistSettings(CRadioAndWishPage* page)
    {
        // After the settings dialog returns, the flag is read again from the managed config so the
        // check box matches what the config holds afterwards, and the control states are
        // refreshed.
        AudialsComponents.AudialsGUICallbacks.Action_ShowWishlistSettingsDialogFromOptions.Invoke(KernelManagerRoot_GetTarget((KernelManagerRoot*)((byte*)page + 184)));
        *(int*)((byte*)page + 576) = ManagedConfig.PostProcessingConfig.Instance.DownloadOneResultPerPlugin ? 1 : 0;
        CWnd_UpdateData((CWnd*)page, 0);
        CRadioAndWishPage_UpdateControlStates(page);
    }

    internal static void CRadioAndWishPage_OnAdvancedFilterSettings(CRadioAndWishPage* page)
    {
        KernelManagerRoot_Dereference((KernelManagerRoot*)((byte*)page + 184)).getAudialsKernel().ShowFilterSettingsAdvancedDialog();
    }

    internal static void CRadioAndWishPage_OnClearResults(CRadioAndWishPage* page)
    {
        // A media format type of 0 is passed as true; any other value is passed as false.
        bool isDefaultMediaFormat = ManagedConfig.WishlistJobSettingsConfig.Instance.MediaFormatType == 0;
        AudialsComponents.Wishes.ClipIdFilter.Instance.clearResults(isDefaultMediaFormat);
        CRadioAndWishPage_UpdateControlStates(page);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ManagedObjectRoot_Destroy(ManagedObjectRoot* root)
    {
        // Same free-and-zero pattern as OptionsDialogRoot_Destroy; the root must be constructed
        // again before reuse.
        GCHandle handle = (GCHandle)new IntPtr(*(int*)root);
        handle.Free();
        *(int*)root = 0;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static ManagedObjectRoot* ManagedObjectRoot_Construct(ManagedObjectRoot* root)
    {
        // Allocates a strong handle with no target and stores its value narrowed to the 4-byte
        // slot.
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)root = handle.ToInt32();
        return root;
    }

    internal static void RegisterStaticCleanup()
    {
        // Registers DestroyStaticObjects through _atexit_m so it runs during process exit.
        _atexit_m((delegate*<void>)(&DestroyStaticObjects));
    }

    internal static AFX_MSGMAP* CUISettingsPage_GetMessageMap(CUISettingsPage* page)
    {
        return CUISettingsPage_GetThisMessageMap();
    }

    internal static void CUISettingsPage_DoDataExchange(CUISettingsPage* page, CDataExchange* pDX)
    {
        DDX_Control(pDX, 3404, (CWnd*)((byte*)page + 480));
        DDX_Control(pDX, 3030, (CWnd*)((byte*)page + 992));
        DDX_Control(pDX, 3045, (CWnd*)((byte*)page + 1120));
        DDX_Control(pDX, 3025, (CWnd*)((byte*)page + 192));
        DDX_Control(pDX, 3032, (CWnd*)((byte*)page + 736));
        DDX_Control(pDX, 3035, (CWnd*)((byte*)page + 1248));
        // A check box is bound only when the dialog has a control with that id, so a layout
        // lacking some ids leaves those slots unbound.
        for (int i = 0; i < OptionalCheckBoxIds.Length; i++)
        {
            int id = OptionalCheckBoxIds[i];
            if (CWnd_GetDlgItem((CWnd*)page, id) != null)
            {
                // Example: index 2 (id 3305) uses the control at 1376+256=1632 and the int at
                // 2656+8=2664.
                DDX_Control(pDX, id, (CWnd*)((byte*)page + 1376 + i * 128));
                DDX_Check(pDX, id, (int*)((byte*)page + 2656 + i * 4));
            }
        }
    }

    internal static int CUISettingsPage_OnInitDialog(CUISettingsPage* page)
    {
        CDialog_OnInitDialog((CDialog*)page);
        // Returning 1 leaves initial focus to the framework's default.
        return 1;
    }

    internal static void CUISettingsPage_OnSelChangeSkin(CUISettingsPage* page)
    {
        HWND__* combo = *(HWND__**)((byte*)page + 992 + 32);
        // A negative selection means nothing is chosen, and the stored skin string is kept.
        int selection = SendMessageW(combo, 327u, 0u, 0);
        if (selection >= 0)
        {
            // The item data is a pointer to a skin_and_frame whose start is read as a CString and
            // copied into the string at offset 2696.
            CUISettingsPage.skin_and_frame* skin = (CUISettingsPage.skin_and_frame*)SendMessageW(combo, 336u, (uint)selection, 0);
            CString_Assign((ATL.CString*)((byte*)page + 2696), (ATL.CString*)skin);
        }
    }
}
