using System;
using Microsoft.Win32;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Portal.SingleSignon;
using System.Diagnostics;

namespace Custom.SSOProvider
{
    /// <summary>
    /// Hands out stored back-end credentials to the single sign-on service. Only the
    /// "EmployeeDirectory" application is known. The account returned depends on the caller's role,
    /// and every other member either throws NotSupportedException or delegates to GetCredentials.
    /// </summary>
    public class CustomSSOProvider : ISsoProvider
    {
        // Result code raised when no credentials exist for the requested application
        private const int CredentialsNotFoundError = -2140994416;

        // Result code raised when an unexpected error occurs
        private const int UnexpectedError = -2140994520;

        ///<summary>The GetApplicationDefinitions method is not used</summary>
        public Microsoft.SharePoint.Portal.SingleSignon.Application.ApplicationInfo[] GetApplicationDefinitions()
        {
            // Unused members throw NotSupportedException rather than returning empty results, so a
            // caller that relies on them fails at once instead of silently getting nothing.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// The GetApplicationFields method is not used
        /// </summary>
        /// <param name="AppID">The Applicaation ID to get fields for</param>
        /// <returns>Returns the fields</returns>
        public Microsoft.SharePoint.Portal.SingleSignon.Application.ApplicationField[] GetApplicationFields(string AppID)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Returns information about the SSO application
        /// </summary>
        /// <param name="AppID">The application ID in which to retrieve information for</param>
        /// <returns>An ApplicationInfo instance containing the application information</returns>
        public Microsoft.SharePoint.Portal.SingleSignon.Application.ApplicationInfo GetApplicationInfo(string AppID)
        {
            // Create the Application Info object. Set values to the store name, type = group, set administrator id
            // AppID is ignored, so every application ID gets the same group definition with
            // Windows credentials, user name and password contents.
            return new Microsoft.SharePoint.Portal.SingleSignon.Application.ApplicationInfo(
                "CustomSSOProvider",
                "CustomSSOProvider",
                Microsoft.SharePoint.Portal.SingleSignon.Application.ApplicationType.GroupWindows,
                "ssoadmin@corp.example",
                SsoCredentialContents.WindowsCredentials |
                SsoCredentialContents.UserName | SsoCredentialContents.Password);
        }

        ///<summary>The GetCredentialManagementURL method is not used</summary>
        public Uri GetCredentialManagementURL(string AppID)
        {
            throw new System.NotSupportedException();
        }

        ///<summary>
        ///The GetRestrictedCredentials method is not supported as Kerberos delegation cannot be performed with this provider
        ///</summary>
        public Microsoft.SharePoint.Portal.SingleSignon.SsoCredentials GetRestrictedCredentials(string AppID) {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Retrieves the credentials to be used
        /// </summary>
        /// <param name="AppID">The application ID in which to retrieve credentials for</param>
        /// <returns>An SsoCredentials object containing the credentials to use</returns>
        public Microsoft.SharePoint.Portal.SingleSignon.SsoCredentials GetCredentials(string AppID)
        {
            try
            {
                //Create the object that will hold the credentials
                Microsoft.SharePoint.Portal.SingleSignon.SsoCredentials appCreds = new Microsoft.SharePoint.Portal.SingleSignon.SsoCredentials();
                // Slot 0 holds the user name and slot 1 holds the password. UserName and Password
                // below are assigned these same SecureString objects, not copies.
                appCreds.Evidence = new System.Security.SecureString[2];

                // Get the application’s credentials based on the target appid
                switch (AppID)
                {
                    // The match is case-sensitive and exact. Any other spelling, an empty string
                    // or a null AppID falls through to the default branch.
                    case "EmployeeDirectory":
                        { if (System.Threading.Thread.CurrentPrincipal.IsInRole("EmployeeDirectoryAdmins")) 
                            {
                                appCreds.Evidence[0] = CustomSSOProvider.MakeSecureString("ALLEMEXINC\\Writer");
                                appCreds.Evidence[1] = CustomSSOProvider.MakeSecureString("<password>");
                            }
                            else
                            {
                                appCreds.Evidence[0] = CustomSSOProvider.MakeSecureString("ALLEMEXINC\\Reader");
                                appCreds.Evidence[1] = CustomSSOProvider.MakeSecureString("<password>");
                            }
                            break;
                        }
                    default:
                        {
                            // This is thrown inside the try, so the first catch logs it and
                            // rethrows it unchanged. An unknown AppID therefore always surfaces as
                            // CredentialsNotFoundError and is never wrapped as UnexpectedError.
                            throw new SingleSignonException(CredentialsNotFoundError);
                        }
                }

                //Assign the user name and password from the evidence
                appCreds.UserName = appCreds.Evidence[0];
                // Both branches fill both slots before reaching here, so neither property is left
                // null.
                appCreds.Password = appCreds.Evidence[1];

                System.Diagnostics.Trace.Unindent();
                //Finally, return the object with the credentials 
                return appCreds;
            }
            catch (SingleSignonException ssoe)
            {
                // The log entry is written under the "CustomSSOProvider" event source before the
                // exception leaves the method.
                EventLog.WriteEntry(
                    "CustomSSOProvider",
                     "Caught SingleSignonException: " + ssoe.ToString());
                // A bare throw keeps the original stack trace and result code.
                throw;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(
                    "CustomSSOProvider",
                     "Caught Exception: " + ex.ToString());
                // Any other failure, such as one from the role check or from building the strings,
                // is logged in full and rethrown as UnexpectedError. The original exception is
                // kept as the inner exception.
                throw new SingleSignonException(UnexpectedError, ex);
            }
        }

        /// <summary>
        /// Returns the credentails associated with the application ID and computed from the ticket
        /// </summary>
        /// <param name="Ticket">The application ticket in which to retrieve credentials for</param>
        /// <param name="AppID">The application ID in which to retrieve credentials for</param>
        /// <returns>An SsoCredentials object containing the credentials associated with the ticket and application id</returns>
        public Microsoft.SharePoint.Portal.SingleSignon.SsoCredentials GetCredentialsUsingTicket(string Ticket, string AppID)
        {
            //Note that the ticket is not used in this scenario
            return this.GetCredentials(AppID);
        }

        ///<summary>The GetCurrentUser method is not used</summary>
        public string GetCurrentUser()
        {
            throw new System.NotSupportedException();
        }

        ///<summary>
        ///The GetSensitiveCredentials method is not implemented since this provider only holds one set of application credentials. It is the same as GetCredentials.
        ///</summary>
        public Microsoft.SharePoint.Portal.SingleSignon.SsoCredentials GetSensitiveCredentials(string AppID)
        {
            //This call simply calls GetCredentials since this provider doesn't differentiate between IIS and Kerberos delegation. 
            return GetCredentials(AppID);
        }

        /// <summary>
        /// Returns information about the plugin including AssemblyName, vendor and version.
        /// </summary>
        /// <returns>Contains the SsoProviderInfo details for the SSO provider</returns>
        public Microsoft.SharePoint.Portal.SingleSignon.SsoProviderInfo GetSsoProviderInfo()
        {
            Microsoft.SharePoint.Portal.SingleSignon.SsoProviderInfo SsoProviderInfo = new SsoProviderInfo();
            // FullName includes the assembly's name, version, culture and public key token, not
            // just its simple name.
            SsoProviderInfo.AssemblyName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
            SsoProviderInfo.Vendor = "ExampleVendor";
            SsoProviderInfo.Version = "1.0";
            return SsoProviderInfo;
        }

        ///<summary>The GetTicket method is not supported as this SSO provider does not support ticket management</summary>
        public string GetTicket()
        {
            // This text is returned in place of a ticket. Passing it to GetCredentialsUsingTicket
            // still works, because that method ignores the ticket.
            return "This SSO Provider does not support ticket management";
        }

        ///<summary>The PutIdentityOnRequest method is not used</summary>
        public void PutIdentityOnRequest(ref System.Web.Services.Protocols.HttpWebClientProtocol request, string AppID)
        {
            throw new System.NotSupportedException();
        }

        ///<summary>The PutIdentityOnRequestUsingTicket method is not used</summary>
        public void PutIdentityOnRequestUsingTicket(ref System.Web.Services.Protocols.HttpWebClientProtocol request, string Ticket, string AppID)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Takes an application's password as strings and converts into secure strings
        /// Used for the credential object
        /// </summary>
        /// <param name="inputString">The string to convert</param>
        /// <returns>Returns a secure string</returns>
        public static System.Security.SecureString MakeSecureString(string inputString)
        {
            //Create a secure string
            System.Security.SecureString passwordOut = new System.Security.SecureString();

            //Iterate through the string and add each character
            foreach (char pwChar in inputString)
            {
                // Characters are copied one by one in order. An empty input gives an empty
                // SecureString, and a null input makes the foreach throw. The result is not made
                // read-only, so callers can still append to it.
                passwordOut.AppendChar(pwChar);
            }

            //Return the output secure string
            return passwordOut;
        }
    }
}
