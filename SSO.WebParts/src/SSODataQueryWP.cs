/*
 * Renders a web part that tests whether a database table can be reached with the current user's
 * single sign-on credentials. Render first checks that all four personalizable settings are
 * non-blank, writes a red notice for each blank one, and stops if any is blank. Otherwise it
 * fetches the credentials for the configured application, copies them out of their secure strings,
 * builds an ODBC connection string, and fills a DataSet from SELECT * on the table name quoted by
 * QuoteTableName. It writes the connection string with the password masked, then the row count.
 * Its finally block zeroes the unmanaged credential copies and closes the connection on success or
 * failure.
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
using Microsoft.SharePoint.Portal;
using Microsoft.SharePoint.Portal.SingleSignon;
using System.Data.Odbc;
using System.Data;

namespace SSO.WebParts
{
    /// <summary>
    /// Each public property is personalizable and browsable, so page editors set it in the tool
    /// pane and the value is stored with the web part. The backing fields start as empty strings,
    /// so the blank checks in Render have a value to test before any setting is saved.
    /// </summary>
    [Guid("2ADB0D12-D9BE-46e2-B7EF-B424B47FAF66")]
    [XmlRoot(Namespace = "SSO.WebParts.SSODataQueryWP")]
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class SSODataQueryWP : WebPart
	{
		private string databaseServerName ="";
		private string databaseName ="";
		private string tableName = "";
		private string sSOApplication = "";

        /// <summary>
        /// Becomes the Server key of the connection string through OdbcConnectionStringBuilder.
        /// </summary>
        [Personalizable(true)]
		[WebBrowsable(true)]
		[WebDescription("The name of the database server to connect to.")]
        [WebDisplayName("Database Server Name")]
		[Category("SSO Configuration")]
		public string DatabaseServerName 
		{ 
			get
			{
				return  this.databaseServerName;
			}
			set
			{
				this.databaseServerName = value;
			}
		}

        /// <summary>
        /// Becomes the Database key of the connection string.
        /// </summary>
        [Personalizable(true)]
        [WebBrowsable(true)]
        [WebDescription("The name of the database to connect to.")]
        [WebDisplayName("Database Name")]
        [Category("SSO Configuration")]
        public string DatabaseName 
		{ 
			get
			{
				return  this.databaseName;
			}
			set
			{
				this.databaseName = value;
			}
		}

        /// <summary>
        /// Used both as the SELECT target, after bracket quoting, and as the name the adapter's
        /// default table is mapped to.
        /// </summary>
        [Personalizable(true)]
		[WebBrowsable(true)]
		[WebDescription("The table in the database server to return information from.")]
        [WebDisplayName("Table Name")]
		[Category("SSO Configuration")]
		public string TableName 
		{ 
			get
			{
				return  this.tableName;
			}
			set
			{
				this.tableName = value;
			}
		}

        
		/// <summary>
		/// The key passed to GetCredentials, and to GetCredentialEntryUrl when the user has no
		/// stored credentials.
		/// </summary>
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
            // Every check runs before the early return, so an editor sees one notice for each
            // blank setting rather than only the first. Because of Trim, a value of only spaces
            // counts as unset.
            bool allprops = true;

            if (databaseServerName.Trim().Length.Equals(0))
            {
                allprops = false;
                writer.Write("<div style=\"text-align:center; color:red;\">The Database Server Name property has not been set!</div><br /><br />");
            }

            if (databaseName.Trim().Length.Equals(0))
            {
                allprops = false;
                writer.Write("<div style=\"text-align:center; color:red;\">The Database Name property has not been set!</div><br /><br />");
            }

            if (tableName.Trim().Length.Equals(0))
            {
                allprops = false;
                writer.Write("<div style=\"text-align:center; color:red;\">The Table Name property has not been set!</div><br /><br />");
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

            // This call is made before the try, so a failure here escapes Render instead of being
            // written as a message.
            ISsoProvider provider = SsoProviderFactory.GetSsoProvider();

            try
            {
                SsoCredentials creds = provider.GetCredentials(sSOApplication);       

                // Return the string value for the client username.
                IntPtr userNameBstr = IntPtr.Zero;
                // Both pointers start at zero so the finally block frees only the buffers that
                // were actually allocated.
                IntPtr passwordBstr = IntPtr.Zero;
                // Declared outside the inner try so the finally block can close it even when Open
                // or Fill throws.
                OdbcConnection conn = null;

                try
                {
                    userNameBstr = Marshal.SecureStringToBSTR(creds.UserName);

                    // Return the string value for the client password.
                    passwordBstr = Marshal.SecureStringToBSTR(creds.Password);
                    string retreivedUserName = Marshal.PtrToStringBSTR(userNameBstr);
                    string retreivedPassword = Marshal.PtrToStringBSTR(passwordBstr);
                    // The builder formats only the Server and Database pairs. The driver prefix
                    // and the Uid and Pwd pairs are joined around its output by plain string
                    // concatenation.
                    OdbcConnectionStringBuilder builder = new OdbcConnectionStringBuilder();
                    builder["Server"] = this.databaseServerName;
                    builder["Database"] = this.databaseName;
                    string connstring = "Driver={SQL Server};" + builder.ConnectionString + ";Uid=" + retreivedUserName + ";Pwd=" + retreivedPassword + ";";
                    // The text shown on the page swaps the exact ";Pwd=<password>;" substring just
                    // built for asterisks, then HTML-encodes the result.
                    writer.Write("<BR>Connection string: " + WebUtility.HtmlEncode(connstring.Replace(";Pwd=" + retreivedPassword + ";", ";Pwd=********;")) + "<BR><BR>");

                    conn = new OdbcConnection(connstring);
                    // A table name cannot be passed as a command parameter, so it is inserted as
                    // bracket-quoted identifiers instead.
                    OdbcCommand cmd = new OdbcCommand("SELECT * FROM " + QuoteTableName(tableName), conn);
                    conn.Open();

                    DataSet ds = new DataSet();
                    OdbcDataAdapter adapter = new OdbcDataAdapter(cmd);
                    // Maps the adapter's default source name "Table" to the configured name.
                    // Tables[0] below reads the first table whatever it is called.
                    adapter.TableMappings.Add("Table", tableName);
                    adapter.Fill(ds);

                    writer.Write("<B><FONT COLOR=GREEN>Connection successful!!!<B></FONT></B><BR><BR>");
                    // The count covers every row returned by SELECT *, which Fill has already
                    // loaded into memory.
                    writer.Write("Number of records in the " + WebUtility.HtmlEncode(tableName)  + " table: " + ds.Tables[0].Rows.Count.ToString());
                }
                finally
                {
                    // This frees th BSTR string value.
                    if (IntPtr.Zero != userNameBstr)
                    {
                        // ZeroFreeBSTR clears each unmanaged buffer before releasing it.
                        Marshal.ZeroFreeBSTR(userNameBstr);
                    }
                    if (IntPtr.Zero != passwordBstr)
                    {
                        Marshal.ZeroFreeBSTR(passwordBstr);
                    }
                    if (null != conn)
                    {
                        conn.Close();
                    }

                }
            }
            catch (SingleSignonException ssex)
            {
                // This error code is handled as "no stored credentials for this application". The
                // method writes a link to the credential entry page for the application and
                // returns. Any other single sign-on error shows only its encoded message.
                if (-2140995583 == ssex.LastErrorCode)
                {
                    string url = SingleSignonLocator.GetCredentialEntryUrl(sSOApplication);
                    writer.Write("<BR><BR><B><FONT COLOR=RED>ALERT!!</FONT></B> You have not yet saved your credentials for this back end system.<BR><BR>");
                    writer.Write("<A HREF=" + url + "><BR>Click here to save your credentials.</A>");
                    return;
                }
                writer.Write(WebUtility.HtmlEncode(ssex.Message));
            }
            catch (Exception e)
            {
                // Any other failure, such as an ODBC connection or query error, is written as
                // encoded text rather than rethrown.
                writer.Write(WebUtility.HtmlEncode(e.Message));
            }
		}

        /// <summary>
        /// Splits on dots and wraps each part in brackets, after trimming spaces, stripping one
        /// leading "[" or trailing "]" run, and doubling any "]" left inside. For example, "dbo.[My
        /// Table]" gives "[dbo].[My Table]", "a]b" gives "[a]]b]", and an empty name gives "[]".
        /// </summary>
        private static string QuoteTableName(string name)
        {
            string[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = "[" + parts[i].Trim().TrimStart('[').TrimEnd(']').Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }
	}
}
