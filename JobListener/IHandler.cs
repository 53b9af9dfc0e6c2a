/*
 * Contracts for handlers that start processing a job from a network stream, and for the two
 * factories that create these handlers and take them back afterwards.
 */
using JobReceiver;
using System;
using System.Net.Sockets;

namespace JobListener
{
    public interface IHandler
    {
        JobProcessing Start(NetworkStream source, Guid jobId, string sourceAddress);
    }

    public interface ILprHandlerFactory
    {
        LprHandler Create();

        void Release(IHandler component);
    }

    public interface ILegacyClientHandlerFactory
    {
        LegacyClientHandler Create();

        void Release(IHandler component);
    }


}
