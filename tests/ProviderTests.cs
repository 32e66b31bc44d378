/*
 * Tests the single sign-on provider that the factory builds from configuration, acting as
 * different callers by replacing the thread's principal. Each test signs in with a set of roles
 * and then checks what the provider returns for the EmployeeDirectory application. The account
 * depends on the role, and an application ID that does not match exactly throws a
 * SingleSignonException. The ticket and sensitive-credential paths give the same account as
 * GetCredentials, and the provider and application descriptions have fixed values.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Microsoft.SharePoint.Portal.SingleSignon;
using Xunit;

public class ProviderTests
{
    /// <summary>
    /// Created once, the first time the class is used, so the SsoProvider app setting must be
    /// present by then; every test shares this instance.
    /// </summary>
    private static readonly ISsoProvider Provider = SsoProviderFactory.GetSsoProvider();

    /// <summary>
    /// WebPartTests also uses this. Results change only through these roles:
    /// "EmployeeDirectoryAdmins" gives the Writer account, while "Readers" or no roles at all gives
    /// the Reader account.
    /// </summary>
    internal static void SignIn(params string[] roles)
    {
        Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("user"), roles);
    }

    /// <summary>
    /// Copies the secure text into an unmanaged BSTR to read it, and ZeroFreeBSTR in the finally
    /// block wipes that copy even if reading throws.
    /// </summary>
    private static string Plain(SecureString value)
    {
        IntPtr bstr = Marshal.SecureStringToBSTR(value);
        try { return Marshal.PtrToStringBSTR(bstr); }
        finally { Marshal.ZeroFreeBSTR(bstr); }
    }

    [Fact]
    public void GetCredentialsGivesTheAccountOfTheCallersRole()
    {
        SignIn("EmployeeDirectoryAdmins");
        SsoCredentials writer = Provider.GetCredentials("EmployeeDirectory");
        Assert.Equal("ALLEMEXINC\\Writer", Plain(writer.UserName));
        // Evidence must hold the same objects as UserName and Password, in that order, so the test
        // checks identity and not just equal text.
        Assert.Same(writer.Evidence[0], writer.UserName);
        Assert.Same(writer.Evidence[1], writer.Password);
        Assert.Equal("<password>", Plain(writer.Password));

        SignIn("Readers");
        Assert.Equal("ALLEMEXINC\\Reader", Plain(Provider.GetCredentials("EmployeeDirectory").UserName));
    }

    [Fact]
    public void UnknownApplicationIsCredentialsNotFound()
    {
        SignIn();
        // The empty ID and a lower-case spelling must fail like an unknown name, so application
        // lookup is exact and case-sensitive.
        foreach (string appId in new[] { "Payroll", "", "employeedirectory" })
        {
            SingleSignonException e = Assert.Throws<SingleSignonException>(() => Provider.GetCredentials(appId));
            Assert.Equal(-2140994416, e.LastErrorCode);
        }
    }

    [Fact]
    public void TicketAndSensitiveCredentialsAreTheSameAccount()
    {
        SignIn("EmployeeDirectoryAdmins");
        Assert.Equal("ALLEMEXINC\\Writer", Plain(Provider.GetCredentialsUsingTicket(Provider.GetTicket(), "EmployeeDirectory").UserName));
        Assert.Equal("ALLEMEXINC\\Writer", Plain(Provider.GetSensitiveCredentials("EmployeeDirectory").UserName));
    }

    [Fact]
    public void ProviderAndApplicationInfo()
    {
        SsoProviderInfo info = Provider.GetSsoProviderInfo();
        // AssemblyName must be the full name of the provider's own assembly.
        Assert.Equal(Provider.GetType().Assembly.FullName, info.AssemblyName);
        Assert.Equal("ExampleVendor", info.Vendor);
        Assert.Equal("1.0", info.Version);

        Application.ApplicationInfo app = Provider.GetApplicationInfo("EmployeeDirectory");
        Assert.Equal("CustomSSOProvider", app.ApplicationName);
        Assert.Equal(Application.ApplicationType.GroupWindows, app.Type);
        Assert.Equal("ssoadmin@corp.example", app.Contact);
        Assert.Equal(SsoCredentialContents.WindowsCredentials | SsoCredentialContents.UserName | SsoCredentialContents.Password, app.Contents);
    }
}
