// Stand-in for the company library Core.Exceptions: exceptions that the web host maps to 404 and 400.
namespace Core.Exceptions;

public class NotFoundException : Exception
{
    public NotFoundException()
    {
    }

    public NotFoundException(string message) : base(message)
    {
    }
}

public class NotValidException : Exception
{
    public NotValidException()
    {
    }

    public NotValidException(string message) : base(message)
    {
    }
}
