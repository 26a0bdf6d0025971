/*
 * Writes the path and query of every incoming request to the console as the request begins,
 * through a BeginRequest handler registered in Init. The module holds no state, so Dispose has
 * nothing to release.
 */
using System.Web;

namespace _dalvaTra
{
    public class MyHttpModule : IHttpModule
    {
        public void Dispose()
        {

        }

        public void Init(HttpApplication app)
        {
            app.BeginRequest += new System.EventHandler(onBeginRequest);
        }

        void onBeginRequest(object source, System.EventArgs e)
        {
            HttpApplication app = (HttpApplication)source;

            HttpContext ctx = app.Context;
            System.Console.WriteLine("Req: {0}", ctx.Request.Url.PathAndQuery);
        }
    }
}
