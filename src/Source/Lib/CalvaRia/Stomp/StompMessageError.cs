/*
 * Holds a session identifier and error text, both fixed at construction.
 */
namespace CalvaRia.Stomp
{
    public class StompErrorMessage
    {
        public StompErrorMessage(string session, string message)
        {
            Session = session;
            Message = message;
        }

        public string Session { get; }
        public string Message { get; }
    }
}
