/*
 * Carries one activity's data with no logic: title, start and due dates, an owner kept as text,
 * Guid references to related records such as type and status, and a notification state.
 */
using System;

namespace Informer.Core
{
    /// <summary>
    /// Активность
    /// </summary>
    public class Activity : IActivity
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public string Owner { get; set; }
        public Guid Priority { get; set; }
        public Guid Type { get; set; }
        public Guid Status { get; set; }
        public Guid Author { get; set; }
        public Guid Category { get; set; }
        public Guid Document { get; set; }
        public ActivityNotificationState NotificationType { get; set; }
    }
}
