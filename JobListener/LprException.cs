/*
 * An exception type that adds nothing to Exception beyond the message and inner-exception
 * constructors.
 */
using System;

namespace JobListener
{
    public class LprException : Exception
    {
        public LprException(string message)
            : base(message)
        {
        }

        public LprException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
