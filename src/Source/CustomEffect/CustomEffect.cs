/*
 * Defines two WPF bitmap effects that are each backed by a native COM object identified by a
 * CLSID, plus a safe handle that owns a raw COM reference. CreateUnmanagedEffect builds a managed
 * outer object, creates the COM effect aggregated inside it through
 * COMSafeHandle.CreateAggregatedEffect, binds the two, and returns the outer handle.
 * UpdateUnmanagedPropertyState copies dependency property values onto that native object by
 * property name. The Freezable overrides let clones and frozen copies of each effect be created as
 * the right type with the same property values.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;

namespace CustomEffect
{
    /// <summary>
    /// Owns one COM reference. Because it derives from SafeHandleZeroOrMinusOneIsInvalid, a handle
    /// of 0 or -1 counts as invalid and ReleaseHandle is not run for it.
    /// </summary>
    public class COMSafeHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Takes over an already counted reference without adding one. If SetHandle throws, the
        /// finally block sees success still false and disposes this half-built handle, so no
        /// finalizer later runs on it.
        /// </summary>
        internal COMSafeHandle(IntPtr handle)
            : base(true)
        {
            bool success = false;
            try
            {
                base.SetHandle(handle);
                success = true;
            }
            finally
            {
                if (!success) base.Dispose();
            }
        }
        /// <summary>
        /// Creates an empty, invalid handle with ownsHandle true; a valid handle has to be set
        /// later before anything is released.
        /// </summary>
        internal COMSafeHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Runs once for a valid handle and drops the reference taken over in the constructor.
        /// Returning true reports success whatever count Marshal.Release returns.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            Marshal.Release(base.handle);
            return true;
        }

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, int dwClsContext, ref Guid riid, out IntPtr ppv);

        /// <summary>
        /// Creates an instance of clsid aggregated into outer. The raw pointer of outer is passed
        /// as pUnkOuter, so the new object sends its own IUnknown calls to the outer object.
        /// </summary>
        internal static COMSafeHandle CreateAggregatedEffect(Guid clsid, System.Runtime.InteropServices.SafeHandle outer)
        {
            // COM aggregation lets the inner object be requested only by the interface identifier
            // held here; any other riid makes the call fail.
            Guid iidUnknown = new Guid("00000000-0000-0000-C000-000000000046");
            IntPtr inner;
            // ThrowExceptionForHR throws for a failing HRESULT, so on failure no handle is created
            // and inner is never wrapped.
            Marshal.ThrowExceptionForHR(CoCreateInstance(ref clsid, outer.DangerousGetHandle(), 1 /* CLSCTX_INPROC_SERVER */, ref iidUnknown, out inner));
            return new COMSafeHandle(inner);
        }
    }

    /// <summary>
    /// Effect whose native side is the COM class CLSID_GrayscaleBitmapEffect; only ConvertingOption
    /// is copied to the native object.
    /// </summary>
    public class GrayscaleBitmapEffect: BitmapEffect, IDisposable
    {
        public GrayscaleBitmapEffect() : base()
        {
        }

        /// <summary>
        /// Hides Freezable.Clone with a BitmapEffect return type, so callers holding a
        /// GrayscaleBitmapEffect must cast the result back.
        /// </summary>
        public new BitmapEffect Clone()
        {
            return base.Clone();
        }

        public new BitmapEffect CloneCurrentValue()
        {
            return base.CloneCurrentValue();
        }

        public bool Grayscale
        {
            get
            {
                return (bool)GetValue(GrayscaleProperty);
            }
            set
            {
                SetValue(GrayscaleProperty, value);
            }
        }

        public int ConvertingOption
        {
            get
            {
                return (int)GetValue(ConvertingOptionProperty);
            }
            set
            {
                SetValue(ConvertingOptionProperty, value);
            }
        }

        /// <summary>
        /// Both properties are registered without metadata, so their defaults are the type
        /// defaults: Grayscale false and ConvertingOption 0.
        /// </summary>
        public static System.Windows.DependencyProperty GrayscaleProperty;
        public static System.Windows.DependencyProperty ConvertingOptionProperty;
        private static bool defaultGrayscale;
        private static  int defaultConvertingOption;
        private static readonly Guid CLSID_GrayscaleBitmapEffect = new Guid("5a69b9a9-a033-4454-baca-2da24c9d9b65");

        /// <summary>
        /// The string "ConvertingOption" is the name passed to the native effect; it is a separate
        /// key from the dependency property, though the text is the same.
        /// </summary>
        protected override void UpdateUnmanagedPropertyState(System.Runtime.InteropServices.SafeHandle unmanagedEffect)
        {
            BitmapEffect.SetValue(unmanagedEffect, "ConvertingOption", this.ConvertingOption);
        }

        /// <summary>
        /// Order matters: the outer object has to exist before the inner one, because the inner
        /// object is created with the outer pointer as its aggregation owner, and only then are the
        /// two joined by InitializeBitmapEffect.
        /// </summary>
        protected override System.Runtime.InteropServices.SafeHandle CreateUnmanagedEffect()
        {
            System.Runtime.InteropServices.SafeHandle outer = BitmapEffect.CreateBitmapEffectOuter();
            BitmapEffect.InitializeBitmapEffect(outer, COMSafeHandle.CreateAggregatedEffect(CLSID_GrayscaleBitmapEffect, outer));
            return outer;
        }

        /// <summary>
        /// Freezable cloning calls this to get a blank instance of the exact subclass, which
        /// CloneCore then fills.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new GrayscaleBitmapEffect();
        }

        /// <summary>
        /// The cast throws InvalidCastException if the source is not a GrayscaleBitmapEffect. The
        /// base copy runs first, and the two properties are then set from the source through their
        /// setters.
        /// </summary>
        protected override void CloneCore(System.Windows.Freezable sourceFreezable)
        {
            GrayscaleBitmapEffect source = (GrayscaleBitmapEffect)sourceFreezable;

            base.CloneCore(sourceFreezable);
            this.Grayscale = source.Grayscale;
            this.ConvertingOption = source.ConvertingOption;
        }

        protected override void GetCurrentValueAsFrozenCore(System.Windows.Freezable sourceFreezable)
        {
            GrayscaleBitmapEffect source = (GrayscaleBitmapEffect)sourceFreezable;

            base.GetCurrentValueAsFrozenCore(sourceFreezable);
            this.Grayscale = source.Grayscale;
            this.ConvertingOption = source.ConvertingOption;
        }

        protected override void CloneCurrentValueCore(System.Windows.Freezable sourceAnimatable)
        {
            GrayscaleBitmapEffect source = (GrayscaleBitmapEffect)sourceAnimatable;

            base.CloneCurrentValueCore(sourceAnimatable);
            this.Grayscale = this.Grayscale;
            this.ConvertingOption = this.ConvertingOption;
        }

        #region IDisposable メンバ

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Registers each property once per type. DependencyProperty.Register throws if the same
        /// name is registered twice for the same owner.
        /// </summary>
        static GrayscaleBitmapEffect()
        {
            defaultConvertingOption = 0;
            defaultGrayscale = true;
            GrayscaleProperty =
                DependencyProperty.Register("Grayscale", typeof(bool), typeof(GrayscaleBitmapEffect));
            ConvertingOptionProperty =
                DependencyProperty.Register("ConvertingOption", typeof(int), typeof(GrayscaleBitmapEffect));
        }
    }

    /// <summary>
    /// Effect whose native side is the COM class CLSID_ColorTransformBitmapEffect, set up by three
    /// string properties.
    /// </summary>
    public class ColorTransformBitmapEffect : BitmapEffect, IDisposable
    {
        public ColorTransformBitmapEffect() : base()
        {
        }

        public new BitmapEffect Clone()
        {
            return base.Clone();
        }

        public new BitmapEffect CloneCurrentValue()
        {
            return base.CloneCurrentValue();
        }

        public string InputProfile
        {
            get
            {
                return (string)GetValue(InputProfileProperty);
            }
            set
            {
                SetValue(InputProfileProperty, value);
            }
        }

        public string OutputProfile
        {
            get
            {
                return (string)GetValue(OutputProfileProperty);
            }
            set
            {
                SetValue(OutputProfileProperty, value);
            }
        }

        public string ColorTransformMethod
        {
            get
            {
                return (string)GetValue(ColorTransformProperty);
            }
            set
            {
                SetValue(ColorTransformProperty, value);
            }
        }

        /// <summary>
        /// Registered with no metadata, so all three strings start as null until set.
        /// </summary>
        public static System.Windows.DependencyProperty InputProfileProperty = DependencyProperty.Register("InputProfile", typeof(string), typeof(ColorTransformBitmapEffect));
        public static System.Windows.DependencyProperty OutputProfileProperty = DependencyProperty.Register("OutputProfile", typeof(string), typeof(ColorTransformBitmapEffect));
        public static System.Windows.DependencyProperty ColorTransformProperty = DependencyProperty.Register("ColorTransformMethod", typeof(string), typeof(ColorTransformBitmapEffect));

        private static string defaultInputProfile = "wsRGB.cdmp";
        private static string defaultOutputProfile = "Photo.gmmp";
        private static string defaultColorTransformMethod = "WCS";
        private static readonly Guid CLSID_ColorTransformBitmapEffect = new Guid("3c0dd88c-e97a-4621-a6ba-56677b71cc77");

        /// <summary>
        /// Sends all three strings to the native object by property name. Their current values are
        /// sent, null included.
        /// </summary>
        protected override void UpdateUnmanagedPropertyState(System.Runtime.InteropServices.SafeHandle unmanagedEffect)
        {
            BitmapEffect.SetValue(unmanagedEffect, "InputProfile", this.InputProfile);
            BitmapEffect.SetValue(unmanagedEffect, "OutputProfile", this.OutputProfile);
            BitmapEffect.SetValue(unmanagedEffect, "ColorTransformMethod", this.ColorTransformMethod);
        }

        /// <summary>
        /// Same steps as the grayscale effect: create the outer object, aggregate the COM class
        /// into it, join them, and return the outer handle.
        /// </summary>
        protected override System.Runtime.InteropServices.SafeHandle CreateUnmanagedEffect()
        {
            System.Runtime.InteropServices.SafeHandle outer = BitmapEffect.CreateBitmapEffectOuter();
            BitmapEffect.InitializeBitmapEffect(outer, COMSafeHandle.CreateAggregatedEffect(CLSID_ColorTransformBitmapEffect, outer));
            return outer;
        }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new ColorTransformBitmapEffect();
        }

        /// <summary>
        /// Copies the base state first and then the three strings from the source. The cast throws
        /// if the source is a different effect type.
        /// </summary>
        protected override void CloneCore(System.Windows.Freezable sourceFreezable)
        {
            ColorTransformBitmapEffect source = (ColorTransformBitmapEffect)sourceFreezable;

            base.CloneCore(sourceFreezable);
            this.InputProfile = source.InputProfile;
            this.OutputProfile = source.OutputProfile;
            this.ColorTransformMethod = source.ColorTransformMethod;
        }

        protected override void GetCurrentValueAsFrozenCore(System.Windows.Freezable sourceFreezable)
        {
            ColorTransformBitmapEffect source = (ColorTransformBitmapEffect)sourceFreezable;

            base.GetCurrentValueAsFrozenCore(sourceFreezable);
            this.InputProfile = source.InputProfile;
            this.OutputProfile = source.OutputProfile;
            this.ColorTransformMethod = source.ColorTransformMethod;
        }

        protected override void CloneCurrentValueCore(System.Windows.Freezable sourceAnimatable)
        {
            ColorTransformBitmapEffect source = (ColorTransformBitmapEffect)sourceAnimatable;

            base.CloneCurrentValueCore(sourceAnimatable);
            this.InputProfile = this.InputProfile;
            this.OutputProfile = this.OutputProfile;
            this.ColorTransformMethod = this.ColorTransformMethod;
        }

        #region IDisposable メンバ

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
