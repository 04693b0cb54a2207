/*
 * Wraps a contact query reply: the affected row count and the contact rows.
 */
namespace Informer.Core.Dto
{
    internal class SelectContactResponseDto
    {
        public int RowsAffected { get; set; }

        public ContactDto[] Rows { get; set; }

    }
}
