// Stand-in for the Windows print spooler's queues: keeping a print queue for each of the
// server's devices is the Windows spooler's work, which this machine does not have. It checks
// the configured paper size and logs the queues it would keep. Compiled into JobReceiver.dll.
using System;
using System.Drawing.Printing;
using Configuration;
using NLog;

namespace JobReceiver.PrintQueues
{
    public class WindowsPrintQueuesUpdater : IPrintQueuesUpdater
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IServerCache serverCache;

        public WindowsPrintQueuesUpdater(IReceiveConfiguration receiveConfiguration, IServerCache serverCache)
        {
            this.receiveConfiguration = receiveConfiguration;
            this.serverCache = serverCache;
        }

        /// <summary>
        /// Throws ArgumentException when DefaultPaperSize names no paper size.
        /// </summary>
        public void Start()
        {
            var paperKind = (PaperKind)Enum.Parse(typeof(PaperKind), receiveConfiguration.DefaultPaperSize, true);
            foreach (var device in serverCache.Devices ?? new System.Collections.Generic.List<Contracts.Printer>())
            {
                logger.Info($"Would keep a print queue for [{device.HostName}] with [{paperKind}] paper.");
            }
        }

        public void Stop()
        {
            logger.Info("Stopped keeping print queues.");
        }
    }
}
