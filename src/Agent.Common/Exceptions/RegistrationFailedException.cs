/*
 * Exception for a failed registration. Details "denied" produce "Registration failed. Details:
 * denied". Null or empty details leave just "Registration failed.".
 */
namespace Agent.Common.Exceptions;

[Serializable]
public class RegistrationFailedException : Exception
{
    private const string DefaultMessage = "Registration failed.";

    public RegistrationFailedException()
        : base(DefaultMessage)
    {
    }

    public RegistrationFailedException(string details) :
        base($"{DefaultMessage}{(string.IsNullOrEmpty(details) ? string.Empty : $" Details: {details}")}")
    {
    }

    protected RegistrationFailedException(System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
    }
}
