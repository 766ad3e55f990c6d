// Stand-in for the Chronicle logging library (not served by any registry): an exception whose message is meant for the caller.
namespace Chronicle.ExceptionManagement;

public class CustomException : Exception
{
    public CustomException(string message) : base(message)
    {
    }
}
