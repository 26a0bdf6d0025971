/*
 * Serves QueueMenu.vxml adjusted for the queue whose number arrives in "qdn": announcement timing,
 * intro and hold audio, and the no-answer forward target. If qdn names no queue, the template is
 * sent unchanged. Page_Load fills the document through PrepareStartPage, then disables caching and
 * streams it with Connection: close.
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

public partial class QueueMenu : System.Web.UI.Page
{
   protected void Page_Load(object sender, EventArgs e)
   {
		// we need querystring
		string qdn= Request.Params.Get("qdn");

        XmlDocument outDoc=new XmlDocument();
        PrepareStartPage(outDoc,qdn);

		Response.Expires = 0; 
        Response.Cache.SetNoStore(); 
		Response.BufferOutput = true;  
		Response.AddHeader("Connection","close");

		outDoc.Save(Response.OutputStream);
   }

   private void PrepareStartPage(XmlDocument doc, string qdn)
   {
        doc.Load(Request.PhysicalApplicationPath+"QueueMenu.vxml");

		string opdn  = PhoneSystem.Root.GetParameterByName("OPERATOR").Value;

		DN queue = PhoneSystem.Root.GetDNByNumber(qdn);
		// Unknown numbers and non-queue DNs skip all changes below.
		if (queue != null && queue is Queue)
		{
			Queue q = queue as Queue;

			/* 
			 * If time overwrite with announcement interval we have for loop, else just normal prompt.
			 */
			XmlNode promptNodeAnnouncement = doc.SelectSingleNode("/vxml/form/field[@name='fldAnnouncement']/prompt");
			XmlNode promptNodeOnHold = doc.SelectSingleNode("/vxml/form/field[@name='fldQ']/prompt");
			XmlNode mediaNode = promptNodeOnHold.FirstChild;
			if (q.AnnounceQueuePosition && q.AnnouncementInterval > 0)
			{
				XmlNode itsNode = doc.SelectSingleNode("/vxml/var[@name='iterations']");
				// Rounded-up division gives the number of announcement rounds needed to cover
				// MasterTimeout. A MasterTimeout of 100 and an interval of 30 give (100+29)/30 = 4
				// rounds of 30s.
				itsNode.Attributes["expr"].Value = ((q.MasterTimeout + q.AnnouncementInterval - 1) / q.AnnouncementInterval).ToString();
				promptNodeAnnouncement.Attributes["timeout"].Value = q.AnnouncementInterval.ToString() + "s";
			}
			else
			{
				// Without position announcements, the hold field waits the whole master timeout in
				// one go.
				promptNodeOnHold.Attributes["timeout"].Value = q.MasterTimeout.ToString() + "s";
			}
		
			/* Check for actual intro in queue properties, use it, else use default. */
			if (q.EnableIntro)
			{
				// The intro replaces the src of the hold prompt's first child. When intros are
				// disabled, the template's default audio stays.
				mediaNode.Attributes["src"].Value = Path.Combine(Utils.GetPromptsPath(), q.IntroFile);
			}

			/* Check actual OnHold prompt in queue properties, use it if exists, else default ATC*/
			string actualOnHold;
			if (q.OnHoldFile != null && q.OnHoldFile.Length > 0)
			{
				// Queue-specific hold music wins when set; otherwise the ONHOLD system prompt is
				// used. Both are converted to forward slashes.
				actualOnHold = Path.Combine(Utils.GetPromptsPath(), q.OnHoldFile).Replace(@"\", "/");
			}
			else
			{
				actualOnHold = Utils.GetPrompt("ONHOLD").Replace(@"\", "/");
			}
									
			XmlNode qMusic = doc.SelectSingleNode("/vxml/var[@name='q_music']");
			qMusic.Attributes["expr"].Value = "'"+actualOnHold+"'";         

			XmlNode forwNANode = doc.SelectSingleNode("/vxml/var[@name='transf_dn']");
			if ( q.ForwardNoAnswer.To != DestinationType.None)
			{
				// transf_dn becomes the external number or the internal DN's number. For
				// DestinationType.None it keeps the template value.
				forwNANode.Attributes["expr"].Value= "'"+(q.ForwardNoAnswer.To==DestinationType.External ? q.ForwardNoAnswer.External : q.ForwardNoAnswer.Internal.Number) +"'";
			}

			if (q.ForwardNoAnswer.To == DestinationType.Voicemail)
			{
				forwNANode = doc.SelectSingleNode("/vxml/var[@name='transf_param']");
				// A voicemail target also sets transf_param to 'vmail', so the template can tell
				// it apart from a plain transfer.
				forwNANode.Attributes["expr"].Value = "'vmail'";
			}
		} // if != null
   }
}
