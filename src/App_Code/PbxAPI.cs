/*
 * Exposes an HTTP call-control endpoint. Requests from blocked IP addresses get an empty response.
 * Otherwise the func parameter selects between placing a call and updating an extension, and both
 * are handed the client address and all request parameters.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public class PbxAPI: System.Web.UI.Page {
    protected void Page_Load(object sender, System.EventArgs e) {
        if (GenericUtilsNet.BlackListManager.IsIpBlocked(Context.Request.UserHostAddress))
        {
            Session.Abandon();
            Response.SuppressContent = true;
            return;
        }
            
        
        string func=Request.Params["func"];
        // A missing func becomes "<null>", so it falls to the default branch, which reports it
        // HTML-encoded as "&lt;null&gt;".
        if(func==null) {
            func="<null>";
        }
        Utils.Load3CXLicense();

        string output=null;
        switch(func) {
            case "make_call":
                output=Utils.MakeCall(Context.Request.UserHostAddress,Request.Params);
                break;
            case "upd_ext":
                output=Utils.UpdateExt(Context.Request.UserHostAddress,Request.Params);
                break;
            default:
                output="Function "+HttpUtility.HtmlEncode(func)+" is not supported";
                break;
        }
        Response.Output.Write(output);
        // Content-Length is the byte count of output in the response encoding, so it can only be
        // added once the final text is known.
        Response.AddHeader("Content-Length",Response.ContentEncoding.GetByteCount(output).ToString());
        Response.AddHeader("Connection","close");
        Response.Flush();
    }

}
