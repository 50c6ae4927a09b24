/*
 * Builds a server link to an object from its GUID and the connection URI, then puts it on the
 * clipboard. The clipboard data carries three formats: a custom format holding the bare id, plain
 * text, and HTML in the CF_HTML layout. GetServerUrl, FillLinks, MakeLink and SetDataObject run in
 * that order from CopyObjectUriToClipboard.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Windows;

namespace Welletec.Pilot.Bim.SDK.RengaModuleSample
{
    static class UriHelper
    {
        private const string COPY_COMMAND_POSTFIX = "_Copy";

        private static string CopiedDataTypeName => "RengaObject" + COPY_COMMAND_POSTFIX;

        public static void CopyObjectUriToClipboard(Guid objectId, Uri connectionString)
        {
			string objectIdString = objectId.ToString();

			DataObject data = new DataObject();
			// The custom format is named "RengaObject_Copy" and holds a one-element ArrayList with
			// the id string.
			data.SetData(CopiedDataTypeName, new ArrayList { objectIdString });

            string targetUri = GetServerUrl(connectionString) + "/url?id=" + objectIdString + "&app=rengauri";
			FillLinks(data, targetUri);

			SetDataObject(data);
        }

        private static void FillLinks(DataObject data, string link)
        {
            string htmlLink = MakeLink(link);
            // The true argument lets the data be converted to compatible formats on retrieval.
            data.SetData(DataFormats.Text, link, true);
            data.SetData(DataFormats.Html, htmlLink, true);
        }

        private static string MakeLink(string target)
        {
			string prefix = "<html><body>\r\n<!--StartFragment-->";

			string postfix = "<!--EndFragment-->\r\n</body>\r\n</html>";

			string link = "<a href=\"" + target + "\">" + target + "</a>";

			// This is the length of the header written below: 13 + 20 + 18 + 24 + 22 + 23 = 120
			// characters, with each offset zero-padded to 8 digits. The HTML therefore starts
			// right after the header.
			int startHTML = 120;
			int startFragment = startHTML + prefix.Length;


			// The prefix is 34 characters, so the fragment starts at 154 and ends after the
			// anchor's length.
			int endFragment = startFragment + link.Length;
			int endHTML = endFragment + postfix.Length;


			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("Version:0.9\r\n");
			sb.AppendFormat("StartHTML:{0:00000000}\r\n", startHTML);
			sb.AppendFormat("EndHTML:{0:00000000}\r\n", endHTML);
			sb.AppendFormat("StartFragment:{0:00000000}\r\n", startFragment);
			sb.AppendFormat("EndFragment:{0:00000000}\r\n", endFragment);
			sb.AppendFormat("SourceURL:{0}\r\n", "about:blank");
			sb.Append(prefix).Append(link).Append(postfix);
			return sb.ToString();
        }

        private static bool SetDataObject(object data)
        {
            try
            {
                Clipboard.SetDataObject(data);
                return true;
            }
            catch
            {
                // The clipboard is retried once after 10 ms. The method returns false if both
                // attempts throw.
                Thread.Sleep(10);
                try
                {
                    Clipboard.SetDataObject(data);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        private static string GetServerUrl(Uri connectionString)
        {
            // Any scheme other than https is mapped to http.
            var scheme = connectionString.Scheme == Uri.UriSchemeHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;

            // The path and query of the connection URI are dropped, and the trailing slash of the
            // host-only URI is trimmed so the caller can append "/url".
            return new UriBuilder
            {
                Host = connectionString.Host,
                Scheme = scheme,
                Port = connectionString.Port,
            }.Uri.AbsoluteUri.TrimEnd('/');
        }
    }
}
