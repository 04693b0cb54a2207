/*
 * Holds one system setting row: its identifier and its integer value.
 */
using System;

namespace Informer.Core.Dto
{
    public class SysSettingDto
    {
        public Guid Id { get; set; }

        public int IntegerValue { get; set; }
    }
}
