/*
 * Exception for a failed connection. The details constructor appends the text after a fixed
 * prefix: details "timeout" give "Connection failed. Details: timeout". Null or empty details give
 * the prefix alone.
 */
namespace Agent.Common.Exceptions;

[Serializable]
public class ConnectionFailedException : Exception
{
    private const string DefaultMessage = "Connection failed.";

    public ConnectionFailedException()
        : base(DefaultMessage)
    {
    }

    public ConnectionFailedException(string details) :
        base($"{DefaultMessage}{(string.IsNullOrEmpty(details) ? string.Empty : $" Details: {details}")}")
    {
    }

    protected ConnectionFailedException(System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
    }
}
