// Stand-in for Win32 windows and the MFC CWnd/CDialog/DDX layer that the pages run on: a managed
// table of windows behind small HWND values, dialogs built from the DIALOGEX templates of
// src/Module1.rc, and WM_COMMAND/WM_NOTIFY routed through the pages' message maps.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

internal struct CWnd { }
internal struct CDialog { }
internal struct CPropertyPage { }
internal struct CListCtrl { }
internal struct CCheckListBox { }
internal struct CDataExchange { }
internal struct HWND__ { }
internal struct tagNMHDR { }

internal unsafe partial class Module1
{
    internal class Window
    {
        public int Id, Parent, Check, Sel = -1;
        public bool Enabled = true, Visible = true;
        public string Text = "";
        public List<Row> Rows = new List<Row>();
        // Dialogs only: the page object and its DoDataExchange and GetMessageMap. Cwnd is the
        // window's temporary CWnd, as MFC hands out for GetDlgItem.
        public IntPtr Page, DoDataExchange, GetMessageMap, Cwnd;
    }

    internal class Row
    {
        public string Text = "";
        public uint Data, State;
        public int Check;
    }

    // HWND n is Windows[n - 1], so a null HWND is no window.
    internal static readonly List<Window> Windows = new List<Window>();

    internal static Window Window_Get(HWND__* hwnd)
    {
        return Windows[(int)hwnd - 1];
    }

    internal static Window Window_Of(void* wnd)
    {
        return Windows[*(int*)((byte*)wnd + 32) - 1];
    }

    internal static int Window_Child(CWnd* parent, int id)
    {
        int hwnd = *(int*)((byte*)parent + 32);
        return Windows.FindIndex(w => w.Parent == hwnd && w.Id == id) + 1;
    }

    internal static Window Window_Item(CWnd* dialog, int id)
    {
        return Windows[Window_Child(dialog, id) - 1];
    }

    private static IntPtr Method_Address(string name)
    {
        MethodInfo method = typeof(Module1).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
        return method == null ? IntPtr.Zero : method.MethodHandle.GetFunctionPointer();
    }

    // Creates the dialog of a page or dialog class from the template of that name, records its
    // ClassName_DoDataExchange, _GetMessageMap and _OnInitDialog (by name: there are no vtables
    // here) and runs OnInitDialog, as WM_INITDIALOG would. Returns what OnInitDialog returns.
    internal static int CDialog_Create(CWnd* dialog, string className)
    {
        Windows.Add(new Window { Page = (IntPtr)dialog, DoDataExchange = Method_Address(className + "_DoDataExchange"), GetMessageMap = Method_Address(className + "_GetMessageMap") });
        int hwnd = Windows.Count;
        *(int*)((byte*)dialog + 32) = hwnd;
        int start = ModuleResources.IndexOf(className + " DIALOGEX");
        string body = ModuleResources.Substring(start, ModuleResources.IndexOf("\nEND", start) - start);
        foreach (Match control in Regex.Matches(body, "CONTROL\\s+\"([^\"]*)\",\\s*(\\d+)"))
        {
            Windows.Add(new Window { Parent = hwnd, Text = control.Groups[1].Value, Id = int.Parse(control.Groups[2].Value) });
        }
        IntPtr onInitDialog = Method_Address(className + "_OnInitDialog");
        return ((delegate*<CWnd*, int>)(onInitDialog == IntPtr.Zero ? Method_Address("CDialog_OnInitDialog") : onInitDialog))(dialog);
    }

    internal static int CDialog_OnInitDialog(CDialog* dialog)
    {
        CWnd_UpdateData((CWnd*)dialog, 0);
        return 1;
    }

    internal static int CWnd_UpdateData(CWnd* wnd, int saveAndValidate)
    {
        // CDataExchange: save flag +0, dialog +4.
        int* exchange = stackalloc int[2];
        exchange[0] = saveAndValidate;
        exchange[1] = (int)wnd;
        ((delegate*<CWnd*, CDataExchange*, void>)Window_Of(wnd).DoDataExchange)(wnd, (CDataExchange*)exchange);
        return 1;
    }

    internal static CWnd* CWnd_GetDlgItem(CWnd* parent, int id)
    {
        int child = Window_Child(parent, id);
        if (child == 0)
        {
            return null;
        }
        Window window = Windows[child - 1];
        if (window.Cwnd == IntPtr.Zero)
        {
            window.Cwnd = (IntPtr)Native_Alloc(36);
            *(int*)((byte*)window.Cwnd + 32) = child;
        }
        return (CWnd*)window.Cwnd;
    }

    internal static void CWnd_EnableWindow(CWnd* wnd, int enable)
    {
        Window_Of(wnd).Enabled = enable != 0;
    }

    internal static void CWnd_ShowWindow(CWnd* wnd, int showCommand)
    {
        // SW_HIDE is 0; every other command shows.
        Window_Of(wnd).Visible = showCommand != 0;
    }

    internal static void DDX_Control(CDataExchange* pDX, int id, CWnd* control)
    {
        *(int*)((byte*)control + 32) = Window_Child(*(CWnd**)((byte*)pDX + 4), id);
    }

    internal static void DDX_Text(CDataExchange* pDX, int id, ATL.CString* value)
    {
        Window control = Window_Item(*(CWnd**)((byte*)pDX + 4), id);
        if (*(int*)pDX != 0)
        {
            CString_Set(value, control.Text);
        }
        else
        {
            control.Text = CString_Text(value);
        }
    }

    internal static void DDX_Check(CDataExchange* pDX, int id, int* value)
    {
        Window control = Window_Item(*(CWnd**)((byte*)pDX + 4), id);
        if (*(int*)pDX != 0)
        {
            *value = control.Check;
        }
        else
        {
            control.Check = *value;
        }
    }

    internal static uint CListCtrl_GetItemData(CListCtrl* list, int index)
    {
        return Window_Of(list).Rows[index].Data;
    }

    internal static int CListCtrl_SetItemState(CListCtrl* list, int index, uint state, uint mask)
    {
        List<Row> rows = Window_Of(list).Rows;
        if (index < 0 || index >= rows.Count)
        {
            return 0;
        }
        rows[index].State = rows[index].State & ~mask | state & mask;
        return 1;
    }

    internal static int CCheckListBox_GetCheck(CCheckListBox* list, int index)
    {
        return Window_Of(list).Rows[index].Check;
    }

    internal static void CCheckListBox_SetCheck(CCheckListBox* list, int index, int check)
    {
        Window_Of(list).Rows[index].Check = check;
    }

    internal static int SendMessageW(HWND__* hwnd, uint message, uint wParam, int lParam)
    {
        Window window = Window_Get(hwnd);
        List<Row> rows = window.Rows;
        switch (message)
        {
            case 0x111: // WM_COMMAND: control ID in the low word, notification code in the high word
                return Window_Dispatch(window, 0x111, (short)(wParam >> 16), (int)(wParam & 0xFFFF), null);
            case 0x4E: // WM_NOTIFY: NMHDR is hwndFrom +0, idFrom +4, code +8
                return Window_Dispatch(window, 0x4E, ((int*)lParam)[2], ((int*)lParam)[1], (tagNMHDR*)lParam);
            case 0x181: // LB_INSERTSTRING
                rows.Insert((int)wParam, new Row { Text = new string((char*)lParam) });
                return (int)wParam;
            case 0x182: // LB_DELETESTRING
                rows.RemoveAt((int)wParam);
                return rows.Count;
            case 0x186: // LB_SETCURSEL; -1 clears the selection
                window.Sel = (int)wParam;
                return window.Sel;
            case 0x188: // LB_GETCURSEL
            case 0x147: // CB_GETCURSEL
                return window.Sel;
            case 0x189: // LB_GETTEXT into a buffer of LB_GETTEXTLEN + 1 characters
                string text = rows[(int)wParam].Text;
                for (int i = 0; i <= text.Length; i++)
                {
                    ((char*)lParam)[i] = i < text.Length ? text[i] : '\0';
                }
                return text.Length;
            case 0x18A: // LB_GETTEXTLEN
                return rows[(int)wParam].Text.Length;
            case 0x18B: // LB_GETCOUNT
            case 0x1004: // LVM_GETITEMCOUNT
                return rows.Count;
            case 0x199: // LB_GETITEMDATA
            case 0x150: // CB_GETITEMDATA
                return (int)rows[(int)wParam].Data;
            case 0x19A: // LB_SETITEMDATA
                rows[(int)wParam].Data = (uint)lParam;
                return 0;
            case 0x100C: // LVM_GETNEXTITEM: the first row after wParam with every state bit of lParam
                for (int i = (int)wParam + 1; i < rows.Count; i++)
                {
                    if ((rows[i].State & lParam) == lParam)
                    {
                        return i;
                    }
                }
                return -1;
            case 0x102C: // LVM_GETITEMSTATE
                return (int)(rows[(int)wParam].State & (uint)lParam);
        }
        throw new NotSupportedException("message " + message);
    }

    // Walks the dialog's message map, then each base map, and calls the first entry that matches.
    private static int Window_Dispatch(Window dialog, int message, int code, int id, tagNMHDR* header)
    {
        byte* map = (byte*)((delegate*<IntPtr, AFX_MSGMAP*>)dialog.GetMessageMap)(dialog.Page);
        for (; map != null; map = *(int*)map == 0 ? null : (byte*)((delegate*<AFX_MSGMAP*>)*(void**)map)())
        {
            for (int* entry = *(int**)(map + 4); entry[4] != 0; entry += 6)
            {
                if (entry[0] == message && entry[1] == code && entry[2] <= id && id <= entry[3])
                {
                    int result = 0;
                    if (message == 0x111)
                    {
                        ((delegate*<IntPtr, void>)entry[5])(dialog.Page);
                    }
                    else
                    {
                        ((delegate*<IntPtr, tagNMHDR*, int*, void>)entry[5])(dialog.Page, header, &result);
                    }
                    return result;
                }
            }
        }
        return 0;
    }
}
