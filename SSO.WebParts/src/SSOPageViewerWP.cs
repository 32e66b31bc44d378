/*
 * Renders an iframe that opens a configured URL, passing the current user's single sign-on
 * credentials as an encrypted query string. Render checks that the destination URL, encryption
 * password and SSO application settings are non-blank, writes a red notice for each blank one, and
 * stops if any is missing. It then fetches the credentials, copies them out of their secure
 * strings, and hands them to BuildURL. BuildURL appends the Base64 TripleDES ciphertext of
 * "UserName=…&Password=…" after a question mark. PasswordHash turns the configured password into
 * the key that EncryptString and DecryptString share, so a value made by one is read back by the
 * other only when the password is the same.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint.Portal.SingleSignon;
using System.Text;
using System.Security.Cryptography;

namespace SSO.WebParts
{

    [Guid("FF1A9D84-DE80-46a4-A520-81D23CA02B82")]
    [XmlRoot(Namespace = "SSO.WebParts.SSOPageViewerWP")]
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class SSOPageViewerWP : WebPart
	{
		private string destinationURL = "";
		private string encryptionPassword = "";
		private string sSOApplication = "";
		
		/// <summary>
		/// Used as-is as the text before "?". Any query string it already holds would be followed
		/// by a second "?".
		/// </summary>
		[Personalizable(true)]
		[WebDescription("This is the URL of the login page for the legacy application")]
        [WebDisplayName("Destination URL")]
		[Category("SSO Configuration")]
		[WebBrowsable(true)]
		public string DestinationURL 
		{ 
			get
			{
				return  this.destinationURL;
			}
			set
			{
				this.destinationURL = value;
			}
		}

        /// <summary>
        /// Its MD5 digest becomes the TripleDES key, so changing it changes every URL this part
        /// produces.
        /// </summary>
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDescription("The password used to hash the query string")]
        [WebDisplayName("Encryption Password")]
        [Category("SSO Configuration")]
        public string EncryptionPassword
        {
            get
            {
                return this.encryptionPassword;
            }
            set
            {
                this.encryptionPassword = value;
            }
        }
        
		[WebDescription("The name of the SSO Application for which this Web Part pulls credentials.")]
		[WebDisplayName("SSO Application")]
		[Category("SSO Configuration")]
		[Personalizable(true)]
        [WebBrowsable(true)]
		public string SSOApplication 
		{ 
			get
			{
				return  this.sSOApplication;
			}
			set
			{
				this.sSOApplication = value;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
            // As in the data query part, every check runs before returning, so each blank setting
            // gets its own notice.
            bool allprops = true;

            if (destinationURL.Trim().Length.Equals(0))
            {
                allprops = false;
                writer.Write("<div style=\"text-align:center; color:red;\">The Destination URL property has not been set!</div><br /><br />");
            }

            if (encryptionPassword.Trim().Length.Equals(0))
            {
                allprops = false;
                writer.Write("<div style=\"text-align:center; color:red;\">The Encryption Password property has not been set!</div><br /><br />");
            }

            if (sSOApplication.Trim().Length.Equals(0))
            {
                allprops = false;
                writer.Write("<div style=\"text-align:center; color:red;\">The SSOApplication Name property has not been set!</div><br /><br />");
            }

            if (allprops.Equals(false))
            {
                return;
            }

			// This call is made before the try, so its failures propagate directly.
			ISsoProvider provider = SsoProviderFactory.GetSsoProvider();

            try
            {
                SsoCredentials creds = provider.GetCredentials(sSOApplication);
                           
                // Return the string value for the client username.
                IntPtr userNameBstr = IntPtr.Zero;
                IntPtr passwordBstr = IntPtr.Zero;

                try
                {
                    userNameBstr = Marshal.SecureStringToBSTR(creds.UserName);

                    // Return the string value for the client password.
                    passwordBstr = Marshal.SecureStringToBSTR(creds.Password);
                    string retrievedUsername = Marshal.PtrToStringBSTR(userNameBstr);
                    string retrievedPassword = Marshal.PtrToStringBSTR(passwordBstr);

                    // HTML-encoding stops quotes or angle brackets in DestinationURL from ending
                    // the src attribute early.
                    writer.Write("<iframe id=\"ViewerSSO\" src =\"" + WebUtility.HtmlEncode(BuildURL(retrievedUsername, retrievedPassword)) + "\" width=\"100%\" height=\"600px\"></iframe>");
                }
                finally
                {
                    // This frees th BSTR string value.
                    if (IntPtr.Zero != userNameBstr)
                    {
                        Marshal.ZeroFreeBSTR(userNameBstr);
                    }
                    if (IntPtr.Zero != passwordBstr)
                    {
                        Marshal.ZeroFreeBSTR(passwordBstr);
                    }

                }
            }
            catch (Exception e)
            {
                // Every failure, including single sign-on errors, is rethrown as a plain Exception
                // that carries only the message. It therefore surfaces to the page instead of
                // being written inside the web part.
                throw new Exception(e.Message);          
            }
           

		}

        /// <summary>
        /// UrlEncodeUnicode escapes Base64's "+", "/" and "=" so they reach the page intact. For
        /// example, "page.aspx" becomes "page.aspx?" followed by the escaped ciphertext, with no
        /// name=value pair around it.
        /// </summary>
        private string BuildURL(string Username, string Password)
        {
            StringBuilder sURL = new StringBuilder();
            sURL.Append(destinationURL);
            sURL.Append("?");
            sURL.Append(HttpUtility.UrlEncodeUnicode(BuildEncryptedQueryString(Username, Password)));
            return sURL.ToString();
        }
		

        /// <summary>
        /// The values are inserted without escaping, so an "&amp;" or "=" inside a username or
        /// password stays unescaped inside the plaintext.
        /// </summary>
        private string BuildEncryptedQueryString(string Username, string Password)
        {
            StringBuilder sQueryString = new StringBuilder();
		    sQueryString.Append("UserName=");
		    sQueryString.Append(Username);
		    sQueryString.Append("&");
		    sQueryString.Append("Password=");
		    sQueryString.Append(Password);
            return EncryptString(sQueryString.ToString());
        }
        
        /// <summary>
        /// MD5 yields 16 bytes, which TripleDES takes as a two-part key. ASCII encoding turns any
        /// non-ASCII character of the password into "?" before hashing.
        /// </summary>
        private byte[] PasswordHash()
        {

            byte[] key;
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
            key = HashProvider.ComputeHash(System.Text.ASCIIEncoding.ASCII.GetBytes(encryptionPassword));
            HashProvider = null;
            return key;
        }

        /// <summary>
        /// ECB mode uses no IV, so the same input and password always give the same output. Padding
        /// is the provider default, PKCS7, so a 30-byte input becomes 32 bytes of ciphertext, which
        /// is 44 Base64 characters.
        /// </summary>
        public string EncryptString(string inputString)
        {
            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            DES.Key = PasswordHash();
            DES.Mode = CipherMode.ECB;
            // Non-ASCII characters become "?", so such usernames or passwords do not survive a
            // round trip.
            byte[] Buffer = ASCIIEncoding.ASCII.GetBytes(inputString);
            return Convert.ToBase64String(DES.CreateEncryptor().TransformFinalBlock(Buffer, 0, Buffer.Length));
        }

        /// <summary>
        /// Reverses EncryptString by Base64-decoding the input, decrypting it with the same derived
        /// key and mode, and reading the bytes as ASCII. Input that is not valid Base64 throws
        /// FormatException.
        /// </summary>
        public string DecryptString(string inputString)
        {
            TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
            DES.Key = PasswordHash();
            DES.Mode = CipherMode.ECB;
            byte[] Buffer = Convert.FromBase64String(inputString);
            return ASCIIEncoding.ASCII.GetString(DES.CreateDecryptor().TransformFinalBlock(Buffer, 0, Buffer.Length));
        }
	}
}
