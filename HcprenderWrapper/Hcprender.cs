/*
 * Wraps one native render context for its lifetime: the constructor creates a client context, and
 * Render stores the options, pushes them into the context through Initialize, then renders the job
 * file and reports success as a bool. The job input and output paths are derived from the stored
 * options, so Initialize must run before either path property is read. Disposal frees the native
 * context at most once, from Dispose or the finalizer. A failure while creating the context,
 * setting options or freeing the context ends the process with exit code -1, while a failed render
 * only returns false.
 */
using System;
using System.IO;

namespace HcprenderWrapper
{
    public class Hcprender : IHcprender, IDisposable
    {
        public Hcprender()
        {
            try
            {
                // Any exception from the native call, such as the library failing to load, ends
                // the process instead of leaving a zero context behind.
                context = HcprenderApi.hcprender_new_context(ContextType.RENDER_CONTEXT_TYPE_CLIENT);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Hcprender failed to initialize hcprender context [{e.Message}].");
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Passes false, but Dispose(bool) frees the native context either way because there are no
        /// managed resources to skip.
        /// </summary>
        ~Hcprender()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both paths read the options field, so they are valid only after Initialize has assigned
        /// it; for example, store path "/jobs" and a job guid G give "/jobs/G.job".
        /// </summary>
        private string PathToJob => Path.Combine(options.JobStorePath, options.JobId.ToString() + ".job");
        private string PathToRenderedJob => Path.Combine(options.OutputPath, options.JobId.ToString() + ".out");

        public bool Render(Options options)
        {
            try
            {
                Console.WriteLine($"Starting job ({options.JobId}) rendering.");
                Initialize(options);

                // PathToJob resolves here only because Initialize assigned options on the line
                // above.
                var result = HcprenderApi.hcprender_render(context, options.PrinterVendor, PathToJob);
                // Any code other than OK is logged and reported as false; the context keeps the
                // options already set on it.
                if (result != RenderResult.RENDER_RESULT_OK)
                {
                    Console.WriteLine($"Render failed for job ({options.JobId}) with result: {result}");
                    return false;
                }

                Console.WriteLine($"Job ({options.JobId}) rendering has finished.");
            }
            catch (Exception e)
            {
                // Exceptions from Initialize never arrive here, because Initialize handles them
                // itself by exiting the process.
                Console.WriteLine($"Failed to render job ({options.JobId}) with exception: {e.Message}.");
                return false;
            }

            return true;
        }

        private void Initialize(Options options)
        {
            // Must be assigned before PathToRenderedJob is read on the next line.
            this.options = options;
            try
            {
                HcprenderApi.hcprender_set_output_file(context, PathToRenderedJob);
                HcprenderApi.hcprender_set_output_type(context, options.OutputType);
                HcprenderApi.hcprender_set_grayscale(context, options.Grayscale ? 1 : 0);

                // Zero or negative copies leave the context's copy setting untouched; the Int32
                // that the native setter returns is discarded.
                if (options.Copies > 0) { HcprenderApi.hcprender_set_copies(context, options.Copies); }
                HcprenderApi.hcprender_set_duplex(context, options.Side);

                // Ignore means the option is never sent; any other value is sent as its enum
                // member name, so Left2 becomes the string "Left2".
                if (options.Punching != SafeQCloudPunching.Ignore) { HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.punchingOption, options.Punching.ToString()); }
                if (options.Stapling != SafeQCloudStapling.Ignore) { HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.staplingOption, options.Stapling.ToString()); }
                // Watermark is null unless Parse received 15 arguments; in that case all five
                // watermark values are sent.
                if (options.Watermark != null)
                {
                    HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.watermarkTextOption, options.Watermark.Text);
                    HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.watermarkColorOption, options.Watermark.Color);
                    HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.watermarkSizeOption, options.Watermark.Size);
                    HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.watermarkPositionOption, options.Watermark.Position);
                    HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.watermarkAngleOption, options.Watermark.Angle);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Hcprender couldn't initialize options with exception: {e.Message}.");
                Environment.Exit(-1);
            }
        }

        // Context

        private IntPtr context = IntPtr.Zero;

        // Options

        private Options options;

        // IDisposable

        private bool disposedValue;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second Dispose call, or finalization after Dispose, do nothing.
            if (!disposedValue)
            {
                if (context != IntPtr.Zero)
                {
                    try { HcprenderApi.hcprender_free_context(context); }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Hcprender failed to free context with exception: {e.Message}.");
                        Environment.Exit(-1);
                    }
                }
                // Cleared even when the pointer was already zero, so the same handle is never
                // freed twice.
                context = IntPtr.Zero;
                disposedValue = true;
            }
        }
    }
}
