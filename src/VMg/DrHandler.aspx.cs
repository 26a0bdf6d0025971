/*
 * Builds the VoiceXML menu for the IVR whose number arrives in the "dr" parameter, starting from
 * DRbase.vxml. Page_Load validates the number, fills template variables (its own number, extension
 * length, background music), builds the digit grammar from the configured pattern plus each
 * forward's key, and rewrites each forward's action block and the timeout block through
 * EditActionBlock. It then sets the menu prompt, either as a link to an external subdialog or as
 * the IVR's prompt file, and writes the document. ErrorAnswer replaces all of this with a minimal
 * page that logs the reason and exits.
 */
using System;
using System.Web;
using System.Xml;
using System.Configuration;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using TCX.Configuration;
using Parameter = TCX.Configuration.Parameter; // not System.Web.UI.WebControls.Parameter


public partial class DrHandler : System.Web.UI.Page
{
   protected void Page_Load(Object sender, EventArgs e)
   {
        // Without "dr" no menu can be built, so an error page is sent instead.
        string d = Request.Params.Get("dr");
		if (d == null)
		{
			ErrorAnswer("Invalid parameter");
			return;
		}

		
		DN dnIvr=PhoneSystem.Root.GetDNByNumber(d);
		// Unknown numbers and DNs of any other kind are rejected the same way.
		if (dnIvr==null || !(dnIvr is IVR))
		{
			ErrorAnswer("Is not DR");
			return;
		}

		// generate document
		XmlDocument outDoc=new XmlDocument();
        outDoc.Load(Request.PhysicalApplicationPath+"DRbase.vxml");

		XmlNode varAttr=outDoc.SelectSingleNode("/vxml/var[@name='mydn']");
		Utils.AddAttr(varAttr,"expr","'"+d+"'");

		IVR ivr = dnIvr as IVR;

		// ENL is used twice: as the dn_len expression and as the digit count of the default
		// grammar. For example, "3" yields "[0-9]{3}".
		string cllen = TCX.Configuration.PhoneSystem.Root.GetParameterByName("ENL").Value;
		XmlNode dnlenAttr = outDoc.SelectSingleNode("/vxml/var[@name='dn_len']");
		Utils.AddAttr(dnlenAttr, "expr", cllen);

		Parameter useBkMusic = PhoneSystem.Root.GetParameterByName("IVR_USEBK_MUSIC");
		if (useBkMusic != null)
		{
			if (useBkMusic.Value=="1")
			{
				Parameter bkMusic = PhoneSystem.Root.GetParameterByName("IVR_MOH_SOURCE");
				if (bkMusic != null)
				{
					// Background music is set only when IVR_USEBK_MUSIC is "1" and IVR_MOH_SOURCE
					// is non-empty; otherwise bk_music keeps its template value.
					if (bkMusic.Value != "")
					{
						XmlNode bkMusicAttr = outDoc.SelectSingleNode("/vxml/var[@name='bk_music']");
						string bkm = bkMusic.Value;
						try
						{
							// try because this is a user input for runtime data
							if (System.IO.Path.GetExtension(bkm) == ".pipe") bkm = @"//./pipe/" + Path.GetFileNameWithoutExtension(bkm);
						}
						catch
						{
						}
						// The value is quoted as a string literal, and its backslashes are turned
						// into forward slashes after the pipe rewrite.
						Utils.AddAttr(bkMusicAttr, "expr", ("'"+bkm+"'").Replace("\\","/"));
					}
				}
			}
			
		}
		
		
		XmlNode formIdAttr=outDoc.SelectSingleNode("/vxml/form[@id='name_here']");
		// The template's form with id 'name_here' takes the IVR's name as its id.
		Utils.AddAttr(formIdAttr,"id",ivr.Name);	

		// generate digit grammar
		string digits="";
		Parameter dialDigits = PhoneSystem.Root.GetParameterByName("IVR_DIRECT_DIALING_GRAMMAR");
		DNProperty digitProp = ivr.GetPropertyByName("DIRECT_DIALING_GRAMMAR");
		// Precedence: the IVR's own DIRECT_DIALING_GRAMMAR property, then the system-wide
		// IVR_DIRECT_DIALING_GRAMMAR, then any number of exactly ENL digits.
		if (digitProp!=null && !string.IsNullOrEmpty(digitProp.Value)) 
			digits = digitProp.Value;
		else if (dialDigits != null && !string.IsNullOrEmpty(dialDigits.Value))
			digits = dialDigits.Value;
		else
			digits = "[0-9]{"+cllen+"}";

		foreach (IVRForward f in ivr.Forwards)
		{
			// Each forward key is appended as an alternative. With ENL 3 and forwards on keys 1
			// and 2, the grammar becomes "[0-9]{3}|1|2".
			if (digits!="") digits+="|";
			digits = digits + f.Number;

			// The template needs a block named Action_<key> for each forward key. EditActionBlock
			// clears that block and rebuilds it.
			XmlNode actionBlock=outDoc.SelectSingleNode("/vxml/form/block[@name='Action_"+f.Number+"']");

			IVRForwardType fwdt =  f.ForwardType;
			// A forward without a destination passes "endcall". A destination that is an IVR with
			// UseMSExchange set is transferred as an extension, whatever its configured type.
			string dn = f.ForwardDN == null ? "endcall" : f.ForwardDN.Number;
			if (f.ForwardDN != null && f.ForwardDN is IVR && (f.ForwardDN as IVR).UseMSExchange)
				fwdt = IVRForwardType.IVRF_TO_EXT;
			EditActionBlock(dn, fwdt, actionBlock);
		}

		XmlNode timeoutForwardAction=outDoc.SelectSingleNode("/vxml/form/block[@name='timed_out']");
		bool useExch = ivr.TimeoutForwardDN != null && ivr.TimeoutForwardDN is IVR && (ivr.TimeoutForwardDN as IVR).UseMSExchange;
		// The timeout path follows the same rules, using the IVR's timeout destination and timeout
		// type.
		EditActionBlock(ivr.TimeoutForwardDN==null ? "endcall" : ivr.TimeoutForwardDN.Number, useExch ? IVRForwardType.IVRF_TO_EXT : ivr.TimeoutForwardType, timeoutForwardAction);

		// block for timeout grammar
		XmlNode rootGrammar=outDoc.SelectSingleNode("/vxml/form/field/grammar");
		// The template must place the grammar directly before an element that has a timeout
		// attribute. That sibling gets the IVR timeout (for example, 5 becomes "5s") and the audio
		// child below.
		rootGrammar.InnerText=digits;
		XmlNode fieldXml = rootGrammar.NextSibling;
		// set timeout
		fieldXml.Attributes["timeout"].Value = ivr.Timeout.ToString()+"s";

		// add prompt
		XmlNode promptXml = outDoc.CreateElement("audio");
		fieldXml.AppendChild(promptXml);

		// determinte the actual prompt filename and prompt path
		string path;
		// Prompt files are resolved against IVRPROMPTPATH, or against a fixed install folder when
		// the parameter is missing.
		Parameter promptpath = PhoneSystem.Root.GetParameterByName("IVRPROMPTPATH");
		if (promptpath != null)
			path = promptpath.Value;
		else 
			path = @"C:/Program Files/BRIVOLIA PhoneSystem/Bin/Interface";


		/* Check if we have an URl - usually we have not, but just in case */
		XmlNode vad=outDoc.SelectSingleNode("/vxml/form/subdialog[@name='VAD_LINK']");
		DNProperty proplink = dnIvr.GetPropertyByName("ExternalLink");
		// With an ExternalLink property, the VAD_LINK subdialog is enabled and pointed at
		// "<link>?dr=<number>", and the local prompt is only the EMPTY prompt. Otherwise the
		// subdialog is disabled and the IVR's own prompt file plays.
		if (proplink != null)
		{
			Utils.AddAttr(vad, "cond", "1");
			Utils.AddAttr(promptXml, "src", Utils.GetPrompt("EMPTY"));
			string epUrl = "'" + proplink.Value + "?dr=" + dnIvr.Number + "'";
			Utils.AddAttr(vad, "srcexpr", epUrl);
		}
		else
		{
			Utils.AddAttr(vad, "cond", "0");
			string promptFile = ivr.PromptFilename;
			// A pipe prompt such as "\\.\pipe\greet" is stored as "greet.pipe". This matches the
			// ".pipe" form that the music handling above maps to a pipe path.
			if (promptFile.StartsWith(@"\\.\pipe\")) //Named pipe
			{
				promptFile=promptFile.Replace(@"\\.\pipe\","") + ".pipe";
			}
			Utils.AddAttr(promptXml, "src", System.IO.Path.Combine(path,promptFile));

			DNProperty hp = dnIvr.GetPropertyByName("ENABLE_HOLIDAYSERVICEIVR");
			// A holiday-service flag of "1" sets prependprompt to '1' for the template's logic.
			if (hp != null && hp.Value == "1")
			{
				XmlNode ndAttr=outDoc.SelectSingleNode("/vxml/var[@name='prependprompt']");
				ndAttr.Attributes["expr"].Value = "'1'";
			}
		}

	    outDoc.Save(Response.OutputStream);

   }

    /// <summary>
    /// Produces a document from Utils.CreateVxml with one form whose block logs err_msg and then
    /// exits. Page_Load returns right after calling it, so nothing else is written.
    /// </summary>
    private void ErrorAnswer( string err_msg )
   {
		XmlDocument doc = Utils.CreateVxml();
		XmlNode frm = doc.CreateElement("form");
		doc.DocumentElement.AppendChild(frm);
		XmlNode block = doc.CreateElement("block");
		frm.AppendChild(block);

		XmlNode log = doc.CreateElement("log");
		block.AppendChild(log);
		log.InnerText = err_msg;
		block.AppendChild(doc.CreateElement("exit"));

		doc.Save(Response.OutputStream);
   }

   /// <summary>
   /// Empties the block and refills it with the jump for the given forward type to dn. NONE goes to
   /// blkExit. VMAIL, TO_IVR, and the group TO_EXT, RING_GROUP and CONFERENCE each assign dn_fwd
   /// the quoted number and jump to transfToVM, transfToIVR or transfToDN. ACTION submits to
   /// #frmCBN. Any other type goes back to repeat.
   /// </summary>
   private void EditActionBlock(string dn, IVRForwardType fwdt, XmlNode block)
   {
       while (block.FirstChild != null) block.RemoveChild(block.FirstChild);

       XmlDocument d = block.OwnerDocument;

       // validate destination
       if (dn == "endcall" && fwdt != IVRForwardType.IVRF_ACTION && fwdt != IVRForwardType.IVRF_PARENT_IVR)
           fwdt = IVRForwardType.IVRF_NONE;
        
       if ( fwdt.CompareTo( IVRForwardType.IVRF_NONE)==0)
       {
           XmlNode gt = d.CreateElement("goto");
           block.AppendChild(gt);
           Utils.AddAttr(gt,"nextitem","blkExit");
           return;
       }
        
       if (fwdt.CompareTo( IVRForwardType.IVRF_VMAIL)==0)
       {
           XmlNode a1 = d.CreateElement("assign");
           block.AppendChild(a1);
           Utils.AddAttr(a1,"name","dn_fwd");
           Utils.AddAttr(a1,"expr","'"+dn+"'");

           XmlNode g = d.CreateElement("goto");
           block.AppendChild(g);
           Utils.AddAttr(g,"nextitem","transfToVM");

           return;
       }
       
       if (fwdt.CompareTo( IVRForwardType.IVRF_TO_IVR)==0)
        {
            XmlNode a2 = d.CreateElement("assign");
            block.AppendChild(a2);
            Utils.AddAttr(a2,"name","dn_fwd");
            Utils.AddAttr(a2,"expr","'"+dn+"'");

            XmlNode g = d.CreateElement("goto");
            block.AppendChild(g);
            Utils.AddAttr(g,"nextitem","transfToIVR");
            return;
        }

       if (fwdt.CompareTo( IVRForwardType.IVRF_TO_EXT)==0 
           || fwdt.CompareTo( IVRForwardType.IVRF_RING_GROUP)==0 
           || fwdt.CompareTo( IVRForwardType.IVRF_CONFERENCE)==0)
       {
           XmlNode a = d.CreateElement("assign");
           block.AppendChild(a);
           Utils.AddAttr(a,"name","dn_fwd");
           Utils.AddAttr(a,"expr","'"+dn+"'");   
           
           XmlNode g = d.CreateElement("goto");
           block.AppendChild(g);
           Utils.AddAttr(g,"nextitem","transfToDN");

           return;
       }

       // use submit
       if (fwdt.CompareTo( IVRForwardType.IVRF_ACTION)==0)
	   {
            XmlNode actionSubmit = d.CreateElement("submit");
            block.AppendChild(actionSubmit);
            Utils.AddAttr(actionSubmit,"next","#frmCBN");
            return;
	   }

       // This fallback also covers PARENT_IVR, since no earlier branch handles it.
       XmlNode go = d.CreateElement("goto");
       block.AppendChild(go);
       Utils.AddAttr(go,"nextitem","repeat");
   }
}
