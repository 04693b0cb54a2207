namespace Informer.Core
{
    /// <summary>
    /// SuccessRunning is value 0, so a default value reads as success.
    /// </summary>
    internal enum FileActionsStatus
    {
        SuccessRunning, //Успешно запущен
        Error, // Ошибка
        WordNotInstalled, //Word не установлен
        FileSaved, //Файл успешно сохранен
        ErrorAlreadyOpen,//Уже открыт
    }
}
