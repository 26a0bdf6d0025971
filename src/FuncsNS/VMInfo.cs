/*
 * Holds one voicemail message read from an XML descriptor whose VOICEMSG root has FLAGS, CREATED
 * and FILE nodes, and orders messages so that unread ones come first.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace FuncsNS
{
    public class VMInfo : IComparable
    {
        public bool isRead;
        public string sCreated;
        public string wav_file;
        public string caller;
        public int dur;
        public string xml_file;

        /// <summary>
        /// Unread sorts before read. Within the same read state, the CREATED texts are compared as
        /// strings and the result is negated, so the larger string comes first. Comparing with
        /// anything that is not a VMInfo returns 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is VMInfo)
            {
                VMInfo temp = obj as VMInfo;
                if (!isRead && temp.isRead)
                    return -1;
                if (isRead && !temp.isRead)
                    return 1;
                return -(sCreated.CompareTo(temp.sCreated));
            }
            return 0;
        }
        public VMInfo(XmlDocument doc, string fname)
        {
            this.xml_file = fname;
            int flags = Int32.Parse(doc.SelectSingleNode("/VOICEMSG/FLAGS").InnerText);
            // Only bit 0 of FLAGS is tested: FLAGS 3 gives read, FLAGS 2 gives unread.
            this.isRead = (flags & 0x01) == 1;
            this.sCreated = doc.SelectSingleNode("/VOICEMSG/CREATED").InnerText;
            XmlNode file_node = doc.SelectSingleNode("/VOICEMSG/FILE");
            this.wav_file = file_node.InnerText;
            this.caller = file_node.Attributes["CALLER"].Value;
            this.dur = Int32.Parse(file_node.Attributes["DURATION"].Value);
        }
    }
}
