/*
 * Keeps a process-wide map from response name to order string. It is filled from an XML file whose
 * IVROrderSet root has children with name and order attributes. Load must succeed before GetOrder
 * is called.
 */
using System.Collections.Generic;
using System.Web;
using System.Xml;

public class ResponseOrder
{
    private static ResponseOrder mInst = null;
    public Dictionary<string, string> mResponses;

    public static ResponseOrder Inst
    {
        get { if (mInst == null) { mInst = new ResponseOrder(); mInst.mResponses = new Dictionary<string, string>(); } return mInst; }
        set { mInst = value; }
    }

    /// <summary>
    /// The map is cleared first, so a failed load leaves it empty or partly filled. A duplicate
    /// name, a child lacking either attribute, or an unreadable file ends in false. XmlResolver is
    /// null, so no external resources are fetched.
    /// </summary>
    public bool Load(string path)
    {
        try
        {
            mResponses.Clear();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            XmlNode orderSetNode = doc.SelectSingleNode("IVROrderSet");
            if (orderSetNode == null)
                return false;
            foreach (XmlNode orderNode in orderSetNode.ChildNodes)
            {
                mResponses.Add(orderNode.Attributes["name"].InnerText, orderNode.Attributes["order"].InnerText);
            }
        }
        catch
        {
            return false;
        }
        return true;
    }

    public string GetOrder(string responseName)
    {
        // Throws KeyNotFoundException for a name that was not loaded.
        return mResponses[responseName];
    }
}
