/*
 * Holds one activity record, such as an element of SelectActivityResponseDto.Rows: its identifier,
 * title, start and due dates, and lookup-valued references like owner, priority, status and
 * category.
 */
using System;

namespace Informer.Core.Dto
{
    public class ActivityDto
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime DueDate { get; set; }

        public LookupValueDto Owner { get; set; }

        public LookupValueDto Priority { get; set; }

        public LookupValueDto Type { get; set; }

        public LookupValueDto Status { get; set; }

        public LookupValueDto Author { get; set; }

        public LookupValueDto Category { get; set; }

        public LookupValueDto Document { get; set; }
    }
}
