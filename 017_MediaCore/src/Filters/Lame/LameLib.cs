/*
 * Registers the class factory for LameFilter, taken from the DllGetClassObject export of lame.ax,
 * in this process's COM class table, so creating that class by its CLSID works without the filter
 * being registered system-wide. The static flag limits Initialize to one successful run.
 */
using System;
using MediaCore.Interop;

namespace MediaCore.Filters.Lame
{
    public static class LameLib
    {
        #region Members

        private static bool initialized;

        #endregion

        #region PInvoke

        [System.Runtime.InteropServices.DllImport(@"lame.ax", EntryPoint = "DllGetClassObject")]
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

            // Once this returns, creating LameFilter by its CLSID in this process is served by the
            // factory registered here.
            RegisterClassObject(typeof (LameFilter));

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
            // The riid asks the export for IClassFactory, the interface handed to
            // CoRegisterClassObject below; the returned id is the cookie that CoRevokeClassObject
            // would take.
            LibGetClassObject(t.GUID, typeof(IClassFactory).GUID, out classObject);
            uint regId;
            Platform.CoRegisterClassObject(t.GUID, classObject, CLSCTX.CLSCTX_INPROC_SERVER, REGCLS.REGCLS_MULTIPLEUSE,
                                           out regId);
            return regId;
        }

        #endregion
    }
}
