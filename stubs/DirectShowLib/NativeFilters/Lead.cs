// Stand-in for the LEAD DirectShow kernel (DSKernel2.dll) and LEAD H.264 encoder
// (LEncH2644.dll), not available here. The kernel knows no unlock key, so it refuses every
// UnlockModule, and the encoder, like a locked LEAD module, cannot be created: H.264 tracks fail
// at the licence check. MediaCore.csproj compiles this file into MediaCore.dll, since the kernel
// implements MediaCore's ILMDSKernel2.
using System.Runtime.InteropServices;
using DirectShowLib.StandIn;

namespace MediaCore.Filters.Lead
{
    public class DSKernel2 : ILMDSKernel2
    {
        /// <summary>No key is valid for the stand-in, so the module stays locked.</summary>
        public int UnlockModule(string Key, int Flags, string AppID)
        {
            return HResults.E_INVALIDARG;
        }

        public int LockModules(string AppID, int Flags)
        {
            return HResults.S_OK;
        }

        public int GetModuleLockState(int lCategory, int lModuleID, ref int State)
        {
            State = (int)RegistrationStateConstants2.REGSTATE_LOCKED;
            return HResults.S_OK;
        }

        public int GetModuleLockState2(int lCategory, int lModuleID, ref int State, ref int Flags)
        {
            Flags = 0;
            return GetModuleLockState(lCategory, lModuleID, ref State);
        }

        public int SetEvalExpiryDate(string Key, int lCategory, int lModuleID, int lYear, int lMonth, int lDay, bool vbReset) { return HResults.E_INVALIDARG; }
        public int SetEvalExpiryDuration(string Key, int lCategory, int lModuleID, int lDays, bool vbReset) { return HResults.E_INVALIDARG; }
        public int GetEvalExpiryDate(string Key, int lCategory, int lModuleID, ref int plYear, ref int plMonth, ref int plDay) { return HResults.E_INVALIDARG; }
        public int GetModuleInfo(string Key, int lCategory, int lModuleID, ref int plLastUsedYear, ref int plLastUsedMonth, ref int plLastUsedDay, ref int plExpiryYear, ref int plExpiryMonth, ref int plExpiryDay, ref int plReleaseCount, ref int plMMCount, ref int plModuleState) { return HResults.E_INVALIDARG; }
        public int LDSKernelService1(string Key, ref int plParm1, ref int plParm2, ref int plParm3) { return HResults.E_INVALIDARG; }
        public int LDSKernelService3(string Key, ref int plParm1, ref int plParm2, ref int plParm3) { return HResults.E_INVALIDARG; }
        public int LDSKernelService2(string Key, ref int plParm1, ref int plParm2, ref int plParm3) { return HResults.E_INVALIDARG; }
    }

    /// <summary>The LEAD H.264 encoder filter; its module is locked, so creating it fails.</summary>
    public class H264Encoder : TransformFilter
    {
        public H264Encoder()
            : base("LEAD H264 Encoder")
        {
            throw new COMException("The LEAD H.264 encoder module is locked: " + HResults.GetText(HResults.CLASS_E_NOTLICENSED), HResults.CLASS_E_NOTLICENSED);
        }
    }
}
