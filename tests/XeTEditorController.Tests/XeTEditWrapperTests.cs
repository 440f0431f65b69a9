using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using XeTEditorController;

public class XeTEditWrapperTests
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int ReleaseFunction(IntPtr self);

    [Fact]
    public void ReleaseSelnevelHelperPtrReleasesOnceAndPassesOverZero()
    {
        int releases = 0;
        ReleaseFunction release = self => ++releases;
        // A minimal IUnknown: its vtable's third slot is Release.
        IntPtr vtable = Marshal.AllocHGlobal(3 * IntPtr.Size);
        IntPtr unknown = Marshal.AllocHGlobal(IntPtr.Size);
        Marshal.WriteIntPtr(vtable, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(release));
        Marshal.WriteIntPtr(unknown, vtable);

        XeTEditWrapper wrapper = new XeTEditWrapper();
        wrapper.ReleaseSelnevelHelperPtr(unknown);
        wrapper.ReleaseSelnevelHelperPtr(IntPtr.Zero);

        Assert.Equal(1, releases);
        GC.KeepAlive(release);
        Marshal.FreeHGlobal(unknown);
        Marshal.FreeHGlobal(vtable);
    }

    [Fact]
    public void DisposingPrintTicketRequiredEventArgsClosesItsStream()
    {
        MemoryStream stream = new MemoryStream();
        new PrintTicketRequiredEventArgs("/Documents/1/Pages/1.fpage", stream).Dispose();
        Assert.False(stream.CanWrite);
    }
}
