/*
 * Tests XeTEditWrapper from the pipeline's side. They take the callback table from
 * CreateEAPFilter, turn its pointers back into delegates and call them as the native filter would.
 * Each test then checks that the matching event is raised and that the right result comes back or
 * is freed. Each test makes its own wrapper, so no state is shared between tests.
 */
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
        // Returns the new count, as Release returns the remaining reference count.
        ReleaseFunction release = self => ++releases;
        // A minimal IUnknown: its vtable's third slot is Release.
        IntPtr vtable = Marshal.AllocHGlobal(3 * IntPtr.Size);
        IntPtr unknown = Marshal.AllocHGlobal(IntPtr.Size);
        // Slots 0 and 1 are left unwritten, since only Release is expected to be called.
        Marshal.WriteIntPtr(vtable, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(release));
        Marshal.WriteIntPtr(unknown, vtable);

        XeTEditWrapper wrapper = new XeTEditWrapper();
        wrapper.ReleaseSelnevelHelperPtr(unknown);
        // A zero pointer must be skipped, so the count stays at 1 from the first call.
        wrapper.ReleaseSelnevelHelperPtr(IntPtr.Zero);

        Assert.Equal(1, releases);
        // Keeps the delegate alive until here, because the GC could otherwise collect it while its
        // function pointer still sits in the vtable.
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

    [Fact]
    public void FixedPageRequiredAnswersTheSubscriberElseTrue()
    {
        XeTEditWrapper wrapper = new XeTEditWrapper();
        XeTEAPFilter filter = Marshal.PtrToStructure<XeTEAPFilter>(wrapper.CreateEAPFilter());
        IsFPNecessaryCallback isFPNecessary = Marshal.GetDelegateForFunctionPointer<IsFPNecessaryCallback>(filter.IsFPNecessary);

        // With no subscriber, the answer defaults to true.
        Assert.True(isFPNecessary("/Documents/1/Pages/1.fpage"));
        wrapper.FixedPageRequired += (sender, e) => ((FixedPageRequiredEventArgs)e).IsNecessary = false;
        Assert.False(isFPNecessary("/Documents/1/Pages/1.fpage"));
        wrapper.Dispose();
    }

    [Fact]
    public void PrintTicketRequiredHandsBackWhatTheSubscriberWrote()
    {
        byte[] written = Encoding.UTF8.GetBytes("<psf:PrintTicket version=\"1\"/>");
        PrintTicketRequiredEventArgs raised = null;
        XeTEditWrapper wrapper = new XeTEditWrapper();
        wrapper.PrintTicketRequired += (sender, e) =>
        {
            raised = (PrintTicketRequiredEventArgs)e;
            raised.WriteStream.Write(written, 0, written.Length);
        };
        XeTEAPFilter filter = Marshal.PtrToStructure<XeTEAPFilter>(wrapper.CreateEAPFilter());

        int size;
        // The returned block comes from Marshal.AllocHGlobal and belongs to the caller, hence the
        // FreeHGlobal below.
        IntPtr printTicket = Marshal.GetDelegateForFunctionPointer<GetPTCallback>(filter.GetPT)("/Documents/1/Pages/1.fpage", out size);
        byte[] received = new byte[size];
        Marshal.Copy(printTicket, received, 0, size);
        Marshal.FreeHGlobal(printTicket);

        Assert.Equal(written, received);
        Assert.Equal("/Documents/1/Pages/1.fpage", raised.Target);
        // After GetPT returns, the stream handed to the handler is no longer writable.
        Assert.False(raised.WriteStream.CanWrite);
        wrapper.Dispose();
    }

    [Fact]
    public void FixedPageCreatedBringsCountAndUri()
    {
        FixedPageCreatedEventArgs raised = null;
        XeTEditWrapper wrapper = new XeTEditWrapper();
        wrapper.FixedPageCreated += (sender, e) => raised = (FixedPageCreatedEventArgs)e;
        XeTEAPFilter filter = Marshal.PtrToStructure<XeTEAPFilter>(wrapper.CreateEAPFilter());

        Marshal.GetDelegateForFunctionPointer<ProgressFPCallback>(filter.ProgressFP)(2, "/Documents/1/Pages/3.fpage");

        Assert.Equal(2, raised.PageCount);
        Assert.Equal("/Documents/1/Pages/3.fpage", raised.Target);
        wrapper.Dispose();
        // A second Dispose must not throw.
        wrapper.Dispose();
    }
}
