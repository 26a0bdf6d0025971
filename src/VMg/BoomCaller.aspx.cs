/*
 * Serves a VoiceXML page from the BoomCaller.vxml template with hold music and the confirmation
 * timeout filled in. PrepareStartPage picks the music source, adapts it for the template's q_music
 * variable and sets the cfm prompt timeout. Page_Load then disables caching and streams the
 * document with Connection: close.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.IO;
using TCX.Configuration;
using Parameter = TCX.Configuration.Parameter; // not System.Web.UI.WebControls.Parameter

public partial class BoomCaller : System.Web.UI.Page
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
        doc.Load(Request.PhysicalApplicationPath+"BoomCaller.vxml");

		string bkMusicFile = null;
		Parameter useBkMusic = PhoneSystem.Root.GetParameterByName("IVR_USEBK_MUSIC");
		Parameter bkMusic = PhoneSystem.Root.GetParameterByName("IVR_MOH_SOURCE");
		// The configured source is used only when IVR_USEBK_MUSIC is "1" and IVR_MOH_SOURCE is
		// non-empty; otherwise the ONHOLD system prompt is used. Backslashes become forward
		// slashes either way.
		if (useBkMusic != null && useBkMusic.Value=="1" && bkMusic != null && bkMusic.Value != "")
			bkMusicFile = bkMusic.Value.Replace("\\","/");
		else
			bkMusicFile = Utils.GetPrompt("ONHOLD").Replace("\\","/");

		try
		{
			// A source ending in ".pipe" is turned into a named-pipe path, so "C:/moh/line1.pipe"
			// becomes "//./pipe/line1". The catch keeps a malformed path from failing the page.
			if (Path.GetExtension(bkMusicFile) == ".pipe")
				bkMusicFile = @"//./pipe/" + Path.GetFileNameWithoutExtension(bkMusicFile);
		}
		catch
		{
		}	
		XmlNode bkMusicAttr = doc.SelectSingleNode("/vxml/var[@name='q_music']");
		// The single quotes make the VoiceXML expr evaluate to a string literal.
		bkMusicAttr.Attributes["expr"].Value = "'"+bkMusicFile+"'";

		XmlNode promptNode =  doc.SelectSingleNode("/vxml/form/field[@name='cfm']/prompt");
		if (promptNode != null)
		{
			try 
			{
				Parameter holdOnTimeout = PhoneSystem.Root.GetParameterByName("BMCALLTOUT");
				// Same pattern as the music: "30" becomes "30s", and any failure leaves the
				// template's timeout in place.
				promptNode.Attributes["timeout"].Value= holdOnTimeout.Value.ToString()+"s";
			}
			catch
			{
			}
		}
   }
}
