// The editor's side uses XeTEditWrapper as an XPS editor does. The pipeline's side below is a
// stand-in for the driver's native EAP filter in the Windows print filter pipeline: it only
// calls the editor through the XeTEAPFilter handle, one fixed page URI at a time.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using XeTEditorController;

// The editor: a URI given with a leading '!' is a page the editor deleted.
XeTEditWrapper wrapper = new XeTEditWrapper();
wrapper.FixedPageRequired += (sender, e) =>
{
    FixedPageRequiredEventArgs page = (FixedPageRequiredEventArgs)e;
    // A page is needed unless args hold its URI with a leading '!'. The pipeline strips that '!',
    // so the bare URI reaches this handler.
    page.IsNecessary = Array.IndexOf(args, "!" + page.Target) < 0;
    Console.WriteLine("FixedPageRequired {0}: {1}", page.Target, page.IsNecessary);
};
wrapper.PrintTicketRequired += (sender, e) =>
{
    PrintTicketRequiredEventArgs ticket = (PrintTicketRequiredEventArgs)e;
    Console.WriteLine("PrintTicketRequired {0}", ticket.Target);
    byte[] xml = Encoding.UTF8.GetBytes("<psf:PrintTicket xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" version=\"1\"><!-- " + ticket.Target + " --></psf:PrintTicket>");
    ticket.WriteStream.Write(xml, 0, xml.Length);
};
wrapper.FixedPageCreated += (sender, e) =>
{
    FixedPageCreatedEventArgs page = (FixedPageCreatedEventArgs)e;
    Console.WriteLine("FixedPageCreated {0}: {1}", page.PageCount, page.Target);
};

// The stand-in pipeline.
XeTEAPFilter filter = Marshal.PtrToStructure<XeTEAPFilter>(wrapper.CreateEAPFilter());
IsFPNecessaryCallback isFPNecessary = Marshal.GetDelegateForFunctionPointer<IsFPNecessaryCallback>(filter.IsFPNecessary);
GetPTCallback getPT = Marshal.GetDelegateForFunctionPointer<GetPTCallback>(filter.GetPT);
ProgressFPCallback progressFP = Marshal.GetDelegateForFunctionPointer<ProgressFPCallback>(filter.ProgressFP);
int pageCount = 0;
foreach (string arg in args)
{
    // Every URI is asked about, including deleted ones, so the pipeline sees the editor's false
    // answer.
    string uri = arg.TrimStart('!');
    if (isFPNecessary(uri))
    {
        int size;
        // Decoding is bounded by size. The block came from Marshal.AllocHGlobal, so FreeHGlobal is
        // the matching release.
        IntPtr printTicket = getPT(uri, out size);
        Console.WriteLine("pipeline got the print ticket of {0}: {1}", uri, Marshal.PtrToStringUTF8(printTicket, size));
        Marshal.FreeHGlobal(printTicket);
        // Only needed pages are counted: with args a, !b, c the pipeline reports 1 for a and 2 for
        // c.
        progressFP(++pageCount, uri);
    }
}
wrapper.Dispose();
