/*
 * Renders the two web parts to strings, with no page, and checks their HTML. The page viewer must
 * point an iframe at the destination URL with the caller's credentials encrypted into the query
 * string. The data query part must build an ODBC connection string with the caller's account,
 * count the rows of a table and show driver errors. Both parts must list each unset property in
 * red. The caller's roles are set through ProviderTests.SignIn.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using SSO.WebParts;
using Xunit;

public class WebPartTests
{
    private static string Render(Control part)
    {
        StringWriter text = new StringWriter();
        // RenderControl writes straight into the HtmlTextWriter around the StringWriter, so the
        // returned string is the part's whole output.
        part.RenderControl(new HtmlTextWriter(text));
        return text.ToString();
    }

    [Fact]
    public void PageViewerOpensTheLoginPageWithEncryptedCredentials()
    {
        ProviderTests.SignIn("EmployeeDirectoryAdmins");
        SSOPageViewerWP part = new SSOPageViewerWP { DestinationURL = "http://legacy/login.aspx", EncryptionPassword = "s3cret", SSOApplication = "EmployeeDirectory" };
        // Captures the text between '?' and the closing quote. The part's own DecryptString
        // reverses it after URL-decoding, so the test checks the round trip and not the cipher
        // text.
        string query = Regex.Match(Render(part), "src =\"http://legacy/login.aspx\\?([^\"]+)\"").Groups[1].Value;
        Assert.Equal("UserName=ALLEMEXINC\\Writer&Password=<password>", part.DecryptString(HttpUtility.UrlDecode(query)));

        part.DestinationURL = "http://legacy/R&D/login.aspx";
        // The '&' in the destination must come out as "&amp;" inside src.
        Assert.StartsWith("<iframe id=\"ViewerSSO\" src =\"http://legacy/R&amp;D/login.aspx?", Render(part));
    }

    [Fact]
    public void PageViewerNamesEachEmptyProperty()
    {
        string html = Render(new SSOPageViewerWP());
        // One message for each of the part's three properties set in the test above.
        Assert.Equal(3, Regex.Matches(html, "color:red;\">The [^<]+ property has not been set!").Count);
        Assert.DoesNotContain("<iframe", html);
    }

    [Fact]
    public void DataQueryCountsTheTableRows()
    {
        // The empty temporary file is used as the database that DatabaseName points at.
        string database = Path.GetTempFileName();
        using (OdbcConnection conn = new OdbcConnection("Driver={SQL Server};Database=" + database + ";"))
        {
            conn.Open();
            new OdbcCommand("PRAGMA journal_mode=WAL", conn).ExecuteNonQuery();
            new OdbcCommand("CREATE TABLE Employees (Name TEXT)", conn).ExecuteNonQuery();
            new OdbcCommand("CREATE TABLE [R&D] (Name TEXT)", conn).ExecuteNonQuery();
            foreach (string name in new[] { "Ann", "Bob" })
            {
                OdbcCommand insert = new OdbcCommand("INSERT INTO Employees (Name) VALUES (?)", conn);
                insert.Parameters.AddWithValue("Name", name);
                insert.ExecuteNonQuery();
            }
        }
        ProviderTests.SignIn();
        // With no roles the connection string carries the Reader account, and the password is
        // shown only as asterisks.
        SSODataQueryWP part = new SSODataQueryWP { DatabaseServerName = "SQL01", DatabaseName = database, TableName = "Employees", SSOApplication = "EmployeeDirectory" };

        string html = Render(part);
        Assert.Contains("Connection string: Driver={SQL Server};Server=SQL01;Database=" + database + ";Uid=ALLEMEXINC\\Reader;Pwd=********;", html);
        Assert.Contains("Connection successful!!!", html);
        Assert.EndsWith("Number of records in the Employees table: 2", html);

        // For a missing table, the driver's error text is rendered and the success line must not
        // appear.
        part.TableName = "Missing";
        html = Render(part);
        Assert.Contains("no such table: Missing", html);
        Assert.DoesNotContain("Connection successful", html);
        // SQLite removes the WAL file when the last connection to the database closes.
        Assert.False(File.Exists(database + "-wal"));

        // Table names are HTML-encoded both in the row count and in error messages.
        part.TableName = "R&D";
        Assert.EndsWith("Number of records in the R&amp;D table: 0", Render(part));
        part.TableName = "Q&A";
        Assert.Contains("no such table: Q&amp;A", Render(part));
        part.DatabaseName = "Sales;2026";
        // A database name containing ';' must be wrapped in braces so the driver does not read it
        // as a separator.
        Assert.Contains(";Database={Sales;2026};Uid=", Render(part));
        File.Delete(database);
    }

    [Fact]
    public void DataQueryNamesEachEmptyProperty()
    {
        string html = Render(new SSODataQueryWP());
        // One message for each of the data query part's four properties.
        Assert.Equal(4, Regex.Matches(html, "color:red;\">The [^<]+ property has not been set!").Count);
        Assert.DoesNotContain("Connection string", html);
    }
}
