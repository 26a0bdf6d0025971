/*
 * Stores an uploaded recording named msg as fname inside a folder below the voicemail path, then
 * answers with a VoiceXML block that returns to the caller. Paths that resolve outside the
 * voicemail path's parent get 403. An exception during saving is written into a log element
 * instead of failing the request.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.IO;
using TCX.Configuration;

public class SaveRecording : System.Web.UI.Page {
    public static string basePath=@"C:\Program Files\ExampleVendor PhoneSystem\Data\Ivr\Voicemail\Extensions\";

	protected void Page_Load(object sender, System.EventArgs e) {

	    string validDirName = Path.GetFullPath(Path.Combine(Utils.GetVoicemailPath(), @"..")).ToLowerInvariant();
        // Path.GetFileName keeps only the last segment, so directory parts in fname cannot move
        // the file elsewhere.
        string fname = Path.GetFileName(Request.Params.Get("fname"));
		string folder=Request.Params["folder"];
		if(folder==null) {
			folder="";
		}
        
        // The static field is reassigned on each request, so its initializer value is replaced
        // before any read in this method.
        basePath=Utils.GetVoicemailPath();
		
		string errStr=null;
        string fullPath;
		try {
            fullPath = Path.GetFullPath(Path.Combine(basePath, folder));
            // Adding the separator to both sides lets the parent folder itself pass while
            // rejecting a sibling whose name only begins the same way.
            if (!(fullPath.ToLowerInvariant() + Path.DirectorySeparatorChar).StartsWith(validDirName + Path.DirectorySeparatorChar)) {
                Response.StatusCode = 403;
                Response.Flush();
                Response.End();
                return;
            }

            Directory.CreateDirectory(fullPath);
			HttpPostedFile hpf=Request.Files.Get("msg");
            hpf.SaveAs(Path.Combine(fullPath,fname));
		} catch(Exception excp) {
			errStr=excp.Message;
		}

		XmlDocument doc=new XmlDocument();
		XmlNode vxml=doc.CreateElement("vxml");
		doc.AppendChild(vxml);
		Utils.AddAttr(vxml,"version","2.0");
		Utils.AddAttr(vxml,"application","root.aspx");
		XmlNode frm=doc.CreateElement("form");
		vxml.AppendChild(frm);


		XmlNode block=doc.CreateElement("block");
		frm.AppendChild(block);

		// A missing upload or failed save surfaces here as a log entry; the form still returns.
		if(errStr!=null) {
			XmlNode log=doc.CreateElement("log");
			block.AppendChild(log);
			log.InnerText=errStr;
		}

		XmlNode retVal=doc.CreateElement("return");
		block.AppendChild(retVal);
		Response.Buffer=true;
		Response.BufferOutput = true;
		Response.Expires = 0;
		Response.Cache.SetNoStore();
		Response.Clear();
		doc.Save(Response.OutputStream);
		doc.Save(Console.Out);
	}
}
