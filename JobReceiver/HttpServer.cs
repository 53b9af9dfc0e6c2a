/*
 * Serves the Web API controllers through an HttpListener. Start builds an in-memory Web API
 * pipeline, opens the listener and starts a background accept loop. Each accepted request is
 * handled on its own task: it is copied into an HttpRequestMessage, sent through the pipeline, and
 * the status and body are written back. Create resolves each controller from the Castle kernel and
 * ties its release to the request's disposal. Stop ends the accept loop by stopping the listener.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Castle.MicroKernel;
using Configuration;
using NLog;

namespace JobReceiver
{
    /// <summary>
    /// Hosts the service's Web API controllers (attribute routes) on an HttpListener at the
    /// configured address and HTTP port; the container creates each controller and releases it with
    /// its request.
    /// </summary>
    public class HttpServer : IHttpServer, IHttpControllerActivator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IKernel kernel;
        private readonly IReceiveConfiguration receiveConfiguration;
        /// <summary>
        /// Both of these fields are set by Start; Run and Handle rely on them being set.
        /// </summary>
        private HttpListener listener;
        private HttpMessageInvoker invoker;

        public HttpServer(IKernel kernel, IReceiveConfiguration receiveConfiguration)
        {
            this.kernel = kernel;
            this.receiveConfiguration = receiveConfiguration;
        }

        /// <summary>
        /// Returns false instead of throwing when the pipeline or listener cannot start, for
        /// example when the prefix is refused.
        /// </summary>
        public bool Start()
        {
            try
            {
                var configuration = new HttpConfiguration();
                configuration.MapHttpAttributeRoutes();
                // With this instance as the activator, Web API calls Create for every controller
                // it needs.
                configuration.Services.Replace(typeof(IHttpControllerActivator), this);
                // Builds routes and services now, so a configuration error surfaces inside Start's
                // try rather than on the first request.
                configuration.EnsureInitialized();
                // The Web API server runs in memory; the invoker passes each request through its
                // pipeline with no second socket.
                invoker = new HttpMessageInvoker(new System.Web.Http.HttpServer(configuration));

                var address = receiveConfiguration.ListeningForJobsOnAddress;
                var prefix = $"http://{(address == "0.0.0.0" ? "+" : address)}:{receiveConfiguration.HttpPort}/";
                listener = new HttpListener();
                listener.Prefixes.Add(prefix);
                listener.Start();
                logger.Info($"Taking jobs over HTTP on [{prefix}].");
                // The accept loop runs in the background, so Start returns as soon as the listener
                // is open.
                Task.Run(Run);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Cannot take jobs over HTTP.");
                return false;
            }
        }

        public Task Stop()
        {
            // Stopping the listener turns IsListening false and makes the pending GetContextAsync
            // throw, which ends Run.
            listener?.Stop();
            return Task.FromResult(true);
        }

        public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
        {
            // The kernel resolves the controller, and the controller must go back to the kernel
            // once the request is done.
            var controller = (IHttpController)kernel.Resolve(controllerType);
            // Disposing the request runs this Release, which returns the controller to the kernel.
            request.RegisterForDispose(new Release(() => kernel.ReleaseComponent(controller)));
            return controller;
        }

        private async Task Run()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                // The task is not awaited, so the next request is accepted while this one is
                // handled.
                Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            try
            {
                // The listener's request body is streamed into the message as its content, without
                // being buffered first.
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url)
                {
                    Content = new StreamContent(context.Request.InputStream)
                };
                foreach (var name in context.Request.Headers.AllKeys)
                {
                    var values = context.Request.Headers.GetValues(name);
                    // Headers such as Content-Type are refused on the request's headers; they are
                    // added to the content headers instead.
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                }

                using (var response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    // A response without content is answered with an empty body.
                    var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                }
                // This disposal also runs the Release registered in Create.
                request.Dispose();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to answer an HTTP request.");
                // The status can still change here because Close in the finally block has not yet
                // sent the response.
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                // Close sends the response on every path, including after a failure.
                context.Response.Close();
            }
        }

        /// <summary>
        /// Adapts an Action to IDisposable so that RegisterForDispose can run it.
        /// </summary>
        private sealed class Release : IDisposable
        {
            private readonly Action release;

            public Release(Action release)
            {
                this.release = release;
            }

            public void Dispose() => release();
        }
    }
}
