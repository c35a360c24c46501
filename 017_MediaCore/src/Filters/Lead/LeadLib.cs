using System;
using System.IO;
using MediaCore.Interop;
using SolbeVex.Common;

namespace MediaCore.Filters.Lead
{
    /// <summary>
    /// Loads the encoder straight from its DLL and makes it creatable in this process.
    /// </summary>
    public static class LeadLib
    {
        #region Members

        private static bool initialized;

        #endregion

        #region PInvoke

        [System.Runtime.InteropServices.DllImport(@"LEncH2644.dll", EntryPoint = "DllGetClassObject")]
        private static extern int LibGetClassObject(
            [System.Runtime.InteropServices.In]
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)]
            Guid rclsid,
            [System.Runtime.InteropServices.In]
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)]
            Guid riid,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            out object ppv);

        #endregion

        #region Public Methods

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            // Copies DSKernel2.dll from the application folder into the system folder and
            // registers it, which needs write access there. Skipped when it is already registered,
            // or when the kernel is no COM class (the DirectShow stand-in's is managed).
            if (typeof(DSKernel2).IsImport && !ComServerHelper.IsRegistered(typeof(DSKernel2).GUID))
            {
                string source = Path.Combine(AssemblyHelper.GetCurrentDirectory(), "DSKernel2.dll");
                string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                             "DSKernel2.dll");
                File.Copy(source, target, true);
                ComServerHelper.Register(target);
            }

            // Created only after the registration above, so activation can find the class. The
            // modules are unlocked before the encoder is registered.
            ILMDSKernel2 kernel = (ILMDSKernel2) new DSKernel2();
            kernel.UnlockModule("<LEAD_UNLOCK_KEY_1>", 2, "MediaLib");
            kernel.UnlockModule("<LEAD_UNLOCK_KEY_2>", 2, "MediaLib");

            RegisterClassObject(typeof (H264Encoder));

            // Set last, so a failure anywhere leaves this false and the next call retries.
            initialized = true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Gets the DLL's class factory and registers it for this process, reusable for many
        /// instances, so creating the type by CLSID needs no registry entry.
        /// </summary>
        private static uint RegisterClassObject(Type t)
        {
            // Only a COM class comes from a native class factory; the DirectShow stand-in's
            // classes are managed and need no registration.
            if (!t.IsImport)
            {
                return 0;
            }

            object classObject;
            LibGetClassObject(t.GUID, typeof(IClassFactory).GUID, out classObject);
            uint regId;
            Platform.CoRegisterClassObject(t.GUID, classObject, CLSCTX.CLSCTX_INPROC_SERVER, REGCLS.REGCLS_MULTIPLEUSE,
                                           out regId);
            return regId;
        }

        #endregion
    }
}
