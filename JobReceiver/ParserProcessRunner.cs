/*
 * Runs an external ParserProcess.exe to analyse a job's print data. RunAsync resets per-run state
 * and starts the process with the activity id, DPI, a PostScript/PDF flag and a grayscale flag as
 * arguments. It streams the job bytes into the process's standard input, then closes input and
 * waits for it to exit. Page lines from standard output arrive through the OutputDataReceived
 * event and are filtered by the job's page range before ParsePage handles them. The process and
 * its writer are closed in finally and by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using JobStores;
using Logging;
using NLog;

namespace JobReceiver
{
	internal partial class ParserProcessRunner : IParserProcessRunner
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly IReceiveConfiguration receiveConfiguration;
		private readonly IJobStore jobStore;

		private Process parserProcess;
		private BinaryWriter parserInput;

		/// <summary>
		/// Per-run results; RunAsync returns a copy of the list together with pageCount.
		/// </summary>
		internal readonly List<KeyValuePair<string, List<Page>>> pages = new List<KeyValuePair<string, List<Page>>>();
		internal int pageCount;
		private PageRange inputPageRange;
		private int currentParsedPage;
		private bool forceBwInPjl;

		public ParserProcessRunner(IReceiveConfiguration receiveConfiguration, IJobStore jobStore)
		{
			this.receiveConfiguration = receiveConfiguration;
			this.jobStore = jobStore;
		}

		public async Task<ParserProcessResult> RunAsync(
			JobProcessing jobProcessing,
			string tempPrintDataForParserFilepath,
			Task stopAnalysis,
			List<JobLanguage> jobLanguages,
			bool forceBw)
		{
			// With analysis resolution Off the parser is never started and Failed is returned.
			if (receiveConfiguration.JobAnalysisResolution == Resolution.Off)
			{
				logger.Warn($"Cannot analyse job [{jobProcessing.JobInfo.Id}]. Rendering is disabled in configuration.");
				return ParserProcessResult.Failed();
			}

			// Clears fields left over from a previous run on the same instance; inputPageRange is
			// reassigned just below.
			ResetState();

			// No finishing options means both bounds are null, so every page is kept.
			inputPageRange = jobProcessing.JobInfo.FinishingOptions?.PageRange ?? new PageRange(null, null);
			var isJobPostScriptOrPdf = jobLanguages.Contains(JobLanguage.PostScript) || jobLanguages.Contains(JobLanguage.PDF);

			try
			{
				StartParser(forceBw, isJobPostScriptOrPdf);

				if (!await ParseJob(jobProcessing, tempPrintDataForParserFilepath, stopAnalysis, jobLanguages).ConfigureAwait(false))
				{
					return ParserProcessResult.Failed();
				}

				WaitForParserResult();

				return new ParserProcessResult(
					new List<KeyValuePair<string, List<Page>>>(pages),
					pageCount,
					forceBwInPjl,
					ParserProcessResultStatus.Success);
			}

			catch (Exception ex) when (!(ex is ReceivingException))
			{
				// ReceivingException is left to reach the caller; any other error, such as a
				// failed start or a non-zero exit code, is reported as Crashed.
				logger.Debug(ex, $"Job analysis by Parser failed, but processing of job [{jobProcessing.JobInfo.Id}] is still going on.");

				return ParserProcessResult.Crashed();
			}

			finally
			{
				CloseParser();
			}
		}

		private void ResetState()
		{
			pages.Clear();
			pageCount = 0;
			currentParsedPage = 0;
			forceBwInPjl = false;
		}

		private void StartParser(bool enableGrayscaleRendering, bool isJobPostScriptOrPdf)
		{
			// The parser is expected beside the executing assembly; a null directory falls back to
			// an empty path.
			var processFilepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
			var parserFilepath = Path.Combine(processFilepath, "ParserProcess.exe");

			var p = new ProcessStartInfo(parserFilepath)
			{
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				WorkingDirectory = processFilepath,
				Arguments = $"{ActivityScope.CurrentActivityId} {receiveConfiguration.JobAnalysisResolution.ToDpi()} {isJobPostScriptOrPdf} {enableGrayscaleRendering}"
			};

			parserProcess = new Process { StartInfo = p };
			parserProcess.OutputDataReceived += ProcessParserOutput;

			logger.Debug("Starting Parser [" + parserFilepath + "] DPI=[" + parserProcess.StartInfo.Arguments + "].");
			if (!parserProcess.Start())
			{
				throw new ApplicationException("Failed to start Parser [" + parserFilepath + "].");
			}
			// Must follow Start, or no OutputDataReceived events are raised.
			parserProcess.BeginOutputReadLine();

			parserInput = new BinaryWriter(parserProcess.StandardInput.BaseStream);
		}

		/// <summary>
		/// Streams from the temp file or the job store while reception may still be writing. The
		/// loop ends only when a read returns 0 after the bytes sent have reached the known job
		/// size. Example: a 10,000-byte job with a 4,096-byte buffer sends 4,096, 4,096 and 1,808
		/// bytes. Once Receiving has completed, checkPageRange becomes true and the next empty read
		/// exits. An empty read before that waits 100 ms and reads again.
		/// </summary>
		private async Task<bool> ParseJob(
			JobProcessing jobProcessing,
			string tempPrintDataForParserFilepath,
			Task stopAnalysis,
			List<JobLanguage> jobLanguages)
		{
			var isTempFile = tempPrintDataForParserFilepath != null;
			var tempFileSize = isTempFile ? new FileInfo(tempPrintDataForParserFilepath).Length : 0L;
			using (var inputFile = isTempFile
				? new FileStream(tempPrintDataForParserFilepath, FileMode.Open)
				: jobStore.Open(jobProcessing.JobInfo.Id))
			{
				var checkPageRange = false;
				var buffer = new byte[receiveConfiguration.BufferSize];
				long totalBytesSentToParser = 0;
				var readCount = 0;
				int readBytes;
				while ((readBytes = await inputFile.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0 || !checkPageRange)
				{
					// Only the first buffer is scanned for the grayscale PJL comment.
					if (readCount++ == 0 && jobLanguages.Contains(JobLanguage.Pjl))
					{
						forceBwInPjl = buffer.LocateFirst(Encoding.UTF8.GetBytes("@PJL COMMENT YST-COLOR=GRAYSCALE")) != -1;
					}

					if (readBytes > 0)
					{
						parserInput.Write(buffer, 0, readBytes);
						totalBytesSentToParser += readBytes;
					}
					else
					{
						await Task.Delay(100).ConfigureAwait(false);
					}

					// Stopping kills the parser and returns false, so RunAsync reports Failed
					// rather than Crashed.
					if (stopAnalysis.IsCompleted)
					{
						logger.Warn("Job analysis was notified to stop.");
						parserProcess.Kill();
						return false;
					}

					if (jobProcessing.Receiving.IsCompleted)
					{
						if (jobProcessing.Failed)
						{
							throw new ReceivingException(
								"TrayNotification_IncomingJobRejected_GeneralError_Message",
								$"Job analysis stopped due to failure in job reception. Job [{jobProcessing.JobInfo.Id}] is incomplete and will be discarded.");
						}

						// With a temp file its length at start is the size; otherwise the size
						// comes from the completed Receiving task.
						var jobSize = isTempFile
							? tempFileSize
							: await jobProcessing.Receiving.ConfigureAwait(false);

						checkPageRange = totalBytesSentToParser >= jobSize.Value;
					}
				}

				//end of input stream
				buffer = null;
			}
			return true;
		}

		private void ProcessParserOutput(object sendingProcess, DataReceivedEventArgs line)
		{
			if (string.IsNullOrEmpty(line.Data))
			{
				return;
			}

			var data = line.Data.Trim();
			logger.Trace("Parsing line [" + data + "].");

			if (!data.StartsWith("Page:"))
			{
				return;
			}

			if (++currentParsedPage >= (inputPageRange.First ?? 1) &&
				 currentParsedPage <= (inputPageRange.Last ?? int.MaxValue))
			{
				ParsePage(data);
			}
		}

		private void WaitForParserResult()
		{
			// Closing input signals the end of data so the parser can finish; a non-zero exit code
			// becomes an ApplicationException.
			parserInput.Close();
			logger.Debug("Waiting for Parser to exit.");
			parserProcess.WaitForExit();
			if (parserProcess.ExitCode != 0)
			{
				throw new ApplicationException($"Failed to analyze job. Parser did not finish correctly. Exit code: [{parserProcess.ExitCode}]." );
			}
		}

		public void Dispose()
		{
			logger.Debug("Disposing [ParserProcessRunner].");
			CloseParser();
		}

		/// <summary>
		/// Null checks let this run from both finally and Dispose without error.
		/// </summary>
		private void CloseParser()
		{
			parserProcess?.Close();
			parserProcess = null;
			parserInput?.Close();
			parserInput = null;
		}
	}
}
