namespace Informer.Core
{
    /// <summary>
    /// Сообщение странице через сервер .NET Core
    /// </summary>
    public class Msg
    {
        public string body { get; set; }
        public string header { get; set; }
    }
}
