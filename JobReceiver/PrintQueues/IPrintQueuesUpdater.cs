namespace JobReceiver.PrintQueues
{
    /// <summary>
    /// Keeps the local print queues in line with the server's devices.
    /// </summary>
    public interface IPrintQueuesUpdater
    {
        void Start();
        void Stop();
    }
}
