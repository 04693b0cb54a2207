/*
 * Round-trips settings through SettingsService's user config file: one instance saves them and a
 * new instance reads them back. The test then checks each field and that the file holds no
 * plain-text password. The caller encrypts the password before saving and decrypts it after
 * reading.
 */
using System.IO;
using Xunit;

namespace Informer.Core.Tests
{
    public class SettingsServiceTests
    {
        [Fact]
        public void SavedSettingsAreReadBackWithTheirPasswordEncrypted()
        {
            var path = SettingsService.UserConfigPath;
            try
            {
                new SettingsService().SetSettings(new Settings
                {
                    Uri = "http://127.0.0.1:5080",
                    AuthType = AuthType.Ntlm,
                    Login = "Supervisor",
                    Password = SettingsService.Encrypt("Пароль-123")
                });

                var settings = new SettingsService().GetSettings();

                Assert.Equal("http://127.0.0.1:5080", settings.Uri);
                Assert.Equal(AuthType.Ntlm, settings.AuthType);
                Assert.Equal("Supervisor", settings.Login);
                Assert.Equal("Пароль-123", SettingsService.Decrypt(settings.Password));
                Assert.DoesNotContain("Пароль-123", File.ReadAllText(path));
            }
            finally
            {
                // Removes the file so the next run starts with no saved settings.
                File.Delete(path);
            }
        }
    }
}
