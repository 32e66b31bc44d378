// Stand-in for SharePoint's single sign-on API (SharePoint is the host and is not rebuilt here).
// It holds only the members that the provider and the web parts use.
using System;
using System.Configuration;
using System.Security;

namespace Microsoft.SharePoint.Portal.SingleSignon
{
    /// <summary>The contract the host calls a single sign-on provider through.</summary>
    public interface ISsoProvider
    {
        Application.ApplicationInfo[] GetApplicationDefinitions();
        Application.ApplicationField[] GetApplicationFields(string AppID);
        Application.ApplicationInfo GetApplicationInfo(string AppID);
        Uri GetCredentialManagementURL(string AppID);
        SsoCredentials GetCredentials(string AppID);
        SsoCredentials GetCredentialsUsingTicket(string Ticket, string AppID);
        string GetCurrentUser();
        SsoCredentials GetRestrictedCredentials(string AppID);
        SsoCredentials GetSensitiveCredentials(string AppID);
        SsoProviderInfo GetSsoProviderInfo();
        string GetTicket();
        void PutIdentityOnRequest(ref System.Web.Services.Protocols.HttpWebClientProtocol request, string AppID);
        void PutIdentityOnRequestUsingTicket(ref System.Web.Services.Protocols.HttpWebClientProtocol request, string Ticket, string AppID);
    }

    public class SsoCredentials
    {
        public SecureString[] Evidence;
        public SecureString UserName;
        public SecureString Password;
    }

    public class SsoProviderInfo
    {
        public string AssemblyName;
        public string Vendor;
        public string Version;
    }

    [Flags]
    public enum SsoCredentialContents
    {
        UserName = 1,
        Password = 2,
        WindowsCredentials = 4
    }

    public class SingleSignonException : Exception
    {
        public SingleSignonException(int lastErrorCode) : this(lastErrorCode, null)
        {
        }

        public SingleSignonException(int lastErrorCode, Exception innerException)
            : base("Single sign-on error " + lastErrorCode, innerException)
        {
            LastErrorCode = lastErrorCode;
        }

        public int LastErrorCode { get; private set; }
    }

    public class Application
    {
        public enum ApplicationType
        {
            GroupWindows
        }

        /// <summary>
        /// This stub's ApplicationField has no members, whereas SharePoint's class describes a
        /// credential field of an application.
        /// </summary>
        public class ApplicationField
        {
        }

        public class ApplicationInfo
        {
            public ApplicationInfo(string applicationName, string friendlyName, ApplicationType type, string contact, SsoCredentialContents contents)
            {
                ApplicationName = applicationName;
                FriendlyName = friendlyName;
                Type = type;
                Contact = contact;
                Contents = contents;
            }

            public string ApplicationName { get; private set; }
            public string FriendlyName { get; private set; }
            public ApplicationType Type { get; private set; }
            public string Contact { get; private set; }
            public SsoCredentialContents Contents { get; private set; }
        }
    }

    public static class SsoProviderFactory
    {
        /// <summary>
        /// Creates the provider registered under the application setting "SsoProvider",
        /// an assembly-qualified type name.
        /// </summary>
        public static ISsoProvider GetSsoProvider()
        {
            Type providerType = Type.GetType(ConfigurationManager.AppSettings["SsoProvider"], true);
            return (ISsoProvider)Activator.CreateInstance(providerType);
        }
    }
}

namespace Microsoft.SharePoint.Portal
{
    public static class SingleSignonLocator
    {
        /// <summary>The host's page where a user enters credentials for an application.</summary>
        public static string GetCredentialEntryUrl(string application)
        {
            return "/SsoCredentialEntry.aspx?Application=" + Uri.EscapeDataString(application);
        }
    }
}
