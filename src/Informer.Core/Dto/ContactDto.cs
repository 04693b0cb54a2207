using System;

namespace Informer.Core.Dto
{
    /// <summary>
    /// One row of SelectContactResponseDto.Rows; internal to this assembly.
    /// </summary>
    internal class ContactDto
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        public string Name{ get; set; }
    }
}
