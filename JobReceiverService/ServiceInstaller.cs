/*
 * Adds the service's own components to the container: one settings object behind every
 * configuration interface, the job store, server communication, printing and the job listener with
 * its handlers. Each registration not marked otherwise takes Windsor's default singleton
 * lifestyle, so the whole process shares one instance of it.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Configuration;
using DesktopInterfaceUtils;
using JobListener;
using JobReceiver;
using JobReceiver.Printing;
using JobStores;
using Performance;
using RemoteProxies;

namespace JobReceiverService
{
    /// <summary>
    /// Registers what JobReceiverInstaller leaves to the program: the settings, the job store, the
    /// listener with its handlers, the server proxy and the printing.
    /// </summary>
    public class ServiceInstaller : IWindsorInstaller
    {
        private readonly ServiceSettings settings;

        public ServiceInstaller(ServiceSettings settings)
        {
            this.settings = settings;
        }

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The same ServiceSettings instance is handed out for all six configuration
            // interfaces, so every component reads the one object that Update changes when the
            // config file changes. The two handlers are transient and are reached through typed
            // factories, which Windsor implements from the interfaces alone, so each factory call
            // yields a new handler.
            container.Register(
                Component.For<IConfiguration, IReceiveConfiguration, ILocationConfiguration, IDeliveryConfiguration>()
                    .Forward<IJobStoreConfiguration, ICommonConfiguration>().Instance(settings),
                Component.For<IJobStore>().ImplementedBy<JobStore>(),
                Component.For<IPerformance>().ImplementedBy<ProcessPerformance>(),
                Component.For<IIndentedSerializer>().ImplementedBy<JsonDocumentSerializer>(),
                Component.For<ICommunicationClient>().ImplementedBy<CommunicationClient>(),
                Component.For<IServerProxy>().ImplementedBy<ServerProxy>(),
                Component.For<IServerCache>().ImplementedBy<ServerCache>(),
                Component.For<IOfflinePrinter>().ImplementedBy<OfflinePrinter>(),
                Component.For<IPrinter>().ImplementedBy<Printer>(),
                Component.For<IHttpServer>().ImplementedBy<HttpServer>(),
                Component.For<IDesktopInterfaceTracker>().ImplementedBy<DesktopInterfaceTracker>(),
                Component.For<IJobListener>().ImplementedBy<JobListener.JobListener>(),
                Component.For<LprHandler>().LifestyleTransient(),
                Component.For<LegacyClientHandler>().LifestyleTransient(),
                Component.For<ILprHandlerFactory>().AsFactory(),
                Component.For<ILegacyClientHandlerFactory>().AsFactory());
        }
    }
}
