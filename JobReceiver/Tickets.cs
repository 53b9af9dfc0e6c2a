using System;
using Contracts;

namespace JobReceiver
{
    /// <summary>
    /// What the management server is told of a spooled job.
    /// </summary>
    public class JobTicket
    {
        public Guid JobGuid { get; set; }
        public string UserName { get; set; }
        public string Title { get; set; }
        public string ComputerName { get; set; }
        public bool IsServer { get; set; }
        public string SpoolerId { get; set; }
        public PrintJobProperties Properties { get; set; }
        public FinishingOptions FinishingOptions { get; set; }

        public static JobTicket FromJobInfo(JobInfo jobInfo, string computerName, bool isServer)
        {
            return Fill(new JobTicket { Properties = jobInfo.Properties, FinishingOptions = jobInfo.FinishingOptions },
                jobInfo, computerName, isServer);
        }

        protected static T Fill<T>(T ticket, JobInfo jobInfo, string computerName, bool isServer) where T : JobTicket
        {
            ticket.JobGuid = jobInfo.Id;
            ticket.UserName = string.IsNullOrEmpty(jobInfo.SafeQUserName) ? jobInfo.ReceivedUserName : jobInfo.SafeQUserName;
            ticket.Title = jobInfo.Title;
            ticket.ComputerName = computerName;
            ticket.IsServer = isServer;
            ticket.SpoolerId = jobInfo.SpoolerId;
            return ticket;
        }

        public override string ToString() => $"{GetType().Name} [{JobGuid}] of [{UserName}]";
    }

    /// <summary>
    /// The ticket of a 3D job, which carries its size instead of analysed pages.
    /// </summary>
    public class JobTicket3D : JobTicket
    {
        public long Size { get; set; }

        public static new JobTicket3D FromJobInfo(JobInfo jobInfo, string computerName, bool isServer)
        {
            return Fill(new JobTicket3D { Size = jobInfo.Size }, jobInfo, computerName, isServer);
        }
    }

    /// <summary>
    /// Stored with a job once a controller has accepted it.
    /// </summary>
    public class ControllerInfo
    {
        public ControllerInfo(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }
    }

    /// <summary>
    /// A stored job to be printed on a printer.
    /// </summary>
    public class PrintRequest
    {
        public Guid JobId { get; set; }
        public string UserName { get; set; }
        public Printer Printer { get; set; }
        public string PathToPrintingSpooler { get; set; }

        public override string ToString() => $"job [{JobId}] on [{Printer?.HostName}]";
    }

    public class PrintResult
    {
        public ResultCode ResultCode { get; set; }

        public override string ToString() => ResultCode.ToString();
    }
}
