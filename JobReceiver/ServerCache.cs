using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Contracts;
using NLog;

namespace JobReceiver
{
    /// <summary>
    /// Keeps the devices that the server proxy loads, loaded again at each interval; a failed load
    /// keeps the devices loaded before.
    /// </summary>
    public class ServerCache : IServerCache, IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private Timer timer;

        public List<Printer> Devices { get; private set; } = new List<Printer>();

        public void InitializesDevices(Func<Task<List<Printer>>> loadDevices, TimeSpan interval)
        {
            timer = new Timer(async state =>
            {
                try
                {
                    Devices = await loadDevices().ConfigureAwait(false) ?? Devices;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Devices could not be loaded.");
                }
            }, null, TimeSpan.Zero, interval);
        }

        public void Dispose() => timer?.Dispose();
    }
}
