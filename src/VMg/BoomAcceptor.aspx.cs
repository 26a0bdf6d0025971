/*
 * Serves a VoiceXML page built from the BoomAcceptor.vxml template in the application folder, with
 * the cfm field's prompt timeout taken from a phone-system parameter. Page_Load has
 * PrepareStartPage fill the document, marks the response uncached with Connection: close, then
 * writes the XML to the response.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using TCX.Configuration;
using Parameter = TCX.Configuration.Parameter; // not System.Web.UI.WebControls.Parameter

public partial class BoomAcceptor : System.Web.UI.Page
{
   protected void Page_Load(object sender, EventArgs e)
   {				
        XmlDocument outDoc=new XmlDocument();
        PrepareStartPage(outDoc);

		Response.Expires = 0; 
        Response.Cache.SetNoStore(); 
		Response.BufferOutput = true;  
		Response.AddHeader("Connection","close");

		outDoc.Save(Response.OutputStream);
   }

   private void PrepareStartPage(XmlDocument doc)
   {
        doc.Load(Request.PhysicalApplicationPath+"BoomAcceptor.vxml");

		XmlNode promptNode =  doc.SelectSingleNode("/vxml/form/field[@name='cfm']/prompt");
		if (promptNode != null)
		{
			try 
			{
				Parameter holdOnTimeout = PhoneSystem.Root.GetParameterByName("BMACCEPTTOUT");
				// A parameter value of 20 becomes "20s". If the parameter or the timeout attribute
				// is missing, the exception is swallowed and the template's timeout stays.
				promptNode.Attributes["timeout"].Value= holdOnTimeout.Value.ToString()+"s";
			}
			catch
			{
			}
		}
   }
}
