/*
 * Generic result of a server call: a response value plus its result code.
 */
namespace Informer.Core
{
    public class SendQueryResult <T>
    {
        public T Response { get; set; }
        public ResponseResultCode Code { get; set; }
    }
}
