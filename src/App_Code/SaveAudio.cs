/*
 * Receives an uploaded audio file, stores it under the phone system's data tree and replies with a
 * VoiceXML form that returns saved as 1 or 0. A path under /Ivr/Voicemail/ with a non-empty ext is
 * resolved against the data root, and an empty ext takes the path as given. Any resolved path
 * outside the voicemail path's parent is refused with 403. Saving savevmgreeting.wav this way also
 * makes it the extension's default-available greeting.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.IO;
using TCX.Configuration;

public class SaveAudio : System.Web.UI.Page {
    public static string gPathToData = @"C:\Program Files\ExampleVendor PhoneSystem\Data";

    protected void Page_Load(object sender, System.EventArgs e) {
        // This is the parent of the voicemail folder, lowercased so that the prefix test below
        // ignores case.
        string validDirName = Path.GetFullPath(Path.Combine(Utils.GetVoicemailPath(), @"..")).ToLowerInvariant();

        string ext=Request.Params["ext"];
        string fileName=Request.Params["file"];
        bool isIvrFile = false;
        bool save=false;
        string basePath;
        if(fileName.StartsWith("/Ivr/Voicemail/") && ext != "") {
            basePath = Utils.GetVoicemailPath();
            // Two levels above the voicemail path; the leading slash is dropped so that
            // "/Ivr/Voicemail/..." resolves beneath it.
            basePath = Path.GetFullPath(Path.Combine(basePath, "..", ".."));
            fileName = Path.GetFullPath(Path.Combine(basePath, fileName.Substring(1)));
            isIvrFile = true;
            save = true;
        } else if(ext == "") {
            fileName = Path.GetFullPath(fileName);
            save = true;
        }

        // Appending the separator stops a sibling folder whose name merely begins with the same
        // text from passing the prefix test.
        if (!fileName.ToLowerInvariant().StartsWith(validDirName + Path.DirectorySeparatorChar)) {
            Response.StatusCode = 403;
            Response.Flush();
            Response.End();
            return;
        }
        
        HttpPostedFile msg=Request.Files.Get("msg");
        // Waits while the uploaded stream is shorter than its declared length.
        while(msg!=null && msg.InputStream.Length<msg.ContentLength) {
            Response.Flush();
        }

        XmlDocument doc=Utils.CreateVxml();
        XmlNode docVxml=doc.FirstChild;

        XmlNode frm=doc.CreateElement("form");
        docVxml.AppendChild(frm);
        Utils.AddAttr(frm,"id","frmSaveAudio");

        XmlNode varRes=doc.CreateElement("var");
        frm.AppendChild(varRes);
        Utils.AddAttr(varRes,"name","saved");
        Utils.AddAttr(varRes,"expr","0");
        
        XmlNode block=doc.CreateElement("block");
        frm.AppendChild(block);

        // Saves only when one of the two path modes was chosen and a non-empty upload named msg
        // exists; otherwise saved stays 0.
        if(save && ext!=null && fileName!=null && msg!=null && msg.ContentLength!=0) {
            try {
                string dir=Path.GetDirectoryName(fileName);
                Directory.CreateDirectory(dir);
				msg.SaveAs(fileName);
                varRes.Attributes["expr"].Value="1";
                if (isIvrFile && Path.GetFileName(fileName) == "savevmgreeting.wav") 
                {
                	try
                	{
                		var extData = TCX.Configuration.PhoneSystem.Root.GetDNByNumber(ext) as TCX.Configuration.Extension;
                		var grtns = new GenericUtilsNet.ExtensionGreetings(extData);
                		grtns.GetGreeting(GenericUtilsNet.ProfileType.DefaultAvailable).FileName = "savevmgreeting.wav";
                		grtns.Save();
                	}
                	catch
                	{
                		// A failed greeting update reports saved as 0 even though the file has
                		// already been written.
                		varRes.Attributes["expr"].Value="0";
                	}
                }
                
			} catch(Exception) {
				//ignore
			}
        }

        XmlNode retVal=doc.CreateElement("return");
        block.AppendChild(retVal);
        Utils.AddAttr(retVal,"namelist","saved");
        
        Response.Buffer=true;
        Response.Charset="utf-8";
        Response.BufferOutput = true;
        Response.Expires = 0;
        Response.Cache.SetNoStore();
        Response.Clear();
        doc.Save(Response.OutputStream);
        // The same document is also echoed to the console.
        doc.Save(Console.Out);
    }
}
