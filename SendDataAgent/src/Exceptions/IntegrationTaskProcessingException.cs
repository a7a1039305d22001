/*
 * Defines an exception for integration task processing failures; its four constructors only
 * forward to Exception, including the protected one that rebuilds an instance from serialization
 * data.
 */
using System;
using System.Runtime.Serialization;

namespace SendDataAgent.Exceptions
{
    public class IntegrationTaskProcessingException
        : Exception
    {
        public IntegrationTaskProcessingException()
        {
        }

        public IntegrationTaskProcessingException(string message) : base(message)
        {
        }

        public IntegrationTaskProcessingException(string message, Exception inner) : base(message, inner)
        {
        }

        protected IntegrationTaskProcessingException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
