/*
 * Answers with the path of the system prompt named by the "id" parameter, resolved through
 * Utils.GetPrompt, as the plain body "x-path:<path>". The body is UTF-8 with an exact
 * Content-Length, is not cached and is flushed with Connection: close.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using TCX.Configuration;
using System.Text;

public partial class GetPrompt : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
		string msg = Request.Params.Get("id");   
			
		string response = @"x-path:" + Utils.GetPrompt(msg);
		byte[] data = System.Text.Encoding.UTF8.GetBytes(response);

		int len = data.Length;
		Response.AddHeader("Content-Length", len.ToString());
		Response.Expires = 0; 
		Response.Cache.SetNoStore(); 
		Response.BufferOutput = true; 
		Response.OutputStream.Write(data, 0, len);
		Response.AddHeader("Connection","close");
		Response.Flush();
    }
}
