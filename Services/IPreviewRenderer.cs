/*
 * Declares asynchronous retrieval of a job's preview by job id, alongside a task named
 * cancellation.
 */
namespace Services
{
    using System.Threading.Tasks;
    using Contracts;

    public interface IPreviewRenderer
    {
        Task<JobPreview> GetPreviewInBase64(System.Guid jobId, Task cancellation);
    }
}
