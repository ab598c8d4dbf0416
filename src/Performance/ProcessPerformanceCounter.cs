/*
 * Samples the current process's CPU and working set on a one-second timer and keeps running
 * averages and peaks. Start records the baseline CPU time and clock, takes a first sample, then
 * starts the timer. Stop disposes the timer and takes a last sample. Each sample measures CPU over
 * the interval since the previous one, and the lock keeps timer callbacks and the final sample
 * from overlapping.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Performance
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    /// <summary>
    /// Samples this process once a second between Start and Stop: CPU percent and working set (MB).
    /// I/O counters are not sampled; they stay null.
    /// </summary>
    public class ProcessPerformanceCounter
    {
        private Timer _timer;
        private TimeSpan _lastCpu;
        private DateTime _lastTime;
        private int _samples;
        private double _cpuSum, _memorySum;

        public double? AverageCpuUsage { get; private set; }
        public double? PeakCpuUsage { get; private set; }
        public double? AverageMemoryUsage { get; private set; }
        public double? PeakMemoryUsage { get; private set; }
        public double? AverageIORead { get; private set; }
        public double? PeakIORead { get; private set; }
        public double? AverageIOWrite { get; private set; }
        public double? PeakIOWrite { get; private set; }

        public void Start()
        {
            _lastCpu = Process.GetCurrentProcess().TotalProcessorTime;
            _lastTime = DateTime.UtcNow;
            Sample(null);
            _timer = new Timer(Sample, null, 1000, 1000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            Sample(null);
        }

        private void Sample(object state)
        {
            lock (this)
            {
                var process = Process.GetCurrentProcess();
                var now = DateTime.UtcNow;
                var wall = (now - _lastTime).TotalMilliseconds;
                var totalCpu = process.TotalProcessorTime;
                // CPU is spread over all cores. With 4 processors, 2000 ms of CPU in a 1000 ms
                // interval gives 2000*100/(1000*4) = 50 percent. A zero interval gives 0.
                var cpu = wall > 0 ? (totalCpu - _lastCpu).TotalMilliseconds * 100 / (wall * Environment.ProcessorCount) : 0;
                // Working set in MB: 104857600 bytes gives 100.
                var memory = process.WorkingSet64 / 1024d / 1024d;
                _lastCpu = totalCpu;
                _lastTime = now;
                _samples++;
                _cpuSum += cpu;
                _memorySum += memory;
                // Averages are plain means over all samples, each weighing the same whatever its
                // interval length.
                AverageCpuUsage = _cpuSum / _samples;
                AverageMemoryUsage = _memorySum / _samples;
                // Peaks start from 0 when no sample exists yet.
                PeakCpuUsage = Math.Max(PeakCpuUsage ?? 0, cpu);
                PeakMemoryUsage = Math.Max(PeakMemoryUsage ?? 0, memory);
            }
        }
    }
}
