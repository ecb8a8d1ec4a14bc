// Plays the host program: opens four pages from their templates, fills what the host fills and
// drives them through the dialog's own messages, printing what each produced.
using System;
using System.Runtime.InteropServices;
using static Module1;

unsafe class Program
{
    /// <summary>
    /// Finds the control with this ID among the children of the page's dialog, whose HWND the page
    /// holds at +32.
    /// </summary>
    static Window Item(byte* page, int id) => Window_Item((CWnd*)page, id);

    /// <summary>
    /// Sends WM_COMMAND (273), or WM_NOTIFY (78) when a header is given. For WM_NOTIFY the routing
    /// takes the ID and code from the header, so wParam goes unused.
    /// </summary>
    static void Send(byte* page, int id, int code, int* header = null) => SendMessageW(*(HWND__**)(page + 32), header == null ? 273u : 78u, (uint)(code << 16 | id), (int)header);

    static ATL.CString* Text(string value)
    {
        // The CString is one pointer to its characters and starts zeroed, so assigning frees
        // nothing; an empty value leaves the pointer null.
        var text = (ATL.CString*)Native_Alloc(4);
        fixed (char* chars = value)
        {
            CString_Assign(text, chars);
        }
        return text;
    }

    static void Main()
    {
        AudialsComponents.AudialsInfo.Instance.HasRadio = AudialsComponents.AudialsInfo.Instance.HasWishes = true;
        // Adds a host module behind this one, whose bitmap table is empty, so bitmap 300 is found
        // in the second module of the chain.
        ResourceModules.Add(new System.Collections.Generic.Dictionary<int, object> { { 300, new byte[4] } });
        Console.WriteLine("host bitmap 300 loaded: " + CBitmap_LoadBitmap((CBitmap*)Native_Alloc(8), 300));

        byte* output = Native_Alloc(1024), device = Native_Alloc(16);
        CDialog_Create((CWnd*)output, "COutputAndMOPage");
        // The config's output path is its first field, so a CString pointer is passed as the
        // config.
        COutputAndMOPage_InitFromConfig((COutputAndMOPage*)output, (CConfigData*)Text("/home/user/Music"));
        // Gives the page's device array at +712 one zeroed 8-byte element; -1 keeps its grow-by
        // unchanged.
        DeviceUIInfoArray_SetSize((DeviceUIInfoArray*)(output + 712), 1, -1);
        *(ATL.CString**)(device + 12) = *(ATL.CString**)Text("speakers");
        **(byte***)(output + 716) = device;
        Item(output, 3262).Rows.Add(new Row { Text = "Speakers" });
        // An NMHDR with hwndFrom 0, idFrom 3262 and code -101 (LVN_ITEMCHANGED), which the page's
        // map routes to COutputAndMOPage_OnOutputSelected.
        int* header = stackalloc int[] { 0, 3262, -101 };
        Send(output, 3262, 0, header);
        Console.WriteLine("output path: " + Item(output, 3205).Text + ", settings button enabled: " + Item(output, 3257).Enabled);
        COutputAndMOPage_SelectOutputDevice((COutputAndMOPage*)output, Text("speakers"));
        Send(output, 3262, 0, header);
        Console.WriteLine("speakers selected, settings button enabled: " + Item(output, 3257).Enabled);

        byte* plugins = Native_Alloc(2048);
        CDialog_Create((CWnd*)plugins, "CPluginsPage");
        // The checks follow name length: first and third (five letters) are checked, second is
        // not.
        foreach (string name in new[] { "first", "second", "third" }) Item(plugins, 3160).Rows.Add(new Row { Text = name, Check = name.Length % 2 });
        Item(plugins, 3160).Sel = 2;
        Send(plugins, 3160, 1);
        // Buttons 3164 and 3163 map to CPluginsPage_OnMoveUp and CPluginsPage_OnInvertSecondList.
        Send(plugins, 3164, 0);
        Send(plugins, 3163, 0);
        Console.Write("plugins after move up and invert:");
        Item(plugins, 3160).Rows.ForEach(row => Console.Write(" " + row.Text + "=" + row.Check));
        // The warning's pointer starts null and reads back as empty unless validation sets it.
        var warning = Text("");
        Console.WriteLine("; refused: " + CPluginsPage_ValidateAllInput((CPluginsPage*)plugins, warning) + " " + CString_Text(warning));

        var manager = new AudialsComponents.KernelManager();
        AudialsComponents.AudialsGUICallbacks.Action_ShowWishlistSettingsDialogFromOptions = kernelManager => ManagedConfig.PostProcessingConfig.Instance.DownloadOneResultPerPlugin = true;
        byte* radio = Native_Alloc(1024);
        *(IntPtr*)(radio + 184) = GCHandle.ToIntPtr(GCHandle.Alloc(manager));
        CDialog_Create((CWnd*)radio, "CRadioAndWishPage");
        Console.WriteLine("clear results enabled: " + Item(radio, 3302).Enabled);
        Send(radio, 3044, 0);
        Send(radio, 3296, 0);
        Console.WriteLine("after wishlist settings, one result per plugin: " + Item(radio, 3326).Check + ", clear results enabled: " + Item(radio, 3302).Enabled + ", restrictions shown: " + manager.Kernel.RadioStationsRestrictionsShown);

        byte* settings = Native_Alloc(4096);
        CDialog_Create((CWnd*)settings, "CUISettingsPage");
        // The row's item data is the address of a CString holding the skin name, cut to 32 bits as
        // on the layouts here.
        Item(settings, 3030).Rows.Add(new Row { Text = "Dark", Data = (uint)Text("Dark") });
        Item(settings, 3030).Sel = 0;
        Send(settings, 3030, 1);
        Console.WriteLine("skin chosen: " + CString_Text((ATL.CString*)(settings + 2696)));
    }
}
