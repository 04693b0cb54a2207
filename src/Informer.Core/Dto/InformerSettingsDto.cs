/*
 * Wraps the per-user settings that a server reply returns: window-move and logout permissions, the
 * timer and postpone values, and the log folder and logging switch.
 */
namespace Informer.Core.Dto
{ 
    public class InformerSettingsDto
    {
        public InformerSettings GetSettingsByUserResult { get; set; }
    }

    public class InformerSettings
    {
        public bool IsCanMoveWindow { get; set; }

        public bool IsCanLogOut { get; set; }

        public int TimerValueHour { get; set; }

        public int PostponeNotificationsMinutes { get; set; }
        public System.Guid Id { get; set; }
        public string LogPath { get; set; }
        public bool IsLogEnabled { get; set; }
    }
}
