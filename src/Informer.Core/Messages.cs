/*
 * A message with an id, body text and a header that holds the sender's name.
 */
using Newtonsoft.Json;

namespace Informer.Core
{
    public class Message
    {
        public string Id { get; set; }
        public MessageHeader Header { get; set; }
        public string Body { get; set; }
    }

    public class MessageHeader
    {
        public string Sender { get; set; }
    }
}
