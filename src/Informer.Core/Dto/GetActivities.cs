/*
 * Wraps the array of activity records that a server reply returns.
 */
namespace Informer.Core.Dto
{ 
    public class GetActivities
    {
        public GetActivitiesResult[] GetActivitiesResult { get; set; }
    }
}
