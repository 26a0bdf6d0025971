/*
 * Builds the start VoiceXML page for a call from the start.xml template. Page_Load reads the
 * IVRHandler request parameters and classifies the call into an ivr_menu_type from the menu value
 * and the called DN. It works out the caller type and, for extensions, the voicemail PIN and
 * playback settings. It then writes these into the template's var elements, sets the greeting
 * audio from GetGreetingsPrompt, inserts ext_* variables before the main form and streams the
 * result uncached. UriParamChars and MakeParams build plugin query strings, and ParseForPrompt
 * pulls the end-call prompt out of the subject.
 */
using System;
using System.Web;
using System.Xml;
using System.IO;
using TCX.Configuration;

public partial class _Default : System.Web.UI.Page 
{
   	// encode character for URI params
	protected string UriParamChars(string inp)
	{		
		// Only '#' and '/' are escaped, so "a#b/c" becomes "a%23b%2Fc". Every other character,
		// including '&' and '%', is copied unchanged.
		string rv="";
		foreach(char c in inp)
		{
			if (c=='#')
				rv=rv+"%23";
			else if (c=='/')
				rv=rv+"%2F";
			else
				rv=rv + c;
		}
		return rv;
	}
	
	// used for plugins, which are called from VoiceXML
	protected string MakeParams(string dn, string to, string from, string menu, string isid)
	{
		// Joins the non-empty arguments in the order dn, to, from, IVRHandlerMENU, ISID, with '&'
		// between them and no leading separator. Only ISID is escaped. For example, a null dn, to
		// "200" and isid "x#1" give "to=200&ISID=x%231".
		string rv="";
		if (dn != null && dn.Length > 0)
		{
			rv = rv + "dn=" + dn;
		}
		if (to != null && to.Length >0 )
		{
			if (rv.Length > 0) rv = rv + "&";
			rv = rv + "to=" + to;
		}
		if (from != null && from.Length > 0)
		{
			if (rv.Length > 0) rv = rv + "&";
			rv = rv + "from=" + from;
		}
		if (menu!=null && menu.Length>0)
		{
			if (rv.Length > 0) rv = rv + "&";
			rv = rv + "IVRHandlerMENU=" + menu;
		}
		if (isid!=null && isid.Length>0)
		{
			if (rv.Length > 0) 
				rv = rv + "&";
			rv = rv + "ISID=" + UriParamChars(isid);
		}
		return rv;
	}

	/* audio section - 
	 *           p=prompto;
	 */
	protected string ParseForPrompt(string subj)
	{
		// Returns the text after the first "p=", up to the next ';' or the end; "a=1;p=hello;b=2"
		// gives "hello". Without "p=" the result is "EMPTY". subj must not be null.
		string rv = "EMPTY";
		int start_1= subj.IndexOf("p=");
		if (start_1 < 0) return rv;
		start_1 = start_1 + 2;
		
		int end_1 = subj.IndexOf(';',start_1);
		if (end_1 < 0) rv = subj.Substring(start_1);
		else rv = subj.Substring(start_1,(end_1-start_1));

		return rv;
	}

    private string GetGreetingsPrompt()
    {
        // Only the first tenant's holidays are consulted.
        OfficeHoliday[] officeHolidays = PhoneSystem.Root.GetTenants()[0].GetOfficeHolidays();

        DateTime now = DateTime.Now;

        // Holidays first
        foreach (OfficeHoliday holiday in officeHolidays)
        {
            // A holiday applies when its day and month match today and it is either recurrent or
            // set for this year. The first match wins, and its own prompt, DEFAULTHOLIDAYPROMPT,
            // or null if that parameter is missing, is returned with no greeting check.
            if (holiday.Day != now.Day || holiday.Month != now.Month) continue;
            if (holiday.IsRecurrent || holiday.Year == now.Year)
            {
                String hprompt = holiday.HolidayPrompt;
                if (String.IsNullOrEmpty(hprompt))
                {

                    try
                    {
                        hprompt = PhoneSystem.Root.GetParameterByName("DEFAULTHOLIDAYPROMPT").Value;
                    }
                    catch
                    {
                        hprompt = null;
                    }
                }
                return hprompt;
            }
        }

        /* Ok let's try greetings */
        string defGrPrompt;
        // Local-hour bands: 5–11 morning, 12–16 afternoon, 17–23 evening. From 0 to 4 the name is
        // empty, so the combined path is the folder itself, File.Exists returns false, and the
        // result is null.
        if (now.Hour >= 5 && now.Hour < 12)
            defGrPrompt = "goodmorning.wav";
        else if (now.Hour >= 12 && now.Hour < 17)
            defGrPrompt = "goodafternoon.wav";
        else if (now.Hour >= 17 && now.Hour <= 23)
            defGrPrompt = "goodevening.wav";
        else
            defGrPrompt = String.Empty;

        try
        {
            string actualDefGrPrompt = Path.Combine(PhoneSystem.Root.GetParameterByName("IVRPROMPTPATH").Value, defGrPrompt);
            if (File.Exists(actualDefGrPrompt))
            {
                // Returns the full path only when the file exists. A missing IVRPROMPTPATH
                // parameter throws into the catch and yields null.
                return actualDefGrPrompt;
            }
        }
        catch
        {

        }
        return null;

    }

    // calculate start page
    protected void Page_Load(object sender, EventArgs e )
    {

		string from = Page.Request.Params.Get("IVRHandlerFROM");
		string fromname = Page.Request.Params.Get("FromDispName");
		string to = Page.Request.Params.Get("IVRHandlerTO");
		string menu = Page.Request.Params.Get("IVRHandlerMENU");
		string isid = Page.Request.Params.Get("ISID");

		// validate params
		string ivr_menu_type = "invalid";

		// set defaults
		string ec_prompt="EMPTY";
		string dr_link=null;
		string caller_name_audio = "";
		// The "unk" defaults keep the DN lookups and string comparisons below from seeing null.
		if (to == null) to = "unk";
		if (from == null) from = "unk";
		if ( menu == null) menu = "unk";

		// lookup called DN
		DN to_dn = PhoneSystem.Root.GetDNByNumber( to );
		DN from_dn = PhoneSystem.Root.GetDNByNumber( from );

		// perform determination of special menus
		if ( menu == "MakeCall")
		{	
			ivr_menu_type = "make_call";
			// A MakeCall whose target is "makecall" in any letter case is treated as ending the
			// call.
			if ( to.ToLower() == "makecall") ivr_menu_type ="end_call";
		}
		else if ( menu == "PlayFile")
		{	
			ivr_menu_type = "play_file";
			// PlayFile and RecordFile drop both DN lookups, so no ExternalLink or extension
			// voicemail settings apply to them.
			to_dn = null;
			from_dn = null;
		}
		else if ( menu == "RecordFile")
		{	
			to = HttpUtility.UrlEncode(to);
			ivr_menu_type = "rec_file";
			to_dn = null;
			from_dn = null;
		}
		else if ( menu == "EndCall")
		{	
			ivr_menu_type = "end_call";
			// but we need the params
			string ivr_sub = Page.Request.Params.Get("IVRSubject");
			// The end-call prompt name comes from the "p=" entry of IVRSubject.
			ec_prompt = ParseForPrompt(ivr_sub);
		}
		else if ( to_dn != null )
		{
			// A special menu, queue or IVR counts only when menu equals that DN's number.
			// Otherwise RecordMessage, IVRForward and IVRFwdAcceptor are recognised by the menu
			// name alone.
			if ( to_dn is SpecialMenu && to_dn.Number == menu)
			{	
				ivr_menu_type = "vmail_menu";
			}
			else if ( to_dn is Queue && to_dn.Number == menu )
			{
				ivr_menu_type = "queue_menu";
			}
			// regular menu is handled the same, but IVR must have its number calculated before. must be handled explicitly
			else if (to_dn is IVR && to_dn.Number == menu)
			{
				DNProperty pinprot = to_dn.GetPropertyByName("PINPROTECTIONIVR");
				// A PIN-protected IVR (PINPROTECTIONIVR "1") is routed to unlock_ext_d before its
				// menu.
				if (pinprot != null && pinprot.Value=="1")
					ivr_menu_type = "unlock_ext_d";
				else
					ivr_menu_type = "dr_menu";
			}
			else if ( menu == "RecordMessage")
			{
				ivr_menu_type = "rec_menu";
			}
			else if ( menu == "IVRForward" )
			{
				ivr_menu_type = "boom_caller";
				DNProperty dp = to_dn.GetPropertyByName("REBOUNDSCREENING");
				// For IVRForward, the caller-name recording is passed on only when the called DN
				// has REBOUNDSCREENING "1". IVRFwdAcceptor always passes it.
				if ( dp != null && (dp.Value.ToString() == "1"))
				{
					// calculate
					caller_name_audio=Page.Request.Params.Get("IVRCallerNameAudio");
				}
			}
			else if ( menu == "IVRFwdAcceptor" )
			{
				ivr_menu_type = "boom_acceptor";
				// calculate
				caller_name_audio=Page.Request.Params.Get("IVRCallerNameAudio");
			}
		}
		else
		{
			// maybe is IVR menu meantime
			to_dn = PhoneSystem.Root.GetDNByNumber( menu );
			// When the called number is unknown, menu itself may be an IVR number, and it then
			// also serves as to_dn for the ExternalLink lookup.
			if (to_dn!= null && to_dn is IVR)
			{
				ivr_menu_type = "dr_menu";
			}
		}

		if (to_dn != null)
		{
			DNProperty ep = to_dn.GetPropertyByName("ExternalLink");
			if (ep != null)
				dr_link = ep.Value;
		}

		string from_type = "line";
		string calc_ext_pin = null;
		string calc_ext_playcid = null;
		string calc_ext_playdt = null; 
		if ( from_dn != null )
		{
			if ( from_dn is Extension)
			{
				// validate PIN need
				bool pinRequired=true;
				// The PIN rule is taken from the extension's VOICEMAILPINAUTH, else from the
				// system VMPINREQUIRED, else defaults to required. Any value other than "0" means
				// required.
				DNProperty pinr = from_dn.GetPropertyByName("VOICEMAILPINAUTH");
				if (pinr != null)
				{
					pinRequired = pinr.Value != "0";
				}
				else
				{
					Parameter defpinr = PhoneSystem.Root.GetParameterByName("VMPINREQUIRED");
					if (defpinr != null)
						pinRequired = defpinr.Value != "0";
				}

				from_type = "ext";
				Extension ext = from_dn as Extension;
				// Only voicemail-enabled extensions set these values. All other callers get the
				// defaults inserted below: ext_pin '' and the two playback flags '0'.
				if ( ext.VMEnabled)
				{
					if (pinRequired)
					{
						calc_ext_pin = "askPinOnly";
					}
					else
					{
						calc_ext_pin = "NOTREQUIRED";
					}

					calc_ext_playcid = (ext.VMPlayCallerID ? "1":"0");
					calc_ext_playdt = ext.VMPlayMsgDateTime.ToString();
					
				}
			}
			else if (from_dn is IVR)
			{
				from_type = "ivr";
			}
		}

		/* Ok, now it is time to prepare the document */
		string vxp = Request.PhysicalApplicationPath + "start.xml";
		XmlDocument doc = new XmlDocument();
		doc.Load(vxp);
		
		/* Assgin all variables */
		XmlNodeList vn=doc.SelectNodes("/vxml/var");
	
		foreach (XmlNode n in vn)
		{
			// Only vars the template declares are touched, and names not listed keep their
			// template expr. Request values are JavaScript-string-encoded inside single quotes.
			// from_cname is HTML-encoded twice instead. dr_link is written as is, and only when an
			// ExternalLink exists.
			if (n.Attributes["name"]!=null) 
			{
				switch (n.Attributes["name"].Value)
				{
					case "from":
						n.Attributes["expr"].Value="'"+HttpUtility.JavaScriptStringEncode(from)+"'";
						break;
					case "from_cname":
						if ( fromname != null && fromname != "")
							n.Attributes["expr"].Value="'"+HttpUtility.HtmlEncode(HttpUtility.HtmlEncode(fromname))+"'";
						else
							n.Attributes["expr"].Value="''";
						break;
					case "to":
						n.Attributes["expr"].Value="'"+HttpUtility.JavaScriptStringEncode(to)+"'";
						break;
					case "menu":
						n.Attributes["expr"].Value="'"+HttpUtility.JavaScriptStringEncode(menu)+"'";
						break;
					case "isid":
						n.Attributes["expr"].Value="'"+HttpUtility.JavaScriptStringEncode(isid)+"'";
						break;		
					case "ivr_menu_type":
						n.Attributes["expr"].Value="'"+ivr_menu_type+"'";
						break;
					case "from_type":
						n.Attributes["expr"].Value="'"+from_type+"'";
						break;
					case "ec_prompt":
						n.Attributes["expr"].Value="'"+HttpUtility.JavaScriptStringEncode(ec_prompt)+"'";
						break;
					case "caller_name_audio":
						// Only the file-name part of the caller-name audio path is passed to the
						// page.
						n.Attributes["expr"].Value="'"+ HttpUtility.JavaScriptStringEncode(System.IO.Path.GetFileName(caller_name_audio)) +"'";
						break;
					case "dr_link":
						if (dr_link != null)
							n.Attributes["expr"].Value="'"+dr_link+"'";
						break;
				}
			}
		}

        string defGreetingPrompt = GetGreetingsPrompt();
        if (!String.IsNullOrEmpty(defGreetingPrompt))
        {
            // The greeting is written into the assign under the setgraudio block; templates
            // without that assign skip it.
            XmlNode defaultGreeting = doc.SelectSingleNode("/vxml/form/block[@name='setgraudio']/assign");
            if (defaultGreeting != null)
            {
                defaultGreeting.Attributes["expr"].Value = "'" + Path.Combine(PhoneSystem.Root.GetParameterByName("IVRPROMPTPATH").Value, defGreetingPrompt).Replace("\\", "/") + "'";
            }
        }


		XmlNode mainForm= doc.SelectSingleNode("/vxml/form[@id='main']");
		// if PIN need
		if (calc_ext_pin != null)
		{
			XmlNode n=doc.CreateElement("var");
			// Each new var is inserted directly before the main form. ext_pin, ext_playcid and
			// ext_playdt therefore appear in that order as siblings ahead of it, and each gets a
			// value on every path.
			mainForm.ParentNode.InsertBefore(n, mainForm);
			Utils.AddAttr(n,"name","ext_pin");
			Utils.AddAttr(n,"expr","'"+calc_ext_pin+"'");
		}
		else
		{
			XmlNode n=doc.CreateElement("var");
			mainForm.ParentNode.InsertBefore(n, mainForm);
			Utils.AddAttr(n,"name","ext_pin");
			Utils.AddAttr(n,"expr","''");
		}
		if (calc_ext_playcid != null)
		{
			XmlNode n=doc.CreateElement("var");
			mainForm.ParentNode.InsertBefore(n, mainForm);
			Utils.AddAttr(n,"name","ext_playcid");
			Utils.AddAttr(n,"expr","'"+calc_ext_playcid+"'");
		}
		else
		{
			XmlNode n=doc.CreateElement("var");
			mainForm.ParentNode.InsertBefore(n, mainForm);
			Utils.AddAttr(n,"name","ext_playcid");
			Utils.AddAttr(n,"expr","'0'");
		}
		if (calc_ext_playdt != null)
		{
			XmlNode n=doc.CreateElement("var");
			mainForm.ParentNode.InsertBefore(n, mainForm);
			Utils.AddAttr(n,"name","ext_playdt");
			Utils.AddAttr(n,"expr","'"+calc_ext_playdt+"'");
		}
		else
		{
			XmlNode n=doc.CreateElement("var");
			mainForm.ParentNode.InsertBefore(n, mainForm);
			Utils.AddAttr(n,"name","ext_playdt");
			Utils.AddAttr(n,"expr","'0'");
		}

		/* Disable caching on output */
		Response.BufferOutput = true; 
        Response.Expires = 0; 
        Response.Cache.SetNoStore(); 
        // Clear drops anything already buffered, so the response holds only the saved document.
        Response.Clear();
        doc.Save(Response.Output);
        
		/* close connection and flush output */
		Response.AddHeader("Connection","close");
        Response.Flush();
		GC.Collect();
    }
}
