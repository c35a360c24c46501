/*
 * Bit flags that choose what a Windows minidump records; combine them with bitwise OR.
 */
using System;

namespace SolbeVex.Common.Dump
{
    /// <summary>
    /// With Flags, a combined value prints as its names: for example, 1 | 4 = 5 prints as
    /// MiniDumpWithDataSegs, MiniDumpWithHandleData.
    /// </summary>
    [Flags]
    public enum MiniDumpType
    {
        MiniDumpNormal = 0,
        MiniDumpWithDataSegs = 1,
        MiniDumpWithFullMemory = 2,
        MiniDumpWithHandleData = 4,
        MiniDumpFilterMemory = 8,
        MiniDumpScanMemory = 16,
        MiniDumpWithUnloadedModules = 32,
        MiniDumpWithIndirectlyReferencedMemory = 64,
        MiniDumpFilterModulePaths = 128,
        MiniDumpWithProcessThreadData = 256,
        MiniDumpWithPrivateReadWriteMemory = 512,
        MiniDumpWithoutOptionalData = 1024,
        MiniDumpWithFullMemoryInfo = 2048,
        MiniDumpWithThreadInfo = 4096,
        MiniDumpWithCodeSegs = 8192,
        MiniDumpWithoutManagedState = 16384
    }
}
