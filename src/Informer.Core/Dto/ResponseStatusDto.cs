/*
 * Holds a server response status: a numeric code and a message, with the exception and URL fields
 * kept as untyped objects.
 */
namespace Informer.Core.Dto
{
    /// <summary>
    /// статус ответа
    /// </summary>
    internal class ResponseStatusDto
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public object Exception { get; set; }

        public object PasswordChangeUrl { get; set; }

        public object RedirectUrl { get; set; }

    }
}
