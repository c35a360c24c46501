/*
 * Performs the native On2 setup exported by DirectShowFilters.dll at most once per process.
 */
using MediaCore.Interop;

namespace MediaCore.Filters.On2
{
    public static class On2Lib
    {
        #region Members

        private static bool initialized;

        #endregion

        #region PInvoke
        
        [System.Runtime.InteropServices.DllImport("DirectShowFilters.dll")]
        private static extern int InitializeOn2();
        
        #endregion

        #region Public Methods

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            // Readies the native VP6 filters; the DirectShow stand-in's are managed classes.
            if (typeof(FlvEncVP6).IsImport)
            {
                InitializeOn2();
            }

            // The flag is set even when the native call is skipped, so later calls return at once
            // without checking the type again.
            initialized = true;
        }

        #endregion
    }
}
