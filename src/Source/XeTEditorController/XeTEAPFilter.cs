using System;
using System.Runtime.InteropServices;

namespace XeTEditorController
{
    // A fixed page was made; pageCount is the count of pages so far.
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate void ProgressFPCallback(int pageCount, string uri);

    // The print ticket for uri: size bytes from Marshal.AllocHGlobal, which the filter frees.
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate IntPtr GetPTCallback(string uri, out int size);

    // Whether the fixed page at uri is needed.
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate bool IsFPNecessaryCallback(string uri);

    // The native EAP filter's table of the editor's callbacks.
    public struct XeTEAPFilter
    {
        /// <summary>
        /// Field order must match the native table. PtrToStructure reads the fields in declared
        /// order, so reordering them hands each pointer to the wrong delegate.
        /// </summary>
        public IntPtr ProgressFP;
        public IntPtr GetPT;
        public IntPtr IsFPNecessary;
    }

    struct HelperCreator
    {
    }
}
