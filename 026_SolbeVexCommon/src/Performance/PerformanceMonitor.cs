using System;
using System.Diagnostics;
using System.Globalization;

namespace SolbeVex.Common.Performance
{
    /// <summary>
    /// Watches one process: each snapshot gives its processor use since the previous snapshot (or
    /// since the monitor was made), its memory and its thread count, as one line for the log.
    /// </summary>
    public class PerformanceMonitor : IDisposable
    {
        private readonly Process process;
        private TimeSpan lastProcessorTime;
        private DateTime lastSampleTime;

        public PerformanceMonitor(int processId)
        {
            process = Process.GetProcessById(processId);
            lastProcessorTime = process.TotalProcessorTime;
            lastSampleTime = DateTime.UtcNow;
        }

        public string GetPerformanceSnapshot()
        {
            lock (process)
            {
                process.Refresh();
                DateTime now = DateTime.UtcNow;
                TimeSpan processorTime = process.TotalProcessorTime;
                double available = (now - lastSampleTime).TotalMilliseconds * Environment.ProcessorCount;
                double cpu = available > 0 ? (processorTime - lastProcessorTime).TotalMilliseconds * 100 / available : 0;
                lastProcessorTime = processorTime;
                lastSampleTime = now;

                return string.Format(CultureInfo.InvariantCulture, "CPU {0:0.0}%, working set {1} MB, private memory {2} MB, threads {3}",
                    cpu, process.WorkingSet64 >> 20, process.PrivateMemorySize64 >> 20, process.Threads.Count);
            }
        }

        public void Dispose()
        {
            process.Dispose();
        }
    }
}
