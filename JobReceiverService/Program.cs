using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Configuration;
using JobReceiver;
using Logging;
using NLog;

namespace JobReceiverService
{
    /// <summary>
    /// The receiving service: takes print jobs until it is stopped (Ctrl+C or the end of its
    /// standard input). Its settings are the appSettings of JobReceiverService.exe.config, read
    /// again when that file changes.
    /// </summary>
    class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        static int Main(string[] args)
        {
            ActivityLogging.SetupActivityIdLayout();
            // Relative paths in the settings are taken from the program's folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            var settings = new ServiceSettings(ReadAppSettings());

            using (var container = new WindsorContainer())
            using (WatchConfigFile(settings))
            {
                container.AddFacility<TypedFactoryFacility>();
                container.Install(new JobReceiverInstaller(), new ServiceInstaller(settings));
                var jobReceiver = container.Resolve<IJobReceiver>();
                if (!jobReceiver.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopInterface.exe"), new Dictionary<string, string>()))
                {
                    logger.Error("The receiving service could not start.");
                    return 1;
                }

                jobReceiver.RunJobRecovery();
                logger.Info("The receiving service is running; Ctrl+C or the end of the standard input stops it.");
                WaitForStop();

                jobReceiver.StopProcessingJobs();
                jobReceiver.StopReceivingJobs().Wait(TimeSpan.FromSeconds(30));
                logger.Info("The receiving service has stopped.");
                return 0;
            }
        }

        private static void WaitForStop()
        {
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            Task.Run(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            });
            stop.Wait();
        }

        private static Dictionary<string, string> ReadAppSettings()
        {
            // Opened anew each time, so a changed file is read as it is now.
            var appSettings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
            return appSettings.AllKeys.ToDictionary(key => key, key => appSettings[key].Value);
        }

        /// <summary>
        /// Reads the settings again when the config file changes; the settings then tell who
        /// listens which keys changed.
        /// </summary>
        private static IDisposable WatchConfigFile(ServiceSettings settings)
        {
            var configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(configFile), Path.GetFileName(configFile));
            FileSystemEventHandler changed = (sender, e) =>
            {
                try
                {
                    logger.Info("The config file changed, reading the settings again.");
                    settings.Update(ReadAppSettings());
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "The changed config file could not be read.");
                }
            };
            // An editor may write a new file in the old one's place.
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Renamed += (sender, e) => changed(sender, e);
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
    }
}
