/*
 * Wraps a system setting query reply: the row count and integer-valued setting rows.
 */
namespace Informer.Core.Dto
{
    public class SelectSysSettingResponseDto
    {
        public int RowsAffected { get; set; }

        public SysSettingDto[] Rows { get; set; }
    }
}
