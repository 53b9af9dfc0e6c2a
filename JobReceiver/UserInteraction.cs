using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;
using DesktopInterfaceUtils;
using Localization.Properties;
using NLog;

namespace JobReceiver
{
    /// <summary>
    /// The service's side of the desktop program: it keeps the desktop program running in the
    /// users' sessions. The channel to the desktop program is not part of this build, so no user
    /// is asked for input and notifications go to the log.
    /// </summary>
    public class UserInteraction : IUserInteraction
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IDesktopInterfaceLauncher desktopInterfaceLauncher;
        private Dictionary<string, string> userNameCache;

        public UserInteraction(IDesktopInterfaceLauncher desktopInterfaceLauncher)
        {
            this.desktopInterfaceLauncher = desktopInterfaceLauncher;
        }

        public bool Start(string uiPath, Dictionary<string, string> userNameCache)
        {
            this.userNameCache = userNameCache ?? new Dictionary<string, string>();
            desktopInterfaceLauncher.StartChecker(uiPath);
            return true;
        }

        public Task GetUserInput(JobProcessing jobProcessing)
        {
            logger.Debug($"No desktop program to ask for input on job [{jobProcessing.JobId}], continuing.");
            return Task.CompletedTask;
        }

        public void Notify(string userName, string title, string message, NotificationType notificationType)
        {
            logger.Info($"Notification [{notificationType}] for [{userName}]: {title} - {Resources.ResourceManager.GetString(message) ?? message}");
        }

        public Dictionary<string, string> Stop(string newUiPath)
        {
            desktopInterfaceLauncher.StopChecker();
            return userNameCache;
        }
    }
}
