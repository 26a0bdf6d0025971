/*
 * Serves a dial-by-name voice menu as VoiceXML. With no input parameter it sends a start page
 * whose grammar asks for a set number of digits; with input it sends a second page chosen by how
 * many extensions match. CbnUser.Enlist scans all extensions and keeps those whose lowercased last
 * name matches the keypad digits and that have a self-identification recording on disk. CBN then
 * edits a loaded VXML template in place, so its XPath selectors and child positions must fit that
 * template's structure.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.IO;
using TCX.Configuration;
using System.Collections;


/// <summary>
/// Pairs the path of an extension's self-identification recording (sSelfId) with the extension
/// number (sDN).
/// </summary>
class CbnUser {
	public string sSelfId;
	public string sDN;

	private CbnUser(string sid,string sdn) {
		sSelfId=sid;
		sDN=sdn;
	}

	/// <summary>
	/// Keypad letters indexed by digit, so digits[5] is "jkl"; 0 and 1 hold only themselves.
	/// </summary>
	static string[] digits=new string[] {"0","1","abc","def","ghi","jkl","mno","pqrs","tuv","wxyz"};
	/// <summary>
	/// Returns matches in extension order. An extension is skipped when self_id_prompt.wav is
	/// missing under &lt;voicemail path&gt;/Data/&lt;number&gt;, because that recording is what the
	/// choice menu plays.
	/// </summary>
	public static CbnUser[] Enlist(string mask) {
		Extension[] dns=PhoneSystem.Root.GetExtensions();

		string basePath=Utils.GetVoicemailPath();
		basePath=Path.Combine(basePath, "Data");
		ArrayList users=new ArrayList();
        string name;
		foreach(Extension dn in dns) {
            if (Matches(dn.LastName.ToLowerInvariant(), mask))
            {
                name=Path.Combine(basePath,dn.Number,"self_id_prompt.wav");
                if(File.Exists(name)) {
                    users.Add(new CbnUser(name,dn.Number));
                }
            }
        }

		CbnUser[] res=new CbnUser[users.Count];
		users.CopyTo(res);
		return res;
	
	}

	/// <summary>
	/// Checks each mask digit against the letters of its key at the same position in the name. For
	/// example, mask "52" matches "jackson" because 'j' is in "jkl" and 'a' is in "abc". A mask
	/// longer than the name fails, and an empty mask matches any name.
	/// </summary>
	private static bool Matches(string name, string mask) {
		if(mask.Length>name.Length) {
			return false;
		}

		char[] chMask=mask.ToCharArray();
		char[] chName=name.ToCharArray();
		for(int i=0;i<chMask.Length;i++) {
			int idx=chMask[i]-'0';
			if(digits[idx].IndexOf(chName[i])==-1) {
				return false;
			}
		}

		return true;
	}
}

public class CBN : System.Web.UI.Page {
	protected void Page_Load(object sender, System.EventArgs e) {

		string sInput=Request.Params.Get("input");
			
		XmlDocument doc=new XmlDocument();
		if(sInput==null)
        {
			PrepareStartPage(doc);
		} else {
			PrepareSecondPage(doc, sInput);
		}

		// Caching is disabled so that every call gets a freshly built page.
		Response.Expires=0;
		Response.Cache.SetNoStore();
		Response.BufferOutput=true;
		Response.AddHeader("Connection","close");
		doc.Save(Response.OutputStream);
	}

    private void PrepareStartPage(XmlDocument doc) {
		doc.Load(Request.PhysicalApplicationPath+"CallByName.vxml");

		String prm;
		prm=PhoneSystem.Root.GetParameterByName("CALLBYNAME_MINLEN").Value;
		XmlNode n=doc.SelectSingleNode("/vxml/form/field/grammar");
		// With CALLBYNAME_MINLEN set to 3 the grammar becomes "#|[0-9]{3}", which accepts either #
		// or exactly three digits.
		n.InnerText="#|[0-9]{"+prm+"}";

	}

	private void PrepareSecondPage(XmlDocument doc,string input) {
		doc.Load(Request.PhysicalApplicationPath+"CallByName2.vxml");

		XmlNode block;
		block=doc.SelectSingleNode("/vxml/form/block[@name='blkSelect']");

		CbnUser[] users=CbnUser.Enlist(input);

        // Zero, one or several matches each jump to a different form of the template.
        if (users.Length == 0)
        {
			block.FirstChild.Attributes["next"].Value="#frmNone";
		} else if(users.Length==1) {
			block.FirstChild.Attributes["next"].Value="#frmSingle";
			XmlNode var;
			var=doc.SelectSingleNode("/vxml/var[@name='dn_fwd']");
			CbnUser user=users.GetValue(0) as CbnUser;
			// The single match's extension number becomes the expr of the dn_fwd variable.
			var.Attributes["expr"].Value=user.sDN;
		} else { //one digit to choose with: the first ten users are offered
			
			block.FirstChild.Attributes["next"].Value="#frmChoose";

            XmlNode field, audio;
			// Template nodes are found by position: the field's first child gets the digit
			// grammar, prompts go into the second child before its last child, and the second if
			// inside the following sibling is the per-digit branch.
			field=doc.SelectSingleNode("/vxml/form/field[@name='fldChoose']");
            XmlNode firstChild = field.FirstChild;
            XmlNode chooser = firstChild.NextSibling;
            XmlNode toCall = chooser.LastChild;
            XmlNode ifTemplate=chooser.NextSibling;
            XmlNode ifTemplateCont=ifTemplate.SelectSingleNode("./if[2]");
            XmlNode prevNode = null;
            string numbs="";
			
			// Only digits 0-9 can be pressed, so at most ten matches are offered and any extra
			// ones are dropped.
			for(int i=0;i<users.Length && i<10;i++) {
                numbs += i.ToString() + "|";
                
                audio = doc.CreateElement("audio");
				chooser.InsertBefore(audio,toCall);
				Utils.AddAttr(audio,"src","GetPrompt.aspx?id=TOCALL_TO");

                // Each clone keeps the src attribute, which is then overwritten, giving five
                // prompts per user in order before toCall.
                audio = audio.Clone();
                chooser.InsertBefore(audio, toCall);
                audio.Attributes["src"].Value = users[i].sSelfId;

                audio = audio.Clone();
                chooser.InsertBefore(audio, toCall);
                audio.Attributes["src"].Value = "GetPrompt.aspx?id=PRESS";
				
				audio=audio.Clone();
                chooser.InsertBefore(audio, toCall);
                audio.Attributes["src"].Value = "GetPrompt.aspx?id=NUM_"+i.ToString();
				
				audio=audio.Clone();
                chooser.InsertBefore(audio, toCall);
                audio.Attributes["src"].Value = "GetPrompt.aspx?id=EMPTYMSG";

                // The first user reuses the template's if node; each later user clones the
                // previous branch and inserts the clone after it, which keeps the branches in
                // digit order.
                if (prevNode != null)
                {
		    		ifTemplateCont=prevNode.Clone();
		    		ifTemplate.InsertAfter(ifTemplateCont,prevNode);
		    	}

		    	ifTemplateCont.Attributes["cond"].Value="fldChoose == '"+i.ToString()+"'";
		    	ifTemplateCont.FirstChild.Attributes["expr"].Value=users[i].sDN;

                prevNode = ifTemplateCont;
		    }
		    // For three matches this gives "0|1|2|#".
		    firstChild.InnerText=numbs+"#";
		}

	}
}
