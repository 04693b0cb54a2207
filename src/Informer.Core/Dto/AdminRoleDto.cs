/*
 * Wraps one server reply flag telling whether the user is an administrator.
 */
namespace Informer.Core.Dto
{ 
    public class AdminRoleDto
    {
        public bool IsAdminResult { get; set; }
    }
}
