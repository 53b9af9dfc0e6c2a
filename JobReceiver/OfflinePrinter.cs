using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Contracts;

namespace JobReceiver
{
    /// <summary>
    /// Picks a printer for a job while the server cannot be reached: the first of the cached
    /// devices that is not among the unavailable ones.
    /// </summary>
    public class OfflinePrinter : IOfflinePrinter
    {
        private readonly IServerCache serverCache;

        public OfflinePrinter(IServerCache serverCache)
        {
            this.serverCache = serverCache;
        }

        public Task<PrintRequest> GetPrintRequest(JobTicket ticket, List<Printer> unavailablePrinters, string userName)
        {
            var printer = (serverCache.Devices ?? new List<Printer>())
                .FirstOrDefault(device => unavailablePrinters.All(unavailable => unavailable.HostName != device.HostName));
            return Task.FromResult(printer == null ? null : new PrintRequest { JobId = ticket.JobGuid, UserName = userName, Printer = printer });
        }
    }
}
