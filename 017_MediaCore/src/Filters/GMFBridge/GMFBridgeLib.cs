/*
 * Makes the native bridge controller class creatable in this process by taking its class factory
 * straight from GMFBridge.dll's DllGetClassObject export and registering that factory with COM for
 * the running process, so no registry entry is needed. Initialize does this at most once, guarded
 * by a static flag, and BridgeGraph calls it before it creates any GMFBridgeController.
 */
using System;
using MediaCore.Interop;

namespace MediaCore.Filters.GMFBridge
{
    public static class GMFBridgeLib
    {
        #region Members

        /// <summary>
        /// Set only after registration returns, so an exception leaves it false and the next
        /// Initialize tries again.
        /// </summary>
        private static bool initialized;

        #endregion

        #region PInvoke

        [System.Runtime.InteropServices.DllImport(@"GMFBridge.dll", EntryPoint = "DllGetClassObject")]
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

            RegisterClassObject(typeof (GMFBridgeController));

            initialized = true;
        }

        #endregion

        #region Helpers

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
            // The factory joins the process class table as an in-process server, and
            // REGCLS_MULTIPLEUSE lets it serve every later creation rather than just one.
            Platform.CoRegisterClassObject(t.GUID, classObject, CLSCTX.CLSCTX_INPROC_SERVER, REGCLS.REGCLS_MULTIPLEUSE,
                                           out regId);
            return regId;
        }

        #endregion
    }
}
