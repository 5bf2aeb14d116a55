/*
 * Exception for a slot overflow. Its public constructor always uses the fixed message "Slots
 * overflowed." and it offers no custom-message overload.
 */
namespace Agent.Common.Exceptions;

[Serializable]
public class SlotsOverflowException : Exception
{
	private const string DefaultMessage = "Slots overflowed.";

	public SlotsOverflowException() :
		base(DefaultMessage)
	{
	}

	protected SlotsOverflowException(System.Runtime.Serialization.SerializationInfo info,
		System.Runtime.Serialization.StreamingContext context)
		: base(info, context)
	{
	}
}
