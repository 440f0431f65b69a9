/*
 * Turns a native table of callbacks into managed events. CreateEAPFilter allocates an unmanaged
 * XeTEAPFilter block, fills its three slots with function pointers to OnProgressFP, OnGetPT and
 * OnIsFPNecessary, and returns it for native code to call. Each callback raises FixedPageCreated,
 * PrintTicketRequired or FixedPageRequired. The delegates and the block live in fields of this
 * wrapper, and Dispose frees the block, so native code must stop using the pointers before the
 * wrapper is disposed. The EventArgs classes carry a URI and any reply the handler sets.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace XeTEditorController
{
    public partial class XeTEditWrapper : IDisposable
    {
        public unsafe XeTEditWrapper()
        {
            m_EAPFilter = null;
            m_pHelperCreator = null;
            m_SendPageCount = 0;
        }

        /// <summary>
        /// Status codes 0 to 3 are exposed as instance properties that return fixed values.
        /// </summary>
        public int CH_VALUESET_STATUS_AVAILABLE
        {
            get { return 0; }
        }

        public int CH_VALUESET_STATUS_NOTAVAILABLE
        {
            get { return 1; }
        }

        public int CH_VALUESET_STATUS_NOTSUPPORTED
        {
            get { return 2; }
        }

        public int CH_VALUESET_STATUS_NOTPERMISSION
        {
            get { return 3; }
        }

        /// <summary>
        /// Drops one COM reference; IntPtr.Zero is skipped, so passing an empty pointer does
        /// nothing.
        /// </summary>
        public void ReleaseSelnevelHelperPtr(IntPtr pSelnevelHelperPtr)
        {
            if (pSelnevelHelperPtr != IntPtr.Zero)
            {
                Marshal.Release(pSelnevelHelperPtr);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNative();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the callback block and sets the field to null, so a second Dispose does nothing.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            if (m_EAPFilter != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_EAPFilter);
                m_EAPFilter = null;
            }
        }

        /// <summary>
        /// The wrapper keeps ownership of the returned block and frees it in ReleaseNative, so the
        /// caller must not free it.
        /// </summary>
        public unsafe IntPtr CreateEAPFilter()
        {
            // The delegates are kept in fields so the garbage collector cannot collect them while
            // native code still holds function pointers made from them.
            m_PageCountCallback = new ProgressFPCallback(OnProgressFP);
            m_GetPTCallback = new GetPTCallback(OnGetPT);
            m_IsFPNecessaryCallback = new IsFPNecessaryCallback(OnIsFPNecessary);
            m_EAPFilter = (XeTEAPFilter*)Marshal.AllocHGlobal(sizeof(XeTEAPFilter));
            m_EAPFilter->ProgressFP = Marshal.GetFunctionPointerForDelegate(m_PageCountCallback);
            m_EAPFilter->GetPT = Marshal.GetFunctionPointerForDelegate(m_GetPTCallback);
            m_EAPFilter->IsFPNecessary = Marshal.GetFunctionPointerForDelegate(m_IsFPNecessaryCallback);
            return (IntPtr)m_EAPFilter;
        }

        private void OnProgressFP(int pageCount, string uri)
        {
            if (FixedPageCreated != null)
            {
                FixedPageCreated(this, new FixedPageCreatedEventArgs(pageCount, uri));
            }
        }

        /// <summary>
        /// With no subscriber, it returns IntPtr.Zero and size 0. Otherwise the handler writes into
        /// WriteStream, and the bytes are copied into a new HGlobal block of that length. For
        /// example, 1200 bytes written gives size 1200 and a 1200-byte block. This method does not
        /// free that block.
        /// </summary>
        private IntPtr OnGetPT(string uri, out int size)
        {
            IntPtr printTicket = IntPtr.Zero;
            size = 0;
            if (PrintTicketRequired != null)
            {
                using (PrintTicketRequiredEventArgs e = new PrintTicketRequiredEventArgs(uri, new MemoryStream()))
                {
                    PrintTicketRequired(this, e);
                    // The bytes are read before the using block ends, because disposing the args
                    // closes the stream.
                    byte[] bytes = e.WriteStream.ToArray();
                    size = bytes.Length;
                    printTicket = Marshal.AllocHGlobal(size);
                    Marshal.Copy(bytes, 0, printTicket, size);
                }
            }
            return printTicket;
        }

        /// <summary>
        /// IsNecessary starts as true, so with no subscriber the answer is true. All handlers share
        /// one args object, so the value left by the last handler is the one returned.
        /// </summary>
        private bool OnIsFPNecessary(string uri)
        {
            FixedPageRequiredEventArgs e = new FixedPageRequiredEventArgs(uri, true);
            if (FixedPageRequired != null)
            {
                FixedPageRequired(this, e);
            }
            return e.IsNecessary;
        }

        /// <summary>
        /// Declared as plain EventHandler, so subscribers must cast the EventArgs to the specific
        /// args type.
        /// </summary>
        public event EventHandler FixedPageCreated;
        public event EventHandler PrintTicketRequired;
        public event EventHandler FixedPageRequired;

        private unsafe XeTEAPFilter* m_EAPFilter;
        private string m_UserName;
        private string m_PrinterName;
        private string m_CurrentTime;
        private unsafe HelperCreator* m_pHelperCreator;
        /// <summary>
        /// Set to zero in the constructor.
        /// </summary>
        private int m_SendPageCount;
        private ProgressFPCallback m_PageCountCallback;
        private GetPTCallback m_GetPTCallback;
        private IsFPNecessaryCallback m_IsFPNecessaryCallback;
    }

    public partial class PrintTicketRequiredEventArgs : EventArgs, IDisposable
    {
        /// <summary>
        /// The args take ownership of the stream: Dispose closes it.
        /// </summary>
        public PrintTicketRequiredEventArgs(string uri, MemoryStream stream)
        {
            Target = uri;
            WriteStream = stream;
        }

        private void DisposeManaged()
        {
            ReleaseResources();
        }

        /// <summary>
        /// Both branches end in ReleaseResources, so the stream is closed whether disposal is
        /// explicit or not.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void ReleaseResources()
        {
            WriteStream.Close();
        }

        public string Target
        {
            get { return _Target; }
            set { _Target = value; }
        }

        public MemoryStream WriteStream
        {
            get { return _WriteStream; }
            set { _WriteStream = value; }
        }

        private string _Target;
        private MemoryStream _WriteStream;
    }

    /// <summary>
    /// Carries the page count and URI reported by OnProgressFP.
    /// </summary>
    public class FixedPageCreatedEventArgs : EventArgs
    {
        public FixedPageCreatedEventArgs(int pageCount, string uri)
        {
            PageCount = pageCount;
            Target = uri;
        }

        public int PageCount
        {
            get { return _pageCount; }
            set { _pageCount = value; }
        }

        public string Target
        {
            get { return _target; }
            set { _target = value; }
        }

        private int _pageCount;
        private string _target;
    }

    /// <summary>
    /// IsNecessary is the reply field: handlers set it to false to answer no to the native query.
    /// </summary>
    public class FixedPageRequiredEventArgs : EventArgs
    {
        public FixedPageRequiredEventArgs(string uri, bool isNecessary)
        {
            Target = uri;
            IsNecessary = isNecessary;
        }

        public string Target
        {
            get { return _target; }
            set { _target = value; }
        }

        public bool IsNecessary
        {
            get { return _isNecessary; }
            set { _isNecessary = value; }
        }

        private string _target;
        private bool _isNecessary;
    }
}
