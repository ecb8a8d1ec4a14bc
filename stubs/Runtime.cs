// Stand-in for the ATL CString, MFC CArchive, CArray and CRuntimeClass, the MFC resource chain and
// exceptions, the STL vector and map, boost's shared counter and the C runtime's delete and
// _atexit_m, on the 32-bit layouts that src/Module1.cs uses. Native memory is the C runtime's heap.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ATL
{
    internal struct CString { }
    internal struct CSimpleString { }
}

internal struct CArchive { }
internal struct CRuntimeClass { }
internal struct AFX_MSGMAP { }
internal struct CBitmap { }
internal struct CGdiObject { }
internal struct __POSITION { }
internal struct type_info { }

internal unsafe partial class Module1
{
    // src/Module1.rc, embedded: the string table and the dialog templates.
    internal static readonly string ModuleResources = new StreamReader(typeof(Module1).Assembly.GetManifestResourceStream("Module1.rc")).ReadToEnd();
    private static readonly IntPtr emptyText = Marshal.StringToHGlobalUni("");
    // CRuntimeClass: the ANSI class name at +0.
    private static readonly IntPtr propertyPageClass = RuntimeClass_New("CPropertyPage");
    private static readonly IntPtr dialogClass = RuntimeClass_New("CDialog");
    // The resource chain, bitmap ID to bitmap: module handle 1 is this module, whose src/Module1.rc
    // names no bitmap; the host adds its own modules behind it.
    internal static readonly List<Dictionary<int, object>> ResourceModules = new List<Dictionary<int, object>> { new Dictionary<int, object>() };

    internal static byte* Native_Alloc(int bytes)
    {
        byte* block = (byte*)Marshal.AllocHGlobal(bytes);
        Native_Clear(block, bytes);
        return block;
    }

    private static void Native_Clear(byte* block, int bytes)
    {
        for (int i = 0; i < bytes; i++)
        {
            block[i] = 0;
        }
    }

    private static byte* Native_Resize(void* block, int bytes)
    {
        return (byte*)(block == null ? Marshal.AllocHGlobal(bytes) : Marshal.ReAllocHGlobal((IntPtr)block, (IntPtr)bytes));
    }

    internal static string CString_Text(ATL.CString* text)
    {
        return *(IntPtr*)text == IntPtr.Zero ? "" : Marshal.PtrToStringUni(*(IntPtr*)text);
    }

    internal static void CString_Set(ATL.CString* text, string value)
    {
        Marshal.FreeHGlobal(*(IntPtr*)text);
        *(IntPtr*)text = value.Length == 0 ? IntPtr.Zero : Marshal.StringToHGlobalUni(value);
    }

    internal static void CString_Construct(ATL.CSimpleString* text)
    {
        *(int*)text = 0;
    }

    internal static void CString_Assign(ATL.CString* text, ATL.CString* source)
    {
        CString_Set(text, CString_Text(source));
    }

    internal static void CString_Assign(ATL.CString* text, char* source)
    {
        CString_Set(text, new string(source));
    }

    internal static void CString_Destruct(ATL.CString* text)
    {
        CString_Set(text, "");
    }

    internal static int CString_Compare(ATL.CString* text, char* other)
    {
        return string.CompareOrdinal(CString_Text(text), new string(other));
    }

    internal static char* CString_GetString(ATL.CSimpleString* text)
    {
        return *(char**)text == null ? (char*)emptyText : *(char**)text;
    }

    internal static int CString_LoadString(ATL.CString* text, uint id)
    {
        Match entry = Regex.Match(ModuleResources, "^\\s*" + id + "\\s+\"(.*)\"", RegexOptions.Multiline);
        CString_Set(text, entry.Groups[1].Value);
        return entry.Success ? 1 : 0;
    }

    // CArchive: buffer +0, length +4, read position +8, flags +24.
    internal static void CArchive_Write(CArchive* archive, void* data, uint count)
    {
        int* fields = (int*)archive;
        fields[0] = (int)Native_Resize((void*)fields[0], fields[1] + (int)count);
        Buffer.MemoryCopy(data, (byte*)fields[0] + fields[1], count, count);
        fields[1] += (int)count;
    }

    internal static uint CArchive_Read(CArchive* archive, void* data, uint count)
    {
        int* fields = (int*)archive;
        uint read = Math.Min(count, (uint)(fields[1] - fields[2]));
        Buffer.MemoryCopy((byte*)fields[0] + fields[2], data, read, read);
        fields[2] += (int)read;
        return read;
    }

    internal static void CArchive_WriteCount(CArchive* archive, uint count)
    {
        CArchive_Write(archive, &count, 4u);
    }

    internal static uint CArchive_ReadCount(CArchive* archive)
    {
        uint count = 0;
        CArchive_Read(archive, &count, 4u);
        return count;
    }

    internal static void AfxThrowInvalidArgException()
    {
        throw new ArgumentException("Invalid argument.");
    }

    // The cause (3 is end of file) travels as the exception's HResult.
    internal static void AfxThrowArchiveException(int cause, int archiveName)
    {
        throw new IOException("Archive exception.", cause);
    }

    // CArray: data +4, size +8, max size +12, grow-by +16; new elements are zeroed.
    private static void CArray_SetSize(void* array, int newSize, int growBy, int elementSize)
    {
        int* fields = (int*)array;
        if (growBy != -1)
        {
            fields[4] = growBy;
        }
        if (newSize > fields[3])
        {
            fields[1] = (int)Native_Resize((void*)fields[1], newSize * elementSize);
            fields[3] = newSize;
        }
        if (newSize > fields[2])
        {
            Native_Clear((byte*)fields[1] + fields[2] * elementSize, (newSize - fields[2]) * elementSize);
        }
        fields[2] = newSize;
    }

    internal static void OptionsPageArray_SetSize(OptionsPageArray* array, int newSize, int growBy)
    {
        CArray_SetSize(array, newSize, growBy, 4);
    }

    internal static void DeviceUIInfoArray_SetSize(DeviceUIInfoArray* array, int newSize, int growBy)
    {
        CArray_SetSize(array, newSize, growBy, 8);
    }

    internal static void StringArray_SetSize(StringArray* array, int newSize, int growBy)
    {
        for (int i = newSize; i < *(int*)((byte*)array + 8); i++)
        {
            CString_Destruct((ATL.CString*)(*(byte**)((byte*)array + 4) + i * 4));
        }
        CArray_SetSize(array, newSize, growBy, 4);
    }

    // std vector of 16-byte elements: first +0, last +4, end +8. Growing moves the elements and
    // frees the old storage; it grows by half, or by what is asked when that is more.
    internal static void PluginStateUpdaterVector_Reserve(std.PluginStateUpdaterVector* vector, uint count)
    {
        byte** fields = (byte**)vector;
        int used = (int)(fields[1] - fields[0]), capacity = (int)(fields[2] - fields[0]);
        if (capacity - used < count * 16)
        {
            int bytes = Math.Max(used + (int)count * 16, capacity + capacity / 32 * 16);
            fields[0] = Native_Resize(fields[0], bytes);
            fields[1] = fields[0] + used;
            fields[2] = fields[0] + bytes;
        }
    }

    internal static void PluginStateUpdaterVector_Tidy(std.PluginStateUpdaterVector* vector)
    {
        Marshal.FreeHGlobal(*(IntPtr*)vector);
        Native_Clear((byte*)vector, 12);
    }

    // The map's nodes are {next, key, value} and never move, so a value's address stays valid.
    internal static bool* SearchPluginsMap_At(SearchPluginsMap* map, uint key)
    {
        for (byte* node = *(byte**)map; node != null; node = *(byte**)node)
        {
            if (*(uint*)(node + 4) == key)
            {
                return (bool*)(node + 8);
            }
        }
        byte* added = Native_Alloc(12);
        *(byte**)added = *(byte**)map;
        *(uint*)(added + 4) = key;
        *(byte**)map = added;
        return (bool*)(added + 8);
    }

    // Counter block: vtable +0 (slot 0 disposes the object), use count +4, weak count +8.
    internal static void SharedCount_Release(int counter)
    {
        int* block = (int*)counter;
        if (--block[1] == 0)
        {
            if (block[0] != 0)
            {
                ((delegate*<int*, void>)*(void**)block[0])(block);
            }
            if (--block[2] == 0)
            {
                Marshal.FreeHGlobal((IntPtr)block);
            }
        }
    }

    internal static void delete(void* block, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)block);
    }

    // Run at process exit, the last registered first.
    internal static readonly List<IntPtr> ExitFunctions = new List<IntPtr>();

    internal static void _atexit_m(delegate*<void> function)
    {
        if (ExitFunctions.Count == 0)
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                for (int i = ExitFunctions.Count - 1; i >= 0; i--)
                {
                    ((delegate*<void>)ExitFunctions[i])();
                }
            };
        }
        ExitFunctions.Add((IntPtr)(void*)function);
    }

    private static IntPtr RuntimeClass_New(string name)
    {
        IntPtr runtimeClass = Marshal.AllocHGlobal(4);
        Marshal.WriteIntPtr(runtimeClass, Marshal.StringToHGlobalAnsi(name));
        return runtimeClass;
    }

    internal static CRuntimeClass* CPropertyPage_GetThisClass()
    {
        return (CRuntimeClass*)propertyPageClass;
    }

    internal static CRuntimeClass* CDialog_GetThisClass()
    {
        return (CRuntimeClass*)dialogClass;
    }

    // The first module in the chain that holds the bitmap, else this module, as MFC falls back.
    internal static void* AfxFindResourceHandle(ushort id, int type)
    {
        return (void*)(Math.Max(ResourceModules.FindIndex(module => module.ContainsKey(id)), 0) + 1);
    }

    // A bitmap handle is a GC handle to the module's bitmap; null when the module lacks it.
    internal static void* LoadBitmapW(void* instance, ushort id)
    {
        return ResourceModules[(int)instance - 1].TryGetValue(id, out object bitmap) ? (void*)GCHandle.ToIntPtr(GCHandle.Alloc(bitmap)) : null;
    }

    // CGdiObject: handle +4.
    internal static int CGdiObject_Attach(CGdiObject* gdiObject, void* handle)
    {
        if (handle == null)
        {
            return 0;
        }
        *(void**)((byte*)gdiObject + 4) = handle;
        return 1;
    }
}
