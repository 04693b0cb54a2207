/*
 * Lists the outcomes of a file signing attempt: success, or one failure reason.
 */
namespace Informer.Core
{
    public enum SignFileResultCode
    {
        Success,
        NotExistMainFile,
        NotExistsCert,
        NotRightsForCertStore,
        SignError
    }
}
