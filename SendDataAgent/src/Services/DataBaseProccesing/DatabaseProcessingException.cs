/*
 * Exception type for database processing failures, with the four standard constructors, including
 * one that wraps an inner exception and the serialization constructor.
 */
namespace SendDataAgent.Services.DataBaseProccesing;

using System;

public class DatabaseProcessingException : Exception
{
    public DatabaseProcessingException() : base()
    {
    }

    public DatabaseProcessingException(string message) : base(message)
    {
    }

    public DatabaseProcessingException(string message, Exception inner) : base(message, inner)
    {
    }

    protected DatabaseProcessingException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
}
