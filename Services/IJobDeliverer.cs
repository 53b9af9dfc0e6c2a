/*
 * Declares asynchronous printing of a job for a request, taking a progress source and returning an
 * attempt.
 */
namespace Services
{
    using System.Threading.Tasks;
    using Common;
    using Contracts;

    public interface IJobDeliverer
    {
        Task<PrintAttempt> Print(PrintRequest request, Job job, IJobDeliveryProgressSource jobDeliveryProgressSource);
    }
}
