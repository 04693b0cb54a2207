/*
 * Wraps the single boolean that a server reply returns for the SSP user check.
 */
namespace Informer.Core.Dto
{ 
    public class SspUserDto
    {
        public bool IsSspUserResult { get; set; }
    }
}
