using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Configuration;
using Contracts;

namespace JobReceiver
{
    /// <summary>
    /// What is known of one print job; kept in the job store beside the job's data.
    /// </summary>
    public class JobInfo
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string QueueName { get; set; }
        public long Size { get; set; }
        public string ReceivedUserName { get; set; }
        public string SafeQUserName { get; set; }
        public string SpoolerId { get; set; }
        public DateTime ReceivingStarted { get; set; }
        public DateTime? Printed { get; set; }
        public bool IsPrinted => Printed.HasValue;
        public bool Is3DJob { get; set; }
        public bool IsParsable { get; set; } = true;
        public List<JobLanguage> JobLanguages { get; set; }
        public FinishingOptions FinishingOptions { get; set; }
        public PrintJobProperties Properties { get; set; }
        public Driver Driver { get; set; }

        /// <summary>
        /// Takes the user name from the title with the configured pattern (its first group).
        /// </summary>
        public void ExtractUserFromTitle(IReceiveConfiguration receiveConfiguration)
        {
            var match = Regex.Match(Title ?? "", receiveConfiguration.UserNameTitlePattern);
            if (match.Success && match.Groups.Count > 1)
            {
                SafeQUserName = match.Groups[1].Value.Trim();
            }
        }
    }

    /// <summary>
    /// A job's info with its data as it arrives.
    /// </summary>
    public class Job
    {
        public Job(JobInfo jobInfo, System.IO.Stream data)
        {
            JobInfo = jobInfo;
            Data = data;
        }

        public JobInfo JobInfo { get; }
        public System.IO.Stream Data { get; }
    }

    /// <summary>
    /// A job rejected for a reason the user is told of: Message is the resource key of the
    /// notification, LogMessage what the log says.
    /// </summary>
    public class ReceivingException : Exception
    {
        public ReceivingException(string message, string logMessage, string notificationTitle = null)
            : base(message)
        {
            LogMessage = logMessage;
            NotificationTitle = notificationTitle;
        }

        public string LogMessage { get; }
        public string NotificationTitle { get; }
    }

    public class GhostscriptInfo
    {
        public bool Installed { get; set; }
        public string Version { get; set; }
        public string PathToExecutable { get; set; }
    }
}
