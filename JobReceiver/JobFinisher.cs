/*
 * Decides what happens to a received job once reception ends. FinishJob branches on the server
 * proxy's offline mode. Online, a job is either transferred straight to a server spooler when the
 * location does not spool, or spooled locally by saving its JobInfo and sending a ticket to the
 * controller. Offline, a non-3D job is printed on a printer picked by the offline printer, moving
 * on to another printer when one is unavailable. Transfer and share tasks in flight are kept in
 * two locked sets so callers can await them through Transfers and Finishing, and rejections
 * surface as ReceivingException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using JobStores;
using NLog;
using RemoteProxies;

namespace JobReceiver
{
	public class JobFinisher : IJobFinisher
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly ILocationConfiguration locationConfiguration;
		private readonly ICommunicationClient communicationClient;
		private readonly IDeliveryConfiguration deliveryConfiguration;
		private readonly IIndentedSerializer serializer;
		private readonly IServerProxy serverProxy;
		private readonly IJobStore jobStore;
		private readonly IJobTransferSender jobTransferSender;
		private readonly IOfflinePrinter offlinePrinter;
		private readonly IPrinter printer;

		/// <summary>
		/// Holds only in-flight TransferJob tasks: each is added before it is awaited and removed
		/// in a finally, so it leaves the set whether it succeeds or throws.
		/// </summary>
		private readonly HashSet<Task> transfers = new HashSet<Task>();
		private readonly HashSet<Task> finishing = new HashSet<Task>();

		/// <summary>
		/// Returns a snapshot taken under the lock, so a transfer added after the getter returns is
		/// not included; with an empty set the returned task is already complete.
		/// </summary>
		public Task Transfers
		{
			get
			{
				lock (transfers)
				{
					return Task.WhenAll(transfers);
				}
			}
		}

		public Task Finishing
		{
			get
			{
				lock (finishing)
				{
					return Task.WhenAll(finishing);
				}
			}
		}

		public JobFinisher(
			IServerProxy serverProxy,
			IJobStore jobStore,
			IJobTransferSender jobTransferSender,
			IOfflinePrinter offlinePrinter,
			IPrinter printer,
			ILocationConfiguration locationConfiguration,
			ICommunicationClient communicationClient,
			IDeliveryConfiguration deliveryConfiguration,
			IIndentedSerializer serializer)
		{
			this.serverProxy = serverProxy;
			this.jobStore = jobStore;
			this.jobTransferSender = jobTransferSender;
			this.offlinePrinter = offlinePrinter;
			this.printer = printer;
			this.locationConfiguration = locationConfiguration;
			this.communicationClient = communicationClient;
			this.deliveryConfiguration = deliveryConfiguration;
			this.serializer = serializer;
		}

		public async Task FinishJob(JobInfo jobInfo, Task stopProcessing)
		{
			if (!serverProxy.OfflineMode)
			{
				await ProcessJobOnline(jobInfo, stopProcessing).ConfigureAwait(false);
			}
			else
			{
				// The offline path only builds a plain JobTicket, so 3D jobs are rejected here
				// before anything is saved.
				if (jobInfo.Is3DJob)
				{
					throw new ReceivingException(
						"TrayNotification_IncommingJobRejected_3DInOffline_Message",
						"3D job cannot be printed in offline mode."
					);
				}
				await ProcessJobOffline(jobInfo).ConfigureAwait(false);
			}
		}

		private async Task ProcessJobOnline(JobInfo jobInfo, Task stopProcessing)
		{
			if (!locationConfiguration.Current.Spooling)
			{
				// save reference to task within critical section, but await it outside critical section
				var transfer = TransferJob(jobInfo, stopProcessing);

				// The task is started outside the lock and only its reference is stored inside, so
				// the lock is never held across an await.
				lock (transfers)
				{
					transfers.Add(transfer);
				}
				try
				{
					await transfer.ConfigureAwait(false);
				}
				finally
				{
					lock (transfers)
					{
						transfers.Remove(transfer);
					}
				}

				return;
			}
			await SpoolJob(jobInfo, stopProcessing).ConfigureAwait(false);
		}

		private async Task TransferJob(JobInfo jobInfo, Task stopProcessing)
		{
			logger.Info($"Transferring job [{jobInfo.Id}] to Server Spooler [{jobInfo.SpoolerId}].");

			var transferSucceed = await jobTransferSender.TransferJob(jobInfo).ConfigureAwait(false);
			// Spooling is read again from the current configuration; ProcessJobOnline only calls
			// this when it was off, so the fallback runs only if Current reports spooling by now.
			if (!transferSucceed && locationConfiguration.Current.Spooling)
			{
				await SpoolJob(jobInfo, stopProcessing).ConfigureAwait(false);
				return;
			}

			if (!transferSucceed)
			{
				throw new ReceivingException(
					"TrayNotification_IncomingJobRejected_GeneralError_Message",
					"Job transfer was not successful."
				);
			}

			// Job data leaves the store only after a successful transfer; on failure it stays for
			// spooling or the thrown rejection.
			jobStore.DeleteJob(jobInfo.Id);
		}

		/// <summary>
		/// ControllerInfo is saved only after the controller accepts a ticket, so spooling the same
		/// job again refreshes its JobInfo without sending a second ticket.
		/// </summary>
		private async Task SpoolJob(JobInfo jobInfo, Task stopProcessing)
		{
			await SaveJobInfo(jobInfo).ConfigureAwait(false);

			if (jobStore.Contains<ControllerInfo>(jobInfo.Id))
			{
				logger.Debug($"Controller info for job [{jobInfo.Id}] exists, no need to send ticket.");
				return;
			}

			if (jobInfo.Is3DJob)
			{
				await AcceptJob
				(
					JobTicket3D.FromJobInfo(
						jobInfo,
						Environment.MachineName,
						deliveryConfiguration.IsServer
					),
					stopProcessing,
					jobInfo
				).ConfigureAwait(false);
			}
			else
			{
				await AcceptJob
					(
						JobTicket.FromJobInfo(
							jobInfo,
							Environment.MachineName,
							deliveryConfiguration.IsServer),
						stopProcessing,
						jobInfo
					)
					.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Any stored JobInfo for the id is deleted first so the save replaces it.
		/// </summary>
		private async Task SaveJobInfo(JobInfo jobInfo)
		{
			if (jobStore.Contains<JobInfo>(jobInfo.Id))
			{
				await jobStore.Delete<JobInfo>(jobInfo.Id).ConfigureAwait(false);
			}
			await jobStore.Save(jobInfo.Id, jobInfo).ConfigureAwait(false);
		}

		/// <summary>
		/// Generic so the same path serves JobTicket and JobTicket3D without converting them.
		/// </summary>
		private async Task AcceptJob<T>(T ticket, Task stopProcessing, JobInfo jobInfo)
		{
			if (!jobStore.Contains(jobInfo.Id))
			{
				logger.Warn($"Job data file for job [{jobInfo.Id}] does not exist, stopping processing of this job.");
				return;
			}

			if (deliveryConfiguration.SaveTickets)
			{
				SaveTicket(ticket);
			}

			var acceptingTicket = serverProxy.AcceptJob(ticket);
			// When Before returns false the method leaves without reading the status, so no
			// ControllerInfo is saved and no exception is raised.
			if (!await acceptingTicket.Before(stopProcessing).ConfigureAwait(false))
			{
				return;
			}

			var ticketStatus = acceptingTicket.Result;
			if (ticketStatus.JobAccepted)
			{
				// Marks the job as accepted by this client before sharing; SpoolJob checks for
				// this entry.
				await jobStore.TrySave(jobInfo.Id, new ControllerInfo(communicationClient.Id)).ConfigureAwait(false);
				await Share(jobInfo).ConfigureAwait(false);
				return;
			}

			// A communication failure keeps the job and returns normally; any other refusal is a
			// rejection.
			if (ticketStatus.CommunicationFailed)
			{
				logger.Info("Cannot send ticket to Spooler controller. Keeping job and will retry later.");
			}
			else
			{
				throw new ReceivingException(
					"TrayNotification_IncomingJobRejected_RejectedByController_Message",
					"Job ticket could not be accepted by Controller."
				);
			}
		}

		/// <summary>
		/// Writes the indented serialization to JobDataDump as &lt;JobGuid&gt;.jobTicket, creating
		/// the folder if needed; any exception is logged at debug level and swallowed, so a failed
		/// dump never stops acceptance.
		/// </summary>
		private void SaveTicket<T>(T ticket)
		{
			try
			{
				var id = ticket is JobTicket jobTicket ? jobTicket.JobGuid : (ticket as JobTicket3D).JobGuid;
				var bytes = serializer.SerializeIndented(ticket);
				if (!Directory.Exists(deliveryConfiguration.JobDataDump))
				{
					Directory.CreateDirectory(deliveryConfiguration.JobDataDump);
				}

				File.WriteAllBytes(Path.Combine(deliveryConfiguration.JobDataDump, $"{id}.jobTicket"), bytes);
			}
			catch (Exception ex)
			{
				logger.Debug(ex, $"Problem with saving job ticket [{ticket}]");
			}
		}

		/// <summary>
		/// Tracked in the finishing set the same way TransferJob tasks are tracked in transfers.
		/// </summary>
		private async Task Share(JobInfo jobInfo)
		{
			// save reference to task within critical section, but await it outside critical section
			var sharing = jobStore.Share(jobInfo.Id);

			lock (finishing)
			{
				finishing.Add(sharing);
			}
			try
			{
				await sharing.ConfigureAwait(false);
			}
			finally
			{
				lock (finishing)
				{
					finishing.Remove(sharing);
				}
			}
		}

		/// <summary>
		/// JobInfo is saved before printing so the job stays stored if printing fails; after
		/// success it is saved again with the print time, so a later call can skip it.
		/// </summary>
		private async Task ProcessJobOffline(JobInfo jobInfo)
		{
			if (jobInfo.IsPrinted)
			{
				logger.Debug($"Not neccessary to reprint job [{jobInfo.Id}] in offline mode. Job was printed at [{jobInfo.Printed}].");
				return;
			}

			await SaveJobInfo(jobInfo).ConfigureAwait(false);
			if (await TryPrintOffline(jobInfo).ConfigureAwait(false))
			{
				jobInfo.Printed = DateTime.UtcNow;
				await SaveJobInfo(jobInfo).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Keeps requesting a print request that excludes printers already found unavailable, and
		/// returns true only on Success. A null request, CancelledByUser, Failure or any code other
		/// than PrinterNotAvailable ends with false. Example: printer A reports
		/// PrinterNotAvailable, A is added to the list and the loop asks again; printer B then
		/// succeeds and true is returned.
		/// </summary>
		private async Task<bool> TryPrintOffline(JobInfo jobInfo)
		{
			var unavailablePrinters = new List<Printer>();
			PrintResult printResult;
			do
			{
				var printRequest =
					await offlinePrinter.GetPrintRequest(JobTicket.FromJobInfo(
						jobInfo,
						Environment.MachineName,
						deliveryConfiguration.IsServer),
						unavailablePrinters,
						jobInfo.ReceivedUserName).ConfigureAwait(false);

				if (printRequest == null)
				{
					logger.Warn($"Offline print cancelled, but job [{jobInfo.Id}] is kept in job store for another reprint.");
					return false;
				}

				printResult = await printer.Print(printRequest, false).ConfigureAwait(false);
				if (printResult.ResultCode == ResultCode.Success)
				{
					logger.Info($"Offline print of request [{printRequest}] was successfull.");
					return true;
				}

				if (printResult.ResultCode == ResultCode.CancelledByUser)
				{
					logger.Info($"Offline print of request [{printRequest}] was cancelled.");
					return false;
				}

				if (printResult.ResultCode == ResultCode.Failure)
				{
					logger.Warn($"Offline print failed, request [{printRequest}]. Job is kept in job store for another reprint.");
				}

				// Replaces any earlier entry with the same HostName, so the list holds one entry
				// per host, marked not available.
				unavailablePrinters.RemoveAll(p => p.HostName == printRequest.Printer.HostName);
				printRequest.Printer.IsAvailable = false;
				unavailablePrinters.Add(printRequest.Printer);
				logger.Debug($"Adding printer [{printRequest.Printer}] among unavailable in offline mode.");
			}
			while (printResult.ResultCode == ResultCode.PrinterNotAvailable);
			return false;
		}
	}
}
