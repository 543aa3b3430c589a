/*
 * Reads the logoutConfiguration section of the application's configuration file. GetInstance
 * returns that section, or null when the configuration has no such section, and Logouts gives its
 * logouts collection. Each entry must carry a logoutURL attribute, and the collection creates
 * LogoutConfigurationElement objects and keys them by that URL.
 */
using System.Configuration;

namespace EVROLIN.Login
{
    public class LogoutConfigurationSection : ConfigurationSection
    {
        public static LogoutConfigurationSection GetInstance()
        {
            return (LogoutConfigurationSection)ConfigurationManager.GetSection("logoutConfiguration");
        }

        [ConfigurationProperty("logouts")]
        [ConfigurationCollection(typeof(LogoutConfigurationElement))]
        public LogoutConfigurationElementCollection Logouts
        {
            get { return (LogoutConfigurationElementCollection)this["logouts"]; }
        }
    }

    public class LogoutConfigurationElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new LogoutConfigurationElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((LogoutConfigurationElement)element).LogoutURL;
        }
    }

    public class LogoutConfigurationElement : ConfigurationElement
    {
        [ConfigurationProperty("logoutURL", IsRequired = true)]
        public string LogoutURL
        {
            get { return (string)this["logoutURL"]; }
        }
    }
}
