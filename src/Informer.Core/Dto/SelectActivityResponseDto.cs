namespace Informer.Core.Dto
{
    /// <summary>
    ///     Класс, описывающий ответ на запрос получения задач
    /// </summary>
    public class SelectActivityResponseDto
    {
        /// <summary>
        ///     Кол-во записей
        /// </summary>
        public int RowsAffected { get; set; }

        /// <summary>
        ///     Коллекция записей
        /// </summary>
        public ActivityDto[] Rows { get; set; }
    }
}
