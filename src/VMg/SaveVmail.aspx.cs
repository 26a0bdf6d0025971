/*
 * Receives a recorded voicemail upload for the mailbox number in VMBox, stores it and answers with
 * a VoiceXML page reporting the outcome. The audio is saved as a .wav and described by an .xml
 * file of the same base name in <voicemail path>/Extensions/<number>. Any exception while saving
 * is caught: its message is logged in the reply, and MSGSAVFAIL plays instead of MSGSVD. The reply
 * ends with return, handing control back to the calling dialog.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.IO;

public partial class SaveVmail : System.Web.UI.Page
{
    static public string basePath = "C:\\Program Files\\BRIVOLIA PhoneSystem\\Data\\Ivr\\Voicemail\\Extensions\\";
    
    protected void Page_Load(object sender, EventArgs e)
    {
			string callerID = Request.Params.Get("CallerNum");
			string CallerName = Request.Params.Get("CallerName");
			if ( CallerName != null && CallerName != "")
				CallerName = HttpUtility.HtmlDecode(HttpUtility.HtmlDecode(CallerName));

			string boxno = Request.Params["VMBox"];
			string duration = Request.Params["msg_duration"];
			if (callerID == null)
				callerID = "anon";
			
			String errs=null;
			try
			{
                // If boxno matches no DN, dereferencing the null lookup throws. The catch below
                // then reports a failed save.
                string extvmpath = Path.GetFullPath(Path.Combine(Utils.GetVoicemailPath(), "Extensions",
                    TCX.Configuration.PhoneSystem.Root.GetDNByNumber(boxno).Number));
				Directory.CreateDirectory(extvmpath);
				// UTC timestamp of fourteen digits, from year down to second, used in the file
				// name.
				string now =String.Format("{0:yyyy}{0:MM}{0:dd}{0:HH}{0:mm}{0:ss}",DateTime.UtcNow); 
				// Path.GetFileName keeps only the last path segment of the caller ID. Caller 101
				// leaving a message in box 200 gives "vmail_101_200_<timestamp>".
				string filename="vmail_"+Path.GetFileName(callerID)+"_"+boxno+"_"+now;
				// A missing "msg" upload makes mf null, so SaveAs throws and the save counts as
				// failed.
				HttpPostedFile mf = Request.Files.Get("msg");
				mf.SaveAs(Path.Combine(extvmpath, filename + ".wav"));

				XmlDocument MVXML=new XmlDocument();
				XmlDeclaration d = MVXML.CreateXmlDeclaration("1.0", "utf-8", null);
				MVXML.InsertBefore(d, MVXML.DocumentElement);
				XmlNode root=MVXML.CreateElement("VOICEMSG");
				MVXML.AppendChild(root);
				XmlNode fileNode= MVXML.CreateElement("FILE");
				root.AppendChild(fileNode);
				if ( duration != null) Utils.AddAttr(fileNode, "DURATION", duration );
				Utils.AddAttr(fileNode, "CALLER", callerID);
				Utils.AddAttr(fileNode, "CALLER_NAME", CallerName);
				fileNode.InnerText=filename+".wav";
				XmlNode crNode=MVXML.CreateElement("CREATED");
				root.AppendChild(crNode);
				// CREATED reads the clock again and adds hundredths of a second, so it can differ
				// slightly from the name's timestamp.
				crNode.InnerText = String.Format("{0:yyyy}{0:MM}{0:dd}{0:HH}{0:mm}{0:ss}.{0:ff}",DateTime.UtcNow);
				XmlNode fNode=MVXML.CreateElement("FLAGS");
				root.AppendChild(fNode);
				// New messages start with FLAGS 0.
				fNode.InnerText="0";

				MVXML.Save(Path.Combine(extvmpath, filename + ".xml"));
			}
			catch (Exception err)
			{
				errs=err.Message;
			}

			// create prompt reply
			XmlDocument outDoc=new XmlDocument();
			XmlNode vxmlNode=outDoc.CreateElement("vxml");
			outDoc.AppendChild(vxmlNode);
			Utils.AddAttr(vxmlNode,"version","2.0");
			Utils.AddAttr(vxmlNode,"application","root.aspx");

			XmlNode formNode=outDoc.CreateElement("form");
			vxmlNode.AppendChild(formNode);

			XmlNode blockNode=outDoc.CreateElement("block");
			formNode.AppendChild(blockNode);
			
			string prompt="MSGSVD";
			if (errs!=null)
			{
				XmlNode logNode=outDoc.CreateElement("log");
				blockNode.AppendChild(logNode);
				logNode.InnerText=errs;
				prompt="MSGSAVFAIL";
			}
			
			XmlNode promptNode =  outDoc.CreateElement("prompt");
			blockNode.AppendChild(promptNode);
			Utils.AddAttr(promptNode,"bargein","false");
			Utils.AddAttr(promptNode,"timeout","1ms");

			XmlNode promptAudio =  outDoc.CreateElement("audio");
			promptNode.AppendChild(promptAudio);
			// The audio is fetched from GetPrompt.aspx, which resolves the prompt id to a file
			// path.
			Utils.AddAttr(promptAudio,"src","GetPrompt.aspx?id="+prompt);

			XmlNode retn =  outDoc.CreateElement("return");
			blockNode.AppendChild(retn);

			// send response to VXML 
			Response.Buffer = true; 
			Response.BufferOutput = true; 
			Response.Expires = 0; 
            Response.Cache.SetNoStore(); 

			// Clear discards anything already buffered, so the reply holds only this document.
			Response.Clear();
            outDoc.Save(Response.OutputStream);

            outDoc.Save(Console.Out);
   }
}
