/*
 * Exercises the Module1 functions on raw memory blocks from Native_Alloc, reading and writing
 * fields at fixed byte offsets and checking the results with xUnit. The helpers build a dialog of
 * a given class in a block, fetch its controls by id as managed Window objects, add list rows and
 * send command messages. Most tests create a page, drive it with Command or SendMessageW, and then
 * inspect control state through Item. Some tests change shared static state (AudialsInfo.Instance,
 * config singletons, ResourceModules, ExitFunctions, MessageMaps), so a value one test sets can
 * still be there in a later test. Pointers are cast to int throughout, which only round-trips in a
 * 32-bit process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using AudialsComponents;
using Xunit;
using static Module1;

public unsafe class ModuleTests
{
    /// <summary>
    /// Empty implementation, used only as a managed object whose identity the root tests check.
    /// </summary>
    class OptionsDialog : ManagedInterfaces.IAudialsOptionsDialog { }

    /// <summary>
    /// Allocates 4096 bytes and creates the named dialog inside them; the field offsets the tests
    /// read later reach up to about 2700, so they stay within this block.
    /// </summary>
    static byte* Page(string className)
    {
        byte* page = Native_Alloc(4096);
        CDialog_Create((CWnd*)page, className);
        return page;
    }

    static Window Item(byte* dialog, int id) => Window_Item((CWnd*)dialog, id);

    /// <summary>
    /// Each value becomes one row whose Text is "row" plus the value and whose Data is the value,
    /// added in argument order; a later test checks that text and data move together.
    /// </summary>
    static void AddRows(byte* dialog, int id, params uint[] data)
    {
        foreach (uint value in data) Item(dialog, id).Rows.Add(new Row { Text = "row" + value, Data = value });
    }

    /// <summary>
    /// Reads the window handle stored at dialog offset 32 and sends message 273, with the
    /// notification code packed into the high 16 bits and the control id into the low 16. For
    /// example, Command(page, 3160, 1) sends 65536 + 3160 = 68696.
    /// </summary>
    static int Command(byte* dialog, int id, int code) => SendMessageW(*(HWND__**)(dialog + 32), 273, (uint)(code << 16 | id), 0);

    /// <summary>
    /// Allocates a four-byte string slot; tests also pass it as a config block whose first word is
    /// a string, or copy its first word into another structure's string field.
    /// </summary>
    static ATL.CString* Text(string value)
    {
        var text = (ATL.CString*)Native_Alloc(4);
        CString_Set(text, value);
        return text;
    }

    [Fact]
    public void RootsHoldTheManagedObject()
    {
        // The int-sized pointer casts in these tests depend on this.
        Assert.Equal(4, IntPtr.Size);
        // 32 bytes cover the root and also byte 28, which is later read as the dialog state flag.
        var root = (OptionsDialogRoot*)Native_Alloc(32);
        var dialog = new OptionsDialog();
        OptionsDialogRoot_Assign(OptionsDialogRoot_Construct(root), dialog);
        Assert.Same(dialog, OptionsDialogRoot_Get(root));
        Assert.Same(dialog, OptionsDialogRoot_GetTarget(root));
        OptionsDialogRoot_Destroy(root);
        // Destroying the root is expected to leave its first word zero.
        Assert.Equal(0, *(int*)root);
        // Reuses the same memory as a plain ManagedObjectRoot, to check that constructing and then
        // destroying it also ends with a zero first word.
        ManagedObjectRoot_Destroy(ManagedObjectRoot_Construct((ManagedObjectRoot*)root));
        Assert.Equal(0, *(int*)root);
        // Reinterprets the block as a dialog; the flag follows byte 28 alone.
        Assert.False(COptionsDlg_GetStateFlag((COptionsDlg*)root));
        *((byte*)root + 28) = 1;
        Assert.True(COptionsDlg_GetStateFlag((COptionsDlg*)root));
    }

    [Fact]
    public void ArraysStoredToAnArchiveLoadBack()
    {
        // In the archive, the int at offset 24 selects the direction: 0 while storing, 1 for
        // loading. In both arrays the data pointer is at offset 4 and the count at offset 8; page
        // elements are 4 bytes and device elements 8.
        byte* archive = Native_Alloc(28), pages = Native_Alloc(20), devices = Native_Alloc(20);
        OptionsPageArray_SetSize((OptionsPageArray*)pages, 3, -1);
        DeviceUIInfoArray_SetSize((DeviceUIInfoArray*)devices, 1, -1);
        (*(int**)(pages + 4))[2] = 12;
        **(long**)(devices + 4) = 13;
        OptionsPageArray_Serialize((OptionsPageArray*)pages, (CArchive*)archive);
        DeviceUIInfoArray_Serialize((DeviceUIInfoArray*)devices, (CArchive*)archive);
        *(int*)(archive + 24) = 1;
        // Loading into fresh blocks proves that the values come from the archive; pages are read
        // before devices, in the same order they were written.
        OptionsPageArray_Serialize((OptionsPageArray*)(pages = Native_Alloc(20)), (CArchive*)archive);
        DeviceUIInfoArray_Serialize((DeviceUIInfoArray*)(devices = Native_Alloc(20)), (CArchive*)archive);
        Assert.Equal(3, *(int*)(pages + 8));
        Assert.Equal(12, (*(int**)(pages + 4))[2]);
        Assert.Equal(13L, **(long**)(devices + 4));
    }

    [Fact]
    public void SerializeElementsRejectANullBufferAndAShortRead()
    {
        var archive = (CArchive*)Native_Alloc(28);
        byte* buffer = Native_Alloc(8);
        // A null buffer with a count of 1 throws for every element type, while a null buffer with
        // a count of 0 is accepted at the end of the test.
        Assert.Throws<ArgumentException>(() => OptionsPageArray_SerializeElements(archive, null, 1));
        Assert.Throws<ArgumentException>(() => DeviceUIInfoArray_SerializeElements(archive, null, 1));
        Assert.Throws<ArgumentException>(() => IntArray_SerializeElements(archive, null, 1));
        IntArray_SerializeElements(archive, (int*)buffer, 1);
        *((int*)archive + 6) = 1;
        Assert.Equal(3, Assert.Throws<IOException>(() => DeviceUIInfoArray_SerializeElements(archive, (boost.DeviceUIInfoPtr*)buffer, 1)).HResult);
        Assert.Equal(3, Assert.Throws<IOException>(() => OptionsPageArray_SerializeElements(archive, (COptionsPage**)buffer, 1)).HResult);
        IntArray_SerializeElements(archive, null, 0);
    }

    [Fact]
    public void OutputPageShowsThePathAndSelectsDevices()
    {
        // The device array sits at page offset 712 and the list control at 736; InitFromConfig
        // takes the path from the start of the config and shows it in control 3205.
        byte* page = Page("COutputAndMOPage"), devices = page + 712, device = Native_Alloc(16);
        COutputAndMOPage_InitFromConfig((COutputAndMOPage*)page, (CConfigData*)Text("C:\\Music"));
        Assert.Equal("C:\\Music", Item(page, 3205).Text);
        // The device record keeps its name string at offset 12 and is stored as element 1 of the
        // two-element array; the list row below has data 1.
        DeviceUIInfoArray_SetSize((DeviceUIInfoArray*)devices, 2, -1);
        *(ATL.CString**)(device + 12) = *(ATL.CString**)Text("A");
        *(byte**)(*(byte**)(devices + 4) + 8) = device;
        AddRows(page, 3262, 1);
        Assert.False(COutputAndMOPage_SelectOutputDevice((COutputAndMOPage*)page, Text("Z")));
        Assert.True(COutputAndMOPage_SelectOutputDevice((COutputAndMOPage*)page, Text("A")));
        // A three-int notification header whose second int is the control id and whose third is
        // the notification code; it is sent as message 78.
        int* header = stackalloc int[] { 0, 3262, -101 };
        SendMessageW(*(HWND__**)(page + 32), 78, 3262, (int)header);
        Assert.True(Item(page, 3257).Enabled);
        // Clearing state bit 2 of row 0 makes the same notification disable control 3257 again.
        CListCtrl_SetItemState((CListCtrl*)(page + 736), 0, 0, 2);
        SendMessageW(*(HWND__**)(page + 32), 78, 3262, (int)header);
        Assert.False(Item(page, 3257).Enabled);
        header[2] = -3;
        Assert.Equal(0, SendMessageW(*(HWND__**)(page + 32), 78, 3262, (int)header));
        // The new row carries data 2, beyond the two-element device array, and the selection call
        // then throws.
        AddRows(page, 3262, 2);
        Assert.Throws<ArgumentException>(() => COutputAndMOPage_SelectOutputDevice((COutputAndMOPage*)page, Text("Z")));
    }

    [Fact]
    public void DeviceInfoAndSharedPointersReleaseWhatTheyHold()
    {
        byte* info = Native_Alloc(12);
        // Byte 1 is set to 5 so the test can see Construct clear it; Construct also sets byte 8 to
        // 1, and the name string lives at offset 4.
        info[1] = 5;
        DeviceUIInfo_Construct((COutputAndMOPage.DeviceUIInfo*)info);
        Assert.True(info[1] == 0 && info[8] == 1);
        *(ATL.CString**)(info + 4) = *(ATL.CString**)Text("device");
        DeviceUIInfo_Destruct((COutputAndMOPage.DeviceUIInfo*)info);
        Assert.Equal(0, *(int*)(info + 4));
        *(ATL.CString**)(info + 4) = *(ATL.CString**)Text("folder");
        // The same memory is reused to check that this destructor also zeroes offset 4.
        CBrowseFolderWithEditDlg_Destruct((CBrowseFolderWithEditDlg*)info);
        Assert.Equal(0, *(int*)(info + 4));
        // The count block's second int starts at 6, and each of the five Destroy calls below
        // lowers it by one, leaving 1; the pointer's second word points to the count block.
        int* counter = stackalloc int[] { 0, 6, 1 };
        int* pointer = stackalloc int[] { 0, (int)counter };
        OutputDeviceSharedPtr_Destroy((boost.OutputDeviceSharedPtr*)pointer);
        PluginSharedPtr_Destroy((boost.PluginSharedPtr*)pointer);
        PluginInfoSharedPtr_Destroy((boost.PluginInfoSharedPtr*)pointer);
        PluginDirSharedPtr_Destroy((boost.PluginDirSharedPtr*)pointer);
        PluginStateSharedPtr_Destroy((boost.PluginStateSharedPtr*)pointer);
        Assert.Equal(1, counter[1]);
        // With a null count pointer, Destroy must return without touching any count.
        pointer[1] = 0;
        OutputDeviceSharedPtr_Destroy((boost.OutputDeviceSharedPtr*)pointer);
    }

    [Fact]
    public void PluginsPageStoresInvertsAndMovesChecks()
    {
        byte* page = Page("CPluginsPage"), map = Native_Alloc(4);
        AddRows(page, 3159, 11);
        AddRows(page, 3160, 21, 22, 23);
        Window first = Item(page, 3159), second = Item(page, 3160);
        // After these two commands, row 0 of list 3159 ends up checked; clearing row 0 of list
        // 3160 by hand makes 21 store false while 22 stores true.
        Command(page, 3161, 0);
        Command(page, 3163, 0);
        second.Rows[0].Check = 0;
        CPluginsPage_StoreCheckStates((CPluginsPage*)page, (CCheckListBox*)(page + 504), (SearchPluginsMap*)map);
        Assert.True(first.Rows[0].Check == 1 && *SearchPluginsMap_At((SearchPluginsMap*)map, 22) && !*SearchPluginsMap_At((SearchPluginsMap*)map, 21));
        first.Sel = 0;
        second.Sel = 2;
        // A selection-change code on list 3160 clears the selection in list 3159 and switches
        // which move buttons are enabled.
        Command(page, 3160, 1);
        Assert.True(first.Sel == -1 && Item(page, 3164).Enabled && Item(page, 3167).Enabled && !Item(page, 3162).Enabled);
        // Together the two commands move the selected last row (data 23) up one place, taking its
        // text and check with it, and the selection follows it to index 1.
        Command(page, 3167, 0);
        Command(page, 3164, 0);
        Assert.Equal(new uint[] { 21, 23, 22 }, second.Rows.ConvertAll(row => row.Data));
        Assert.Equal("row23", second.Rows[1].Text);
        Assert.True(second.Sel == 1 && second.Rows[1].Check == 1);
        // At the top row, command 3164 leaves the order unchanged.
        second.Sel = 0;
        Command(page, 3164, 0);
        Assert.Equal(21u, second.Rows[0].Data);
    }

    [Fact]
    public void PluginsPageValidatesAndReadsTheSelectedDll()
    {
        byte* page = Page("CPluginsPage");
        var message = Text("");
        uint id = 0;
        // With no rows, validation passes and fills the message with the text stored under
        // resource id 5017.
        Assert.True(CPluginsPage_ValidateAllInput((CPluginsPage*)page, message));
        Assert.Contains("5017 \"" + CString_Text(message) + "\"", ModuleResources);
        Assert.False(CPluginsPage_GetActualDllUiId((CPluginsPage*)page, &id));
        AddRows(page, 3332, 7, 8);
        // Row 1's state 0x2002 marks it as the row whose data, 8, is read back as the DLL id.
        Item(page, 3332).Rows[1].State = 0x2002;
        Assert.False(CPluginsPage_ValidateAllInput((CPluginsPage*)page, message));
        Assert.True(CPluginsPage_GetActualDllUiId((CPluginsPage*)page, &id));
        Assert.Equal(8u, id);
    }

    [Fact]
    public void PluginStateVectorPushesCopiesEvenOfItsOwnElements()
    {
        // The 12-byte vector holds begin, end and capacity pointers; each element is 16 bytes,
        // which the test sees as two longs.
        var vector = (std.PluginStateUpdaterVector*)Native_Alloc(12);
        long* element = stackalloc long[] { 0, 6 };
        for (; element[0] < 3; element[0]++) PluginStateUpdaterVector_PushBack(vector, (CPluginStateUpdater*)element);
        // Pushes element 1 of the vector itself; the assertions show the copy keeps its value 1
        // even if the push reallocates.
        PluginStateUpdaterVector_PushBack(vector, (CPluginStateUpdater*)(*(byte**)vector + 16));
        int end = 0;
        PluginStateUpdaterVector_End(vector, (std.PluginStateUpdaterIterator*)&end);
        long* items = *(long**)vector;
        Assert.Equal(new long[] { 2, 1, 6 }, new[] { items[4], items[6], items[7] });
        // The end iterator lies four elements (eight longs) past the start.
        Assert.Equal((int)(items + 8), end);
        PluginStateUpdaterVector_Destroy(vector);
    }

    [Fact]
    public void PluginInfoDialogBindsItsControls()
    {
        byte* dialog = Page("CPluginInfoDlg");
        // Fields at offsets 864 and 368 are bound to controls 1 and 1026; the message map lookup
        // ignores its argument, and the base class record's first word is the name "CDialog".
        Assert.Equal(1, Window_Of(dialog + 864).Id);
        Assert.Equal(1026, Window_Of(dialog + 368).Id);
        Assert.True(CPluginInfoDlg_GetMessageMap(null) == CPluginInfoDlg_GetThisMessageMap());
        Assert.Equal("CDialog", Marshal.PtrToStringAnsi(*(IntPtr*)CPluginInfoDlg_GetBaseClass()));
        Assert.True(CWnd_GetDlgItem((CWnd*)dialog, 3205) == null);
    }

    [Fact]
    public void RadioAndWishPageCallsTheHostAndClearsResults()
    {
        var manager = new KernelManager();
        AudialsInfo.Instance.HasRadio = AudialsInfo.Instance.HasWishes = true;
        // The callback records whether it was handed the kernel manager created above.
        AudialsGUICallbacks.Action_ShowWishlistSettingsDialogFromOptions = shown => ManagedConfig.PostProcessingConfig.Instance.DownloadOneResultPerPlugin = shown == manager;
        byte* page = Page("CRadioAndWishPage"), config = Native_Alloc(8);
        *(IntPtr*)(page + 184) = GCHandle.ToIntPtr(GCHandle.Alloc(manager));
        Assert.False(Item(page, 3302).Enabled);
        // Byte 4 of the config drives checkbox 3326.
        config[4] = 1;
        CRadioAndWishPage_InitFromConfig((CRadioAndWishPage*)page, (CConfigData*)config);
        Assert.Equal(1, Item(page, 3326).Check);
        *(int*)(page + 576) = 0;
        Command(page, 3044, 0);
        Assert.True(Item(page, 3326).Check == 1 && Item(page, 3302).Enabled);
        Command(page, 3296, 0);
        Command(page, 3034, 0);
        Assert.True(manager.Kernel.RadioStationsRestrictionsShown == 1 && manager.Kernel.FilterSettingsAdvancedShown == 1);
        var filter = AudialsComponents.Wishes.ClipIdFilter.Instance;
        filter.DefaultFormatClipIds.Add("a");
        filter.OtherFormatClipIds.Add("b");
        // When the media format type is 1, command 3302 clears only the other-format clip ids;
        // when it is 0, it clears the default-format ids.
        ManagedConfig.WishlistJobSettingsConfig.Instance.MediaFormatType = 1;
        Command(page, 3302, 0);
        Assert.True(filter.DefaultFormatClipIds.Count == 1 && filter.OtherFormatClipIds.Count == 0);
        ManagedConfig.WishlistJobSettingsConfig.Instance.MediaFormatType = 0;
        Command(page, 3302, 0);
        Assert.Empty(filter.DefaultFormatClipIds);
    }

    [Fact]
    public void RadioAndWishPageWithoutRadioOrWishes()
    {
        AudialsInfo.Instance.HasRadio = AudialsInfo.Instance.HasWishes = false;
        // Allocated by hand so the field at offset 576 can be set before the dialog is created.
        byte* page = Native_Alloc(1024);
        *(int*)(page + 576) = 1;
        CDialog_Create((CWnd*)page, "CRadioAndWishPage");
        Assert.DoesNotContain(new[] { 3296, 3297, 3298, 3299 }, id => Item(page, id).Visible);
        Assert.DoesNotContain(new[] { 3044, 3303, 3302, 3293 }, id => Item(page, id).Enabled);
    }

    [Fact]
    public void UISettingsPageBindsOptionalChecksAndCopiesTheSkin()
    {
        byte* page = Page("CUISettingsPage");
        Assert.Equal(3030, Window_Of(page + 992).Id);
        // Checking 3310 and then calling UpdateData(1) writes 1 into the seventh int of the block
        // at offset 2656.
        Assert.Equal(0, *(int*)(page + 1376 + 128 + 32));
        Item(page, 3310).Check = 1;
        CWnd_UpdateData((CWnd*)page, 1);
        Assert.Equal(1, *(int*)(page + 2656 + 6 * 4));
        // The row's data is the pointer to the string "Dark"; a selection change with nothing
        // selected leaves the skin string at 2696 empty, and selecting row 0 copies "Dark" into
        // it.
        AddRows(page, 3030, (uint)Text("Dark"));
        Command(page, 3030, 1);
        Assert.Equal("", CString_Text((ATL.CString*)(page + 2696)));
        Item(page, 3030).Sel = 0;
        Command(page, 3030, 1);
        Assert.Equal("Dark", CString_Text((ATL.CString*)(page + 2696)));
    }

    [Fact]
    public void HelpersCompareGrowIterateLoadAndRelease()
    {
        char* name = stackalloc char[] { 'a', '\0' };
        char** element = &name;
        // Returns 1 when the strings are equal and 0 otherwise; a null on either side throws.
        Assert.Equal(1, CompareStringElements(Text("a"), element));
        Assert.Equal(0, CompareStringElements(Text("b"), element));
        Assert.Throws<ArgumentException>(() => CompareStringElements(null, element));
        Assert.Throws<ArgumentException>(() => CompareStringElements(Text("a"), null));
        var strings = (StringArray*)Native_Alloc(20);
        StringArray_SetSize(strings, 3, -1);
        // Index 5 in a three-element array grows the count to 6; elements are 4 bytes wide, so
        // index 5 sits at data offset 20.
        StringArray_SetAtGrow(strings, 5, Text("five"));
        Assert.Equal(6, *((int*)strings + 2));
        Assert.Equal("five", CString_Text((ATL.CString*)(*((int*)strings + 1) + 20)));
        Assert.Throws<ArgumentException>(() => StringArray_SetAtGrow(strings, -1, Text("")));
        byte* page = Page("COutputAndMOPage");
        AddRows(page, 3262, 0, 2, 2);
        Item(page, 3262).Rows.ForEach(row => row.State = row.Data);
        // The position holds the next index plus one: 2 yields item 1, then item 2, and after that
        // it becomes 0.
        int position = 2;
        Assert.Equal(1, CListCtrl_GetNextSelectedItem((CListCtrl*)(page + 736), (__POSITION**)&position));
        Assert.Equal(2, CListCtrl_GetNextSelectedItem((CListCtrl*)(page + 736), (__POSITION**)&position));
        Assert.Equal(0, position);
        byte* bitmap = Native_Alloc(8);
        // Resource 200 fails to load until a resource module that contains it is added.
        Assert.Equal(0, CBitmap_LoadBitmap((CBitmap*)bitmap, 200));
        ResourceModules.Add(new System.Collections.Generic.Dictionary<int, object> { { 200, new byte[4] } });
        Assert.Equal(1, CBitmap_LoadBitmap((CBitmap*)bitmap, 200));
        int* vtable = stackalloc int[] { (int)(delegate*<boost.detail.ConverterCountedImpl*, void>)&ConverterCountedImpl_Dispose };
        // A fake counted block: vtable, use count 1, weak count 2, and the held object. Release
        // takes the use count to zero, disposes the object and lowers the weak count to 1.
        int* counter = stackalloc int[] { (int)vtable, 1, 2, (int)Native_Alloc(4) };
        SharedCount_Release((int)counter);
        Assert.Equal(1, counter[2]);
        Assert.True(ConverterCountedImpl_GetDeleter(null, null) == null && ConverterCountedImpl_GetUntypedDeleter(null) == null);
        CheckedDeleteConverter((INativeToManagedConverter*)Native_Alloc(4));
    }

    [Fact]
    public void MessageMapsAreFreedAtExit()
    {
        // Fetching the message map registers exactly one exit function, and running it zeroes
        // every entry in MessageMaps.
        COptionsPage_GetThisMessageMap();
        ((delegate*<void>)Assert.Single(ExitFunctions))();
        Assert.All(MessageMaps, map => Assert.Equal(IntPtr.Zero, map));
    }
}
