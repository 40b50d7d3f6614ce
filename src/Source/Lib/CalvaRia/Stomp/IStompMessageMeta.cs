/*
 * STOMP frame headers a message exposes: id, content type and accepted protocol version.
 */
namespace CalvaRia.Stomp
{
    public interface IStompMessageMeta
    {
        string Id { get; set; }

        string ContentType { get; set; }

        string AcceptVersion { get; set; }
    }
}
