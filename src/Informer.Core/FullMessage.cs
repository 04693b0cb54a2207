/*
 * Envelope with a type, a target and an array of Message arguments.
 */
namespace Informer.Core
{
    public class FullMessage
    {
        public string type { get; set; }
        public string target { get; set; }
        public Message[] arguments { get; set; }
    }
}
