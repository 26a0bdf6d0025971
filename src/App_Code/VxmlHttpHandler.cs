/*
 * Sends the requested file from disk byte for byte as text/html, with client and server caching
 * disabled and the connection closed after the response.
 */
using System.Web;
using System.Web.SessionState;
using System.IO;

namespace _dalvaTra
{
    public class VxmlHttpHandler : IHttpHandler
    {
        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";
            context.Response.Clear();
            context.Response.BufferOutput = true;
            context.Response.Cache.SetNoStore();
            context.Response.Cache.SetNoServerCaching();
            context.Response.AddHeader("Connection", "close");

            using (FileStream fs = File.OpenRead(context.Request.PhysicalPath))
            {
                // Copies in 32 KB chunks until Read returns 0 at end of file.
                byte[] buf = new byte[32768];
                int read = fs.Read(buf, 0, buf.Length);
                while (read > 0)
                {
                    context.Response.OutputStream.Write(buf, 0, read);
                    read = fs.Read(buf, 0, buf.Length);
                }
            }

            context.Response.Flush();
        }
    }
}
