/*
 * Exception naming a value that was not supplied. The property name fills the template, so
 * "BaseUri" gives "BaseUri is not provided.". The parameterless constructor keeps the base
 * message.
 */
using System.Runtime.Serialization;

namespace Agent.Common.Exceptions;

[Serializable]
public class DataIsNotProvidedException : Exception
{
    private const string DefaultMessage = "{0} is not provided.";

    public DataIsNotProvidedException()
    {
    }

    public DataIsNotProvidedException(string propName) : base(string.Format(DefaultMessage, propName))
    {
    }

    protected DataIsNotProvidedException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
    }
}
