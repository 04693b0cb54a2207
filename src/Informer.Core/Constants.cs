using System;

namespace Informer.Core
{
    /// <summary>
    /// Константы, необходимые приложению
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Константы статусов активностей
        /// </summary>
        public static class ActivityStatus
        {
            /// <summary>
            /// Завершена
            /// </summary>
            public static Guid Completed = Guid.Parse("4BDBB88F-58E6-DF11-971B-001D60E938C6");

            /// <summary>
            /// Не начата
            /// </summary>
            public static Guid NotStarted = Guid.Parse("384D4B84-58E6-DF11-971B-001D60E938C6");

            /// <summary>
            /// в работе
            /// </summary>
            public static Guid InWork = Guid.Parse("394D4B84-58E6-DF11-971B-001D60E938C6");

            /// <summary>
            /// Отменена
            /// </summary>
            public static Guid Canceled = Guid.Parse("201CFBA8-58E6-DF11-971B-001D60E938C6");

            /// <summary>
            /// На контроле
            /// </summary>
            public static Guid Control = Guid.Parse("DD8E101D-295E-45E7-BD36-31643FEFB369");
        }

        /// <summary>
        /// Константы типов активностей
        /// </summary>
        public static class ActivityType
        {
            /// <summary>
            /// Задача
            /// </summary>
            public static Guid Task = Guid.Parse("FBE0ACDC-CFC0-DF11-B00F-001D60E938C6");

            /// <summary>
            /// Звонок
            /// </summary>
            public static Guid Call = Guid.Parse("E1831DEC-CFC0-DF11-B00F-001D60E938C6");

            /// <summary>
            /// Email
            /// </summary>
            public static Guid Email = Guid.Parse("E2831DEC-CFC0-DF11-B00F-001D60E938C6");
        }

        /// <summary>
        /// Like the status and type ids above, these are compared with the Guids on activities
        /// (IActivity.Category here), so they must equal the identifiers in the server data. The
        /// fields are static but not readonly, so any code can reassign them for the whole process.
        /// </summary>
        public static class ActivityCategory
        {
            public static Guid Familiarization = Guid.Parse("4E94B144-112E-4D56-8253-E728324B2BB7");
            public static Guid Approval = Guid.Parse("2B1A1B42-7A57-4675-ACD8-45426FF2C57A");
        }
    }

}
