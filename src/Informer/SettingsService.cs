/*
 * Loads and saves the login settings as XML setting elements in the per-user config file, falling
 * back to the application's own config for reading when no user file exists yet. Reading tolerates
 * absent values, which come back null, while saving rewrites the whole file. Passwords are
 * protected with Windows DPAPI for the current user and stored as Base64; callers encrypt before
 * saving and decrypt only before logging in.
 */
using Informer.Core;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Informer
{
    /// <summary>
    /// Сервис настроек, хранящихся в пользовательском user.config; пароль хранится зашифрованным
    /// </summary>
    public class SettingsService : ISettingsService
    {
        /// <inheritdoc />
        public ISettings GetSettings()
        {
            var path = File.Exists(UserConfigPath) ? UserConfigPath : AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Every setting element anywhere in the file is keyed by its name attribute, and
            // ToDictionary throws if two share a name.
            var values = XDocument.Load(path).Descendants("setting").ToDictionary(s => (string)s.Attribute("name"), s => (string)s.Element("value"));
            string Value(string name) => values.TryGetValue(name, out var value) ? value : null;
            // The TryParse result is ignored, so a missing or unknown AuthType leaves the enum's
            // default value.
            Enum.TryParse(Value(nameof(ISettings.AuthType)), out AuthType authType);
            return new Settings
            {
                Login = Value(nameof(ISettings.Login)),
                Password = Value(nameof(ISettings.Password)),
                Uri = Value(nameof(ISettings.Uri)),
                AuthType = authType
            };
        }

        /// <inheritdoc />
        public void SetSettings(ISettings settings)
        {
            // A null value is written as an empty element, so it reads back as an empty string
            // rather than null.
            XElement Setting(string name, string value) =>
                new XElement("setting", new XAttribute("name", name), new XAttribute("serializeAs", "String"), new XElement("value", value ?? string.Empty));
            var path = UserConfigPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is rebuilt from scratch with only these four settings, so anything else it
            // held is dropped.
            new XDocument(new XElement("configuration", new XElement("userSettings", new XElement("Informer.Properties.Settings",
                Setting(nameof(ISettings.Login), settings.Login),
                Setting(nameof(ISettings.Password), settings.Password),
                Setting(nameof(ISettings.Uri), settings.Uri),
                Setting(nameof(ISettings.AuthType), settings.AuthType.ToString()))))).Save(path);
        }

        /// <summary>
        /// Пользовательский user.config, тот же, что удаляет выход из учётной записи
        /// </summary>
        public static string UserConfigPath =>
            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;

        /// <summary>
        /// Зашифровать пароль для текущего пользователя
        /// </summary>
        public static string Encrypt(string password)
        {
            // DPAPI with CurrentUser scope ties the ciphertext to the Windows account, so only
            // that same account can decrypt it; null or empty input passes through unchanged.
            return string.IsNullOrEmpty(password)
                ? password
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Расшифровать пароль, чтобы войти
        /// </summary>
        public static string Decrypt(string password)
        {
            // Throws if the stored text is not Base64 or was protected under another account.
            return string.IsNullOrEmpty(password)
                ? password
                : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(password), null, DataProtectionScope.CurrentUser));
        }
    }
}
