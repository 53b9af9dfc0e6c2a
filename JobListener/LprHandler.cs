/*
 * Plays the receiving side of LPD for one job: reads the receive-job command with its queue, then
 * loops over subcommands until both the control file and the data file have arrived, in either
 * order. The control file is parsed in memory for user and title; the data file streams into the
 * job store. Every read gives up after WaitForDataTimeout, so a silent sender ends as a failure
 * that deletes what was stored.
 */
using Common;
using Configuration;
using JobReceiver;
using JobStores;
using NLog;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace JobListener
{
    /// <summary>
    /// Receives one job as RFC 1179 describes it: the receive-job command names the queue, the
    /// control file gives the user and the title, the data file goes into the job store as it
    /// arrives. Every command and file is acknowledged with a zero byte.
    /// </summary>
    public class LprHandler : IHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// receiveJob and receiveControlFile share the value 2; they are told apart by position,
        /// the first line being a command and the later ones subcommands.
        /// </summary>
        private const byte receiveJob = 0x02;
        private const byte abortJob = 0x01;
        private const byte receiveControlFile = 0x02;
        private const byte receiveDataFile = 0x03;

        private readonly IJobStore jobStore;
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IConfiguration configuration;

        public LprHandler(IJobStore jobStore, IReceiveConfiguration receiveConfiguration, IConfiguration configuration)
        {
            this.jobStore = jobStore;
            this.receiveConfiguration = receiveConfiguration;
            this.configuration = configuration;
        }

        public JobProcessing Start(NetworkStream source, Guid jobId, string sourceAddress)
        {
            var jobProcessing = new JobProcessing(new JobInfo
            {
                Id = jobId,
                ReceivingStarted = DateTime.UtcNow,
                SpoolerId = configuration.SpoolerId
            });
            // Initializing is marked finished only once the control file is read, so user and
            // title are set by then.
            Task.Run(() => Receive(source, jobProcessing, sourceAddress));
            return jobProcessing;
        }

        private async Task Receive(NetworkStream source, JobProcessing jobProcessing, string sourceAddress)
        {
            var jobInfo = jobProcessing.JobInfo;
            bool controlFileReceived = false;
            long? size = null;
            try
            {
                var command = await ReadLine(source).ConfigureAwait(false);
                // The command line is code 2 followed by the queue name, for example "\x02lp\n"
                // gives queue lp; any other code ends the job.
                if (command == null || command[0] != (char)receiveJob)
                {
                    throw new LprException($"Unsupported LPR command [{command}] from [{sourceAddress}].");
                }
                jobInfo.QueueName = command.Substring(1).Trim();
                await Acknowledge(source).ConfigureAwait(false);

                // size stays null until the data file is stored, so the loop runs until both files
                // have come.
                while (!controlFileReceived || size == null)
                {
                    var subcommand = await ReadLine(source).ConfigureAwait(false);
                    // A closed or silent connection reads as null and is treated like an explicit
                    // abort from the sender.
                    if (subcommand == null || subcommand[0] == (char)abortJob)
                    {
                        throw new LprException($"Job [{jobInfo.Id}] was not completed by its sender.");
                    }

                    // The count is the number after the code up to the first space: "\x032048
                    // dfA001host" gives 2048 bytes. Text that is not a number throws and fails the
                    // job.
                    var count = long.Parse(subcommand.Substring(1).Split(' ')[0]);
                    // The subcommand is acknowledged before its file's bytes are read, since the
                    // sender waits for that byte before sending them.
                    await Acknowledge(source).ConfigureAwait(false);
                    if (subcommand[0] == (char)receiveControlFile)
                    {
                        var controlFile = new MemoryStream();
                        await CopyExactly(source, controlFile, count).ConfigureAwait(false);
                        ReadControlFile(receiveConfiguration.LprEncoding.GetString(controlFile.ToArray()), jobInfo);
                        controlFileReceived = true;
                        jobProcessing.InitializingFinished();
                    }
                    else if (subcommand[0] == (char)receiveDataFile)
                    {
                        using (var data = jobStore.Create(jobInfo.Id))
                        {
                            await CopyExactly(source, data, count).ConfigureAwait(false);
                        }
                        size = count;
                    }
                    else
                    {
                        throw new LprException($"Unsupported LPR subcommand [{subcommand}].");
                    }

                    // Each file ends with a zero byte, which is acknowledged as well.
                    if (await ReadByte(source).ConfigureAwait(false) != 0)
                    {
                        throw new LprException("A file was not ended with a zero byte.");
                    }
                    await Acknowledge(source).ConfigureAwait(false);
                }

                // size is set here because the loop only ends after the data file was stored.
                jobInfo.Size = size.Value;
                await jobStore.TrySave(jobInfo.Id, jobInfo).ConfigureAwait(false);
                logger.Info($"Job [{jobInfo.Id}] of [{jobInfo.ReceivedUserName}] received from [{sourceAddress}], size [{size}].");
                jobProcessing.ReceivingFinished(size);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Receiving job [{jobInfo.Id}] failed.");
                // Any failure, protocol errors included, deletes the job's files before it is
                // reported.
                await jobStore.DeleteJob(jobInfo.Id).ConfigureAwait(false);
                jobProcessing.ReceivingFailed();
            }
        }

        /// <summary>
        /// P gives the user, T the title (else J the job name, else N the file name).
        /// </summary>
        private static void ReadControlFile(string controlFile, JobInfo jobInfo)
        {
            // Lines under two characters carry no value and are skipped, and when a code repeats
            // its last line wins. With T missing and both J and N present, the title is J's value.
            string jobName = null, fileName = null;
            foreach (var line in controlFile.Split('\n'))
            {
                if (line.Length < 2)
                {
                    continue;
                }
                var value = line.Substring(1);
                switch (line[0])
                {
                    case 'P':
                        jobInfo.ReceivedUserName = value;
                        break;
                    case 'T':
                        jobInfo.Title = value;
                        break;
                    case 'J':
                        jobName = value;
                        break;
                    case 'N':
                        fileName = value;
                        break;
                }
            }
            jobInfo.Title = jobInfo.Title ?? jobName ?? fileName;
            jobInfo.SafeQUserName = jobInfo.ReceivedUserName;
        }

        private async Task CopyExactly(Stream source, Stream target, long count)
        {
            // The buffer never exceeds the file: for a 200-byte control file and a 65536 buffer it
            // holds 200 bytes; Math.Max keeps it at one byte when count is 0, where the loop does
            // not run.
            var buffer = new byte[Math.Min(configuration.BufferSize, Math.Max(count, 1))];
            var timeout = TimeSpan.FromMilliseconds(receiveConfiguration.WaitForDataTimeout);
            while (count > 0)
            {
                var reading = source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, count));
                // A timeout and an ended stream both yield 0 and fail the copy; the timed-out read
                // is left pending, not cancelled.
                var read = await reading.Before(timeout).ConfigureAwait(false) ? await reading.ConfigureAwait(false) : 0;
                if (read == 0)
                {
                    throw new LprException($"The connection ended with [{count}] bytes of a file missing.");
                }
                await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                count -= read;
            }
        }

        private async Task<string> ReadLine(Stream source)
        {
            var line = new MemoryStream();
            int value;
            // The newline is consumed but not kept. At the end of the stream or after a timeout a
            // partial line is still returned, and nothing read at all gives null.
            while ((value = await ReadByte(source).ConfigureAwait(false)) != '\n')
            {
                if (value < 0)
                {
                    return line.Length > 0 ? receiveConfiguration.LprEncoding.GetString(line.ToArray()) : null;
                }
                line.WriteByte((byte)value);
            }
            return receiveConfiguration.LprEncoding.GetString(line.ToArray());
        }

        private async Task<int> ReadByte(Stream source)
        {
            var value = new byte[1];
            var reading = source.ReadAsync(value, 0, 1);
            // -1 stands for both a timeout and the end of the stream, so callers cannot tell them
            // apart.
            if (!await reading.Before(TimeSpan.FromMilliseconds(receiveConfiguration.WaitForDataTimeout)).ConfigureAwait(false))
            {
                return -1;
            }
            return await reading.ConfigureAwait(false) == 1 ? value[0] : -1;
        }

        private static Task Acknowledge(Stream source)
        {
            // A new one-byte array is all zero, which is the positive acknowledgement the sender
            // expects.
            return source.WriteAsync(new byte[1], 0, 1);
        }
    }
}
