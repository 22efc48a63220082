/*
 * Application exception carrying only a message, so callers can catch it separately.
 */
namespace Mimerex
{
    public class CSVReaderException : System.ApplicationException
    {
        public CSVReaderException(string message) : base(message) { }
    }
}
