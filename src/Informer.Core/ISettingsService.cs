namespace Informer.Core
{
    /// <summary>
    /// Сервис для работы с настройками
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Получить настройки
        /// </summary>
        /// <returns>Настройки</returns>
        ISettings GetSettings();

        /// <summary>
        /// Задать настройки
        /// </summary>
        /// <param name="settings">Настройки</param>
        void SetSettings(ISettings settings);
    }
}
