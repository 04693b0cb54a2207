/*
 * Carries the log path and logging switch for a settings change request.
 */
namespace Informer.Core.Dto
{
    public class UserSettingsRequestDto
    {
        public string LogPath { get; set; }

        public bool IsLogEnabled { get; set; }
    }
}
