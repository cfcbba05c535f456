/*
 * Two exceptions that carry only a message: one for a missing item, one for a refused operation.
 */
namespace Oblatix.ManicTime.Shared;

public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}

public class OperationValidationException : Exception
{
    public OperationValidationException(string message) : base(message)
    {
    }
}
