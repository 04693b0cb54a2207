/*
 * Wraps the result of a settings change: a success flag plus an error code and an error message
 * for failures.
 */
namespace Informer.Core.Dto
{
    public class UserSettingsResponseDto
    {
        public UserSettingsResponse ChangeSettingsResult { get; set; }
    }

    public class UserSettingsResponse
    {
        public bool Success { get; set; }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
