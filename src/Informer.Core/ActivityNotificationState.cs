namespace Informer.Core
{
    /// <summary>
    /// Empty is the first member (value 0), so a NotificationType that was never set reads as
    /// Empty.
    /// </summary>
    public enum ActivityNotificationState
    {
        /// <summary>
        /// Пустое
        /// </summary>
        Empty,

        /// <summary>
        /// Новое
        /// </summary>
        New,

        /// <summary>
        /// Близился к выполнению
        /// </summary>
        Deadline,

        /// <summary>
        /// Не в работе
        /// </summary>
        NotInWork,

        /// <summary>
        /// Просрочено
        /// </summary>
        Expired,

        /// <summary>
        /// Завершен
        /// </summary>
        Closed
    }
}
