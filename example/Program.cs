// Example host: does SharePoint's part and no more. It signs the current user in with the roles
// given, creates one web part, applies its properties as the tool pane would and renders it.
// Usage: example.exe [--role NAME]... SSOPageViewerWP|SSODataQueryWP [Property=Value]...
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            List<string> roles = new List<string>();
            int next = 0;
            while (args[next] == "--role")
            {
                roles.Add(args[next + 1]);
                next += 2;
            }
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(Environment.UserName), roles.ToArray());

            Type partType = typeof(SSO.WebParts.SSOPageViewerWP).Assembly.GetType("SSO.WebParts." + args[next], true);
            WebPart part = (WebPart)Activator.CreateInstance(partType);
            for (next++; next < args.Length; next++)
            {
                string[] pair = args[next].Split(new[] { '=' }, 2);
                partType.GetProperty(pair[0]).SetValue(part, pair[1], null);
            }

            HtmlTextWriter writer = new HtmlTextWriter(Console.Out);
            part.RenderControl(writer);
            writer.WriteLine();
            writer.Flush();
        }
    }
}
