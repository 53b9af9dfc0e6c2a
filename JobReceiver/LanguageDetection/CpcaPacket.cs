/*
 * Immutable holder for one CPCA packet's operation code and parameter length as read from its
 * header, logging each packet created at trace level.
 */
using NLog;

namespace JobReceiver.LanguageDetection
{
    public class CpcaPacket
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public int OperationCode { get; }
        public int ParameterLength { get; }

        public CpcaPacket(int operationCode, int parameterLength)
        {
            OperationCode = operationCode;
            ParameterLength = parameterLength;
            logger.Trace("CPCA packet found: operationcode={0}, parameterlength={1}", OperationCode, ParameterLength);
        }
    }
}
