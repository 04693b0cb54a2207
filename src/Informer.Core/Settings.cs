/*
 * Connection settings. Valid is true for NTLM with a non-empty Uri, or for any auth type when
 * login, password and Uri are all non-empty.
 */
namespace Informer.Core
{
    public class Settings : ISettings
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string Uri { get; set; }
        public AuthType AuthType { get; set; }
        public bool Valid => AuthType == AuthType.Ntlm && !string.IsNullOrEmpty(Uri)||
            ((!string.IsNullOrEmpty(Login)) && (!string.IsNullOrEmpty(Password)) 
            && (!string.IsNullOrEmpty(Uri)));
    }
}
