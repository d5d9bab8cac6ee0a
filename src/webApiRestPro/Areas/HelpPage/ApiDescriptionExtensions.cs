/*
 * Builds a readable id for a Web API action description from its HTTP method, its relative path
 * with slashes turned into dashes and braces removed, and any query-string keys joined by
 * underscores.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http.Description;

namespace webApiRestPro.Areas.HelpPage
{
    public static class ApiDescriptionExtensions
    {
        public static string GetFriendlyId(this ApiDescription description)
        {
            string path = description.RelativePath;
            string[] urlPaths = path.Split('?');
            string localPath = urlPaths[0];
            string queryKeyString = null;
            if (urlPaths.Length > 1)
            {
                string query = urlPaths[1];
                string[] queryKeys = HttpUtility.ParseQueryString(query).AllKeys;
                queryKeyString = String.Join("_", queryKeys);
            }

            StringBuilder friendlyPath = new StringBuilder();
            // Example: GET with path api/items/{id}?page={page} gives GET-api-items-id, then _page
            // is appended from the query key.
            friendlyPath.AppendFormat("{0}-{1}", description.HttpMethod.Method, localPath.Replace("/", "-").Replace("{", String.Empty).Replace("}", String.Empty));
            if (queryKeyString != null)
            {
                friendlyPath.AppendFormat("_{0}", queryKeyString.Replace('.', '-'));
            }

            return friendlyPath.ToString();
        }
    }
}
