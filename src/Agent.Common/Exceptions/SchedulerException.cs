/*
 * Plain exception for scheduler errors. It has message and serialization constructors and carries
 * no extra state.
 */
using System.Runtime.Serialization;

namespace Agent.Common.Exceptions;

[Serializable]
public class SchedulerException : Exception
{
    public SchedulerException()
    {
    }

    public SchedulerException(string message)
        : base(message)
    {
    }

    protected SchedulerException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
