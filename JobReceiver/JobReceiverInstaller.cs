/*
 * Registers the job receiving services with a Castle Windsor container, mapping each interface to
 * its implementation. Registrations without a lifestyle use Windsor's default singleton lifestyle.
 * The process runner, the job analyzers and the HTTP controller are transient, so each resolve
 * creates a new instance. Job analyzers are obtained through a typed factory whose selector
 * chooses among the three analyzer registrations.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using DesktopInterfaceUtils;
using JobReceiver.PrintQueues;
using RemoteProxies;

namespace JobReceiver
{
    public class JobReceiverInstaller : IWindsorInstaller
    {
        public void Install(Castle.Windsor.IWindsorContainer container,
            Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            container.Register(Component.For<IPrintQueuesUpdater>().ImplementedBy<WindowsPrintQueuesUpdater>());

            container.Register(
                Component.For<IWindowsProcessLauncher>().ImplementedBy<WindowsProcessLauncher>());

            container.Register(
                Component.For<IDesktopInterfaceLauncher>().ImplementedBy<WindowsDesktopInterfaceLauncher>()
                    .LifestyleSingleton());

            // The global:: prefix is needed because the namespace and the class are both named
            // JobReceiver, and the bare name would resolve to the namespace.
            container.Register(Component.For<IJobReceiver>().ImplementedBy<global::JobReceiver.JobReceiver>());

            container.Register(
                Component.For<IBufferExtractor>().ImplementedBy<BufferExtractor>());
            container.Register(
                Component.For<IFinishingOptionParser>().ImplementedBy<FinishingOptionParser>());
            container.Register(Component.For<IDriverParser>().ImplementedBy<DriverParser>());
            container.Register(Component.For<IGhostScriptParser>().ImplementedBy<GhostScriptParser>());
            container.Register(
                Component.For<IParserProcessRunner>().ImplementedBy<ParserProcessRunner>().LifeStyle
                    .Transient);

            container.Register(
                Component.For<IJobBufferCollector>().ImplementedBy<JobBufferCollector>());

            // AsFactory makes Windsor generate the factory implementation, and JobAnalyzerSelector
            // decides which IJobAnalyzer component each factory call resolves.
            container.Register(
                Component.For<IJobAnalyzerFactory>()
                    .AsFactory(c => c.SelectedWith(new JobAnalyzerSelector())));
            // A new analyzer is created for each factory call. When IJobAnalyzer is resolved
            // directly instead, Windsor picks the first registration, OtherAnalyzer.
            container.Register(
                Component.For<IJobAnalyzer>().ImplementedBy<OtherAnalyzer>().LifestyleTransient());
            container.Register(
                Component.For<IJobAnalyzer>().ImplementedBy<PclXpsAnalyzer>().LifestyleTransient());
            container.Register(
                Component.For<IJobAnalyzer>().ImplementedBy<PostScriptPdfAnalyzer>()
                    .LifestyleTransient());

            container.Register(
                Component.For<IJobAnalyzer3D>().ImplementedBy<JobAnalyzer3D>());
            container.Register(
                Component.For<IJobLanguageDetector>().ImplementedBy<JobLanguageDetector>());

            container.Register(Component.For<IUserInteraction>().ImplementedBy<UserInteraction>());
            container.Register(Component.For<IJobRecovery>().ImplementedBy<JobRecovery>());
            container.Register(Component.For<IJobFinisher>().ImplementedBy<JobFinisher>());

            container.Register(Component.For<IJobTransferSender>().ImplementedBy<JobTransferSender>());

            // The controller is registered under its own concrete type and is transient, so each
            // resolve gets a new instance.
            container.Register(Component.For<HttpReceiveJobController>().LifestyleTransient());
        }
    }
}
