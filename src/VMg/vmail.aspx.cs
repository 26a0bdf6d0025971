/*
 * Answers local HTTP requests from a VoiceXML voicemail dialog. Page_Load rejects non-local
 * callers with 403, builds a vxml document with one form named after the func parameter, and
 * dispatches to a handler that fills the form with var elements, audio prompts and a return
 * element before writing the document to the response. The play_vm, vm_greeting_msg and
 * self_id_msg handlers instead write a plain-text "x-path:" line and return early. Message
 * browsing keeps state between requests: EnterVM stores a SortedList of messages and a position
 * index in Session, and PlayVM, GetVMInfo and DeleteHeardVMs read and move that position through
 * GetVMIAtPos. The Say* methods turn numbers, dates, times and digit strings into sequences of
 * named prompts resolved through Utils.GetPrompt.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;
using TCX.Configuration;
using Parameter = TCX.Configuration.Parameter; // not System.Web.UI.WebControls.Parameter

public partial class Funcs : System.Web.UI.Page
{
    /// <summary>
    /// Appends an audio element whose src is whatever Utils.GetPrompt returns for the prompt id p.
    /// Every Say* helper builds speech from repeated calls to this, so prompts play in the order
    /// they are appended.
    /// </summary>
    private void AddAudio(XmlNode blk, string p)
    {
        XmlNode xn = blk.OwnerDocument.CreateElement("audio");
        blk.AppendChild(xn);
        Utils.AddAttr(xn, "src", Utils.GetPrompt(p));
    }

    /// <summary>
    /// Same as AddAudio, but p is used verbatim as src, for recorded files whose full path the
    /// caller has already built.
    /// </summary>
    private void AddAudioFile(XmlNode blk, string p)
    {
        XmlNode xn = blk.OwnerDocument.CreateElement("audio");
        blk.AppendChild(xn);
        Utils.AddAttr(xn, "src", p);
    }

    /// <summary>
    /// Appends a var element. expr is evaluated as an expression by the VoiceXML interpreter, so
    /// string values must already carry their own single quotes (callers pass "'1'"), while counts
    /// are passed bare. The node is returned so DeleteHeardVMs can overwrite its expr afterwards.
    /// </summary>
    protected XmlNode AddVar(XmlNode dest, string name, string expr)
    {
        XmlNode xn = dest.OwnerDocument.CreateElement("var");
        dest.AppendChild(xn);
        Utils.AddAttr(xn, "name", name);
        Utils.AddAttr(xn, "expr", expr);
        return xn;
    }


    /// <summary>
    /// Reports a system parameter back to the dialog as the variables value and error_msg. When
    /// pname is missing or unknown, value stays '0' and error_msg names the reason: EMPTYPARAM or
    /// PARAMNOTAVAILABLE.
    /// </summary>
    protected void GetParam(XmlNode form)
    {
        string param = Request.Params.Get("pname");
        string pval = "0";
        string error_msg = "";

        if (!string.IsNullOrEmpty(param))
        {
            // GetParameterByName returns null for an unknown name, which is what the following
            // check relies on.
            Parameter p = PhoneSystem.Root.GetParameterByName(param);
            if (p != null)
            {
                pval = p.Value;
            }
            else
            {
                error_msg = "PARAMNOTAVAILABLE";
            }
        }
        else
        {
            error_msg = "EMPTYPARAM";
        }

        // Both variables are always emitted, so the return namelist below always refers to defined
        // names.
        AddVar(form, "value", "'" + pval + "'");
        AddVar(form, "error_msg", "'" + error_msg + "'");


        // The return element hands the variables listed in namelist back to the VoiceXML document
        // that invoked this form.
        XmlNode blk, xn;
        blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);
        xn = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(xn);
        Utils.AddAttr(xn, "namelist", "value error_msg");
    }

    /// <summary>
    /// Looks up the dn parameter and reports the extension's voicemail settings. For a missing dn,
    /// or a DN that is not an Extension, every flag stays at '0' and error_msg is EXTNOTFOUND. A
    /// found extension with voicemail off still returns its caller-id and date settings, together
    /// with VMLDSBL.
    /// </summary>
    protected void CheckExt(XmlNode form)
    {
        string dn = Request.Params.Get("dn");
        bool vm_enabled = false;
        bool playcid = false;
        Int32 playdt = 0;
        string error_msg = "";

        if (dn != null)
        {
            DN d = PhoneSystem.Root.GetDNByNumber(dn);
            if (d != null && d is Extension)
            {
                Extension ext = (d as Extension);
                vm_enabled = ext.VMEnabled;
                playcid = ext.VMPlayCallerID;
                // playdt is an integer setting passed through unchanged as a quoted string, e.g. 2
                // becomes '2'.
                playdt = ext.VMPlayMsgDateTime;
                if (!vm_enabled)
                {
                    // voice mail is disabled
                    error_msg = "VMLDSBL";
                }
            }
            else
            {
                // ext is not present in config
                error_msg = "EXTNOTFOUND";
            }
        }
        else
        {
            // param is not provided
            error_msg = "EXTNOTFOUND";
        }

        AddVar(form, "vm_enabled", vm_enabled ? "'1'" : "'0'");
        AddVar(form, "playcid", playcid ? "'1'" : "'0'");
        AddVar(form, "playdt", "'" + playdt.ToString() + "'");
        AddVar(form, "error_msg", "'" + error_msg + "'");


        XmlNode blk, xn;
        blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);
        xn = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(xn);
        Utils.AddAttr(xn, "namelist", "vm_enabled playcid playdt error_msg");
    }

    /// <summary>
    /// Validates pin against the extension's VMPIN after consulting Utils.IsLoginAbused. is_abuse
    /// starts true, so a request without dn reports abuse '1' and validpin '0'. When the login is
    /// flagged as abused, the PIN is not compared at all.
    /// </summary>
    protected void CheckPin(XmlNode form)
    {
        string dn = Request.Params.Get("dn");
        string pin = Request.Params.Get("pin");
        bool is_pin = false, is_abuse = true;

        if (dn != null)
        {
            // The abuse check runs before the extension lookup, so a blocked dn is rejected
            // without its PIN being looked at.
            is_abuse = Utils.IsLoginAbused(dn);
        }

        if (dn != null && !is_abuse)
        {
            DN d = PhoneSystem.Root.GetDNByNumber(dn);
            if (d != null && d is Extension)
            {
                if (pin == (d as Extension).VMPIN)
                {
                    is_pin = true;
                }
                else
                {
                    // Only a real mismatch on an existing extension counts as a failed attempt.
                    // Unknown DNs and abuse-blocked requests are not recorded.
                    Utils.FailedLoginAttempt(dn);
                }
            }
        }
        // Both results are emitted as quoted strings '1' or '0', so the dialog receives strings
        // rather than numbers.
        if (is_pin)
            AddVar(form, "validpin", "'1'");
        else
            AddVar(form, "validpin", "'0'");
        if (is_abuse)
            AddVar(form, "abuse", "'1'");
        else
            AddVar(form, "abuse", "'0'");

        XmlNode blk, xn;
        blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);
        xn = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(xn);
        Utils.AddAttr(xn, "namelist", "validpin abuse");
    }

    /// <summary>
    /// Chooses a greeting for the current local time. A holiday prompt is used if today matches an
    /// office holiday of the first tenant. Otherwise it is a good morning, afternoon or evening
    /// file from the IVR prompt folder, or null when none applies or the file is missing.
    /// </summary>
    private string GetGreetingsPrompt()
    {
        // holiday greetings
        // extract office hours details for today
        OfficeHoliday[] os_holidays = PhoneSystem.Root.GetTenants()[0].GetOfficeHolidays();
        DateTime now = DateTime.Now;

        foreach (OfficeHoliday day in os_holidays)
        {
            // A holiday matches on day and month; a recurrent one matches every year, a one-off
            // only in its own Year. The first match in array order wins and returns immediately,
            // even with a null prompt, so the time-of-day greeting is never used on a holiday.
            if (day.Day == now.Day && day.Month == now.Month && (day.IsRecurrent || day.Year == now.Year))
            {
                // we need to use this holiday prompt
                string holidayPrompt = day.HolidayPrompt;
                if (string.IsNullOrEmpty(holidayPrompt))
                {
                    try
                    {
                        // Any failure reading the default parameter, such as the lookup returning
                        // null and .Value throwing, leaves holidayPrompt null.
                        holidayPrompt = PhoneSystem.Root.GetParameterByName("DEFAULTHOLIDAYPROMPT").Value;
                    }
                    catch
                    {
                        holidayPrompt = null;
                    }
                }

                return holidayPrompt;
            }
        }

        // typical greetings
        string timegrtprompt = "";

        // Hours 5–11 give morning, 12–16 afternoon and 17–23 evening. Hours 0–4 leave the name
        // empty, so Path.Combine yields the prompt folder itself, File.Exists reports false for a
        // directory, and null is returned.
        if (now.Hour >= 5 && now.Hour < 12)
        {
            timegrtprompt = "goodmorning.wav";
        }
        else if (now.Hour >= 12 && now.Hour < 17)
        {
            timegrtprompt = "goodafternoon.wav";
        }
        else if (now.Hour >= 17 && now.Hour <= 23)
        {
            timegrtprompt = "goodevening.wav";
        }

        try
        {
            // A missing IVRPROMPTPATH parameter throws on .Value; the empty catch swallows it and
            // the method returns null.
            string mypromptpath = Path.Combine(PhoneSystem.Root.GetParameterByName("IVRPROMPTPATH").Value, timegrtprompt);
            if (File.Exists(mypromptpath))
            {
                return mypromptpath;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Starts a mailbox session for ext. It loads every *.xml message descriptor in the extension's
    /// voicemail folder, counts new and heard messages, and stores the sorted list with position 0
    /// in Session for later play, info and delete calls. It then builds the spoken summary from
    /// YAHV or YAHVNO, the counts and the message prompts.
    /// </summary>
    protected void EnterVM(XmlNode form)
    {
        string ext = Request.Params.Get("ext");

        // the structure must contain:
        // session_id, new_cnt, old_cnt

        AddVar(form, "session_id", "'" + Session.SessionID + "'");

        // prepare the list of messages
        string vmail_folder = Path.Combine(Utils.GetVoicemailPath(), "Extensions");
        string[] xmlFiles;

        try
        {
            // A missing folder, or any other directory error, is treated as an empty mailbox,
            // giving counts of 0 rather than a failure.
            xmlFiles = Directory.GetFiles(Path.Combine(vmail_folder, ext), "*.xml");
        }
        catch (Exception)
        {
            xmlFiles = new string[] { };
        }

        int newcnt = 0;
        int oldcnt = 0;

        // SortedList orders entries by key, here the VMInfo itself, so message order comes from
        // VMInfo's comparison. The stored value is only the read flag at load time; later code
        // reads isRead from the key object.
        SortedList s = new SortedList(xmlFiles.Length);

        foreach (string xmlFile in xmlFiles)
        {
            // A file that fails to load or parse is skipped silently and counted as neither new
            // nor old. The same happens to a file whose VMInfo compares equal to one already
            // added, because SortedList.Add throws on duplicate keys.
            try
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(xmlFile);
                FuncsNS.VMInfo vi = new FuncsNS.VMInfo(xd, xmlFile);
                s.Add(vi, vi.isRead);
                if (vi.isRead)
                    ++oldcnt;
                else
                    ++newcnt;
            }
            catch (Exception)
            {

            }
        }

        // Counts are bare numbers, not quoted strings like most other vars in this file.
        AddVar(form, "new_cnt", newcnt.ToString());
        AddVar(form, "old_cnt", oldcnt.ToString());

        // Concatenates to "session_id new_cnt old_cnt", the namelist used by the return element at
        // the end.
        string loginfo = "session_id " + "new_cnt old_cnt";
        Session["VmailsList"] = s;
        // Position 0 is stored even for an empty list; GetVMIAtPos copes with out-of-range
        // positions.
        Session["VM_pos"] = 0;

        // actual block
        XmlNode blk, xn;
        blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);

        // UseAlternateNumberPronunciation switches SayNumber to digit-before-tens order, e.g. 25
        // as 5, AND, 20.
        bool isGerman = Utils.GetPromptSet().UseAlternateNumberPronunciation;

        // if the prompt is in German we need to invert the words in a sentence
        if (newcnt > 0)
        {
            // With new messages: YAHV, the count, then NEW_MSG or NEW_MSGS depending on plural.
            // With none: YAHVNO, then MSGS when the mailbox is empty or NEW_MSGS when only old
            // ones exist. For example, 0 new and 3 old gives YAHVNO, NEW_MSGS, AND, NUM_3, OLD,
            // MSGS.
            AddAudio(blk, "YAHV");
            SayNumber(blk, newcnt, isGerman);
            AddAudio(blk, newcnt == 1 ? "NEW_MSG" : "NEW_MSGS");
        }
        else
        {
            AddAudio(blk, "YAHVNO");
            AddAudio(blk, (oldcnt == 0) ? "MSGS" : "NEW_MSGS");
        }

        // The old-message clause is appended only when oldcnt > 0, so an empty mailbox ends after
        // YAHVNO, MSGS.
        if (oldcnt > 0)
        {
            AddAudio(blk, "AND");
            SayNumber(blk, oldcnt, isGerman);
            AddAudio(blk, "OLD");
            AddAudio(blk, oldcnt == 1 ? "MSG" : "MSGS");
        }

        xn = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(xn);
        Utils.AddAttr(xn, "namelist", loginfo);
    }

    /// <summary>
    /// Moves through the session message list according to act and answers with a plain-text line:
    /// "x-path:" followed by either the selected message's wav path or the prompt chosen by
    /// GetVMIAtPos. Without a prior enter_vm in this session it answers with the OPFAIL prompt.
    /// </summary>
    private void PlayVM()
    {
        string command = "x-path:";
        string ext = Request.Params.Get("ext");
        // act takes the values handled in GetVMIAtPos (first, next, prev, rept, emptyprompt, del,
        // fwd); any other value yields an "x-path:" line for an empty prompt id.
        string act = Request.Params["act"];
        string fwdext = Request.Params["fwdext"];

        // EnterVM sets both session keys together; if either is absent, EnterVM has not run in
        // this session.
        if (Session["VmailsList"] == null || Session["VM_pos"] == null)
        {
            command += Utils.GetPrompt("OPFAIL");
        }
        else
        {
            SortedList vmlist = (Session["VmailsList"] as SortedList);
            int pos = (int)Session["VM_pos"];
            string prmpt = "";

            FuncsNS.VMInfo vi = GetVMIAtPos(vmlist, ref pos, act, ref prmpt, ref ext, ref fwdext);

            string vmail_folder = Path.Combine(Utils.GetVoicemailPath(), "Extensions");
            if (vi != null)
            {
                // The wav path is rebuilt from the request's ext, so ext has to name the same
                // mailbox that EnterVM loaded.
                command += Path.Combine(vmail_folder, ext, vi.wav_file);
            }
            else
                command += Utils.GetPrompt(prmpt);

            // The updated position is written back so the next request continues from it. The list
            // object itself is changed in place by del.
            Session["VM_pos"] = pos;
        }

        Response.BufferOutput = true;
        Response.Expires = 0;
        Response.Cache.SetNoStore();

        // make the response a text
        byte[] ba = System.Text.Encoding.UTF8.GetBytes(command);
        int size = ba.Length;

        Response.ContentType = "text/plain";
        Response.AddHeader("Content-Length", size.ToString());

        Response.OutputStream.Write(ba, 0, size);
        Response.AddHeader("Connection", "close");
        Response.Flush();
    }

    /// <summary>
    /// Answers with "x-path:" plus the extension's self_id_prompt.wav under the voicemail Data
    /// folder if that file exists, otherwise the EMPTY prompt. A missing ext or any exception also
    /// falls back to EMPTY.
    /// </summary>
    private void SelfIdMsgVM()
    {
        string command = "x-path:";
        try
        {
            string ext, vmRoot;
            ext = Request.Params.Get("ext");
            vmRoot = Utils.GetVoicemailPath();
            vmRoot = Path.Combine(vmRoot, "Data");
            if (ext == null)
                command += Utils.GetPrompt("EMPTY");
            else
            {
                string spfile = Path.Combine(vmRoot, ext, "self_id_prompt.wav");
                if (File.Exists(spfile))
                    command += spfile;
                else
                    command += Utils.GetPrompt("EMPTY");
            }
        }
        catch (Exception)
        {
            // an exception may occur because some concurrency issue with the selfid record...
            command += Utils.GetPrompt("EMPTY");
        }

        Response.ContentType = "text/plain";
        byte[] ba = System.Text.Encoding.UTF8.GetBytes(command);
        int size = ba.Length;

        Response.AddHeader("Content-Length", size.ToString());
        Response.Expires = 0;
        Response.Cache.SetNoStore();
        Response.BufferOutput = true;
        Response.OutputStream.Write(ba, 0, size);
        Response.AddHeader("Connection", "close");
        Response.Flush();
    }

    /// <summary>
    /// Returns the greeting to play to a caller. It is BYE when voicemail is disabled; otherwise
    /// the current greeting file, a pending savevmgreeting.wav, or RECYAMSG as fallback. An unknown
    /// ext leaves Enabled false, so the answer is just "x-path:" with no path.
    /// </summary>
    private void GreetingMsgVM()
    {
        string command = "x-path:";

        string ext = "";

        bool Enabled = false;

        ext = Request.Params.Get("ext");

        // The lookup runs outside the try. d is reused below to construct the greetings object.
        DN d = PhoneSystem.Root.GetDNByNumber(ext);
        try
        {
            if (d != null && d is Extension)
            {
                Extension ce = d as Extension;
                Enabled = ce.VMEnabled;
                if (!Enabled)
                    command += Utils.GetPrompt("BYE");
            }
        }
        catch (Exception)
        {
        }

        try
        {
            if (Enabled)
            {
                GenericUtilsNet.ExtensionGreetings extGreetings;
                extGreetings = new GenericUtilsNet.ExtensionGreetings(d as Extension);
                // When IsChanged is false, the configured current greeting file is used. Otherwise
                // the recorded savevmgreeting.wav in VMFolder is preferred if it exists.
                if (!extGreetings.IsChanged)
                {
                    string gfile = extGreetings.CurrentGreetingsFile;
                    if (gfile != null)
                        command += gfile;
                    else
                        command += Utils.GetPrompt("RECYAMSG");
                }
                else
                {
                    String fp = Path.Combine(extGreetings.VMFolder, "savevmgreeting.wav");
                    if (File.Exists(fp))
                        command += fp;
                    else
                        command += Utils.GetPrompt("RECYAMSG");
                }
            }
        }
        catch (Exception)
        {
            command += Utils.GetPrompt("RECYAMSG");
        }

        Response.ContentType = "text/plain";
        byte[] ba = System.Text.Encoding.UTF8.GetBytes(command);
        int size = ba.Length;

        Response.AddHeader("Content-Length", size.ToString());
        Response.Expires = 0;
        Response.Cache.SetNoStore();
        Response.BufferOutput = true;
        Response.OutputStream.Write(ba, 0, size);
        Response.AddHeader("Connection", "close");
        Response.Flush();
    }

    /// <summary>
    /// VoiceXML counterpart of PlayVM. It applies the same navigation through GetVMIAtPos and
    /// returns file, has_vm, caller, date and time. A selected message is also marked as heard,
    /// both in memory and in its XML file.
    /// </summary>
    private void GetVMInfo(XmlNode form)
    {
        // These parameter names differ from PlayVM's ext and act, but both feed GetVMIAtPos the
        // same way.
        string ext = Request.Params["ext_num"];
        string act = Request.Params["action"];
        string fwdext = Request.Params["fwdext"];

        string xml_file = "";
        // Defaults are quoted empty strings so the vars stay valid expressions when no message is
        // selected; has_vm is a bare 0 or 1.
        string wav_file = "''";
        string has_vm = "0";
        string caller = "''";
        string date = "''";
        string time = "''";

        // first initialize the SortedList if it doesn't exist
        string prmpt = "";

        FuncsNS.VMInfo vi = null;

        if (Session["VmailsList"] == null || Session["VM_pos"] == null)
        {
            wav_file = "'" + Utils.GetPrompt("OPFAIL") + "'";
        }
        else
        {
            SortedList vmlist = (Session["VmailsList"] as SortedList);
            int pos = (int)Session["VM_pos"];

            vi = GetVMIAtPos(vmlist, ref pos, act, ref prmpt, ref ext, ref fwdext);

            Session["VM_pos"] = pos;
            string vmail_folder = Path.Combine(Utils.GetVoicemailPath(), "Extensions");
            if (vi != null)
            {
                wav_file = "'" + Path.Combine(vmail_folder, ext, vi.wav_file) + "'";
                has_vm = "1";
                // Backslashes are doubled first and quotes escaped afterwards, so the caller id
                // stays a valid single-quoted script string. Reversing the order would double the
                // backslash added before each quote.
                caller = "'" + vi.caller.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                // The first 8 characters of sCreated become date and the next 4 become time, the
                // same lengths StringToDateTime accepts for its date and time arguments.
                date = "'" + vi.sCreated.Substring(0, 8) + "'";
                time = "'" + vi.sCreated.Substring(8, 4) + "'";
                xml_file = vi.xml_file;
            }
            else
            {
                wav_file = "'" + Utils.GetPrompt(prmpt) + "'";
            }
        }

        // Only wav_file is converted, so Windows backslash paths become forward-slash paths after
        // quoting.
        wav_file = wav_file.Replace("\\", "/");

        AddVar(form, "file", wav_file);
        AddVar(form, "has_vm", has_vm);
        AddVar(form, "caller", caller);
        AddVar(form, "date", date);
        AddVar(form, "time", time);

        XmlNode bl = form.OwnerDocument.CreateElement("block");
        XmlNode ret = form.OwnerDocument.CreateElement("return");
        form.AppendChild(bl);
        Utils.AddAttr(ret, "namelist", "file has_vm caller date time");
        bl.AppendChild(ret);

        // xml_file is non-empty only when a message was selected, so vi is not null inside this
        // branch.
        if (xml_file.Length > 0)
        {
            // get flags and update them
            vi.isRead = true;
            // The in-memory flag is set before the file update, so DeleteHeardVMs treats the
            // message as heard even if the write below fails. All file errors are swallowed.
            try
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(xml_file);
                XmlNode xn = xd.SelectSingleNode("/VOICEMSG/FLAGS");
                if (xn == null)
                {
                    xn = xd.CreateElement("FLAGS");
                    xn.InnerText = "0";
                    xd.DocumentElement.AppendChild(xn);
                }
                // Sets bit 0 of FLAGS and keeps the other bits, e.g. 4 becomes 5 and 1 stays 1. A
                // missing FLAGS element is created as 0 first.
                int msg_flags = int.Parse(xn.InnerText);
                msg_flags |= 1; // listened
                xn.InnerText = msg_flags.ToString();

                // update 'HEARD'
                XmlNode xnh = xd.SelectSingleNode("/VOICEMSG/HEARD");
                if (xnh == null)
                {
                    xnh = xd.CreateElement("HEARD");
                    xd.DocumentElement.AppendChild(xnh);
                }
                // HEARD is written as UTC in yyyyMMddHHmmss.fff form, overwriting any previous
                // value.
                xnh.InnerText = string.Format("{0:yyyy}{0:MM}{0:dd}{0:HH}{0:mm}{0:ss}.{0:fff}", DateTime.UtcNow);

                xd.Save(xml_file);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Applies one navigation or edit action to the session list. It returns the message to play,
    /// or null with prmpt set to the prompt id to play instead. pos is updated in place; ext and
    /// fwdext are passed by ref but only read. A null or unknown act returns null and leaves prmpt
    /// unchanged.
    /// </summary>
    private FuncsNS.VMInfo GetVMIAtPos(SortedList list, ref int pos, string act, ref string prmpt, ref string ext, ref string fwdext)
    {
        FuncsNS.VMInfo vmInfo = null;

        if (act != null)
            switch (act)
            {
                // On an empty list, first leaves pos as it was and reports ENDOFMSGS.
                case "first": // first
                    if (list.Count > 0)
                    {
                        pos = 0;
                        vmInfo = (FuncsNS.VMInfo)(list.GetKey(0));
                    }
                    else
                        prmpt = "ENDOFMSGS";
                    break;
                case "next": // next
                    // next pre-increments pos and then checks it. Past the end, pos is clamped to
                    // Count-1: with Count 3 and pos 2, pos becomes 3, then goes back to 2 with
                    // ENDOFMSGS. On an empty list pos becomes -1, which rept and del then report
                    // as NOMSGSLCT.
                    if (++pos < list.Count)
                        vmInfo = (FuncsNS.VMInfo)(list.GetKey(pos));
                    else
                    {
                        pos = list.Count - 1;
                        prmpt = "ENDOFMSGS";
                    }
                    break;
                case "prev": // previous
                    // prev pre-decrements pos; before the first message it is clamped to 0 with
                    // BEGOFMSGS.
                    if (--pos >= 0)
                        vmInfo = (FuncsNS.VMInfo)(list.GetKey(pos));
                    else
                    {
                        pos = 0;
                        prmpt = "BEGOFMSGS";
                    }
                    break;
                case "rept": // repeat last
                    // rept replays the current message. Above the range, pos is clamped to Count-1
                    // (0 for an empty list) with ENDOFMSGS; below it, NOMSGSLCT is played.
                    if (pos >= 0 && pos < list.Count)
                        vmInfo = (FuncsNS.VMInfo)(list.GetKey(pos));
                    else
                        if (pos >= list.Count)
                        {
                            pos = list.Count - 1;
                            if (pos < 0)
                                pos = 0;
                            prmpt = "ENDOFMSGS";
                        }
                        else
                            prmpt = "NOMSGSLCT";
                    break;
                case "emptyprompt": // only empty voice
                    prmpt = "EMPTY";
                    break;
                case "del": // dlete selected
                    // del deletes the message files, removes the entry and returns null so only
                    // the confirmation prompt plays. The entry is removed even when the file
                    // delete failed, which is reported as NOMSGSTODEL. pos is not moved, so it now
                    // points at the following message, or one past the end after deleting the
                    // last.
                    if (pos >= 0 && pos < list.Count)
                    {
                        vmInfo = (FuncsNS.VMInfo)(list.GetKey(pos));
                        bool result = DeleteVM(vmInfo);
                        vmInfo = null;
                        list.RemoveAt(pos);
                        prmpt = result ? "MSGDLTD" : "NOMSGSTODEL";

                    }
                    else
                        prmpt = "NOMSGSLCT";
                    break;
                case "fwd":
                    // fwd checks that the target extension exists, is enabled and has voicemail on
                    // before copying. In every case vmInfo ends up null, so only a result prompt
                    // is played and pos is unchanged.
                    if (pos >= 0 && pos < list.Count)
                    {
                        // validate if forward target extension enabled, VM enabled
                        DN d = PhoneSystem.Root.GetDNByNumber(fwdext);
                        if (d != null && d is Extension)
                        {
                            Extension ext_fwd = (d as Extension);
                            if (!ext_fwd.Enabled)
                                prmpt = "EXTNOTENAB";
                            else if (!ext_fwd.VMEnabled)
                                prmpt = "VMLDSBL";
                            else
                            {
                                // everything is fine, proceed
                                vmInfo = (FuncsNS.VMInfo)(list.GetKey(pos));
                                // The current ext is passed so ForwardVM can swap the mailbox
                                // directory segment in the message paths.
                                bool result = ForwardVM(vmInfo, ext, fwdext);
                                prmpt = result ? "MSGFWDED" : "NOMSGSTOFWD";
                            }
                        }
                        else // fwd ext not found
                            prmpt = "EXTNOTFOUND";

                        vmInfo = null;
                    }
                    else
                        prmpt = "NOMSGSLCT";

                    break;
                default:
                    break;
            }

        return vmInfo;
    }

    /// <summary>
    /// Deletes every message whose isRead flag is set, whether it was read at load time or heard
    /// through GetVMInfo in this session. It returns result and count: result stays 0 without a
    /// session list, is 1 when all deletes succeeded and 2 when any failed; count is the number
    /// deleted.
    /// </summary>
    private void DeleteHeardVMs(XmlNode form)
    {
        XmlNode result = AddVar(form, "result", "0");
        XmlNode count = AddVar(form, "count", "0");

        XmlNode blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);

        if (Session["VmailsList"] != null && Session["VM_pos"] != null)
        {
            int count2 = 0;
            bool failure = false;

            SortedList vmlist = (Session["VmailsList"] as SortedList);
            // Iterating from the end keeps lower indexes valid while RemoveAt shifts later entries
            // down. Entries are removed from the list even when the file deletion failed.
            for (int i = vmlist.Count - 1; i >= 0; --i)
            {
                // isRead is read from the key object, so messages marked by GetVMInfo count as
                // heard even though the stored list value still holds the load-time flag.
                FuncsNS.VMInfo vmInfo = (FuncsNS.VMInfo)(vmlist.GetKey(i));
                if (vmInfo.isRead)
                {
                    if (DeleteVM(vmInfo))
                        ++count2;
                    else
                        failure = true;

                    vmlist.RemoveAt(i);
                }
            }
            int pos = (int)Session["VM_pos"];
            // The stored position is clamped to the shortened list, e.g. pos 4 with 3 messages
            // left becomes 2, or 0 when the list is empty. It is not shifted for removals before
            // it.
            if (pos >= vmlist.Count)
            {
                pos = vmlist.Count > 0 ? vmlist.Count - 1 : 0;
            }

            Session["VM_pos"] = pos;

            // The vars were created with 0 up front so the return namelist is valid even without a
            // session; here their expr is overwritten in place.
            count.Attributes["expr"].Value = count2.ToString();
            result.Attributes["expr"].Value = failure ? "2" : "1";
        }

        XmlNode ret = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(ret);
        Utils.AddAttr(ret, "namelist", "result count");
    }

    /// <summary>
    /// Removes the message's XML descriptor, then its wav file from the same folder. It returns
    /// false on the first exception, so a failed wav delete can leave the XML already gone.
    /// File.Delete does not throw for a file that does not exist, so a missing file still counts as
    /// success.
    /// </summary>
    private bool DeleteVM(FuncsNS.VMInfo vi)
    {
        string path = Path.GetDirectoryName(vi.xml_file);
        try
        {
            File.Delete(vi.xml_file);
            File.Delete(Path.Combine(path, vi.wav_file));
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copies a message into another extension's mailbox and leaves the original in place. Target
    /// paths are made by swapping the current extension's directory segment for the target's in
    /// both the XML and wav paths. The copied XML gets FLAGS reset and a FORWARDED element. Any
    /// exception returns false.
    /// </summary>
    private bool ForwardVM(FuncsNS.VMInfo vi, string curext, string fwdext)
    {
        string path = Path.GetDirectoryName(vi.xml_file);
        try
        {
            // update xml with new fwd replacing current ext with the fwd one and 
            // add 'FORWADED' element
            string newxml = vi.xml_file;
            // Only a segment bounded by separators on both sides is replaced, e.g.
            // ...\Extensions\100\m.xml becomes ...\Extensions\200\m.xml. Digits of the extension
            // that appear inside other names are left alone.
            newxml = newxml.Replace(Path.DirectorySeparatorChar + curext + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar + fwdext + Path.DirectorySeparatorChar);
            Utils.makeFolder(Path.GetDirectoryName(newxml));
            string newwav = Path.Combine(path, vi.wav_file);
            newwav = newwav.Replace(Path.DirectorySeparatorChar + curext + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar + fwdext + Path.DirectorySeparatorChar);

            XmlDocument xd = new XmlDocument();
            xd.Load(vi.xml_file);
            // FLAGS is cleared to 0 so the recipient's copy is seen as not yet heard.
            xd.SelectSingleNode("/VOICEMSG/FLAGS").InnerText = "0";
            XmlElement xthis = xd.CreateElement("FORWARDED");
            xthis.SetAttribute("BY", curext);
            xthis.SetAttribute("TO", fwdext);
            xthis.SetAttribute("AT", string.Format("{0:yyyyMMddHHmmss.ff}", DateTime.Now));

            // An earlier FORWARDED element is moved inside the new one, so repeated forwards form
            // a nested chain with the newest outermost.
            XmlNode xprev = xd.SelectSingleNode("/VOICEMSG/FORWARDED");
            XmlNode xmsg = xd.SelectSingleNode("/VOICEMSG");

            if (xprev != null)
            {
                xmsg.RemoveChild(xprev);
                xthis.AppendChild(xd.ImportNode(xprev, true));
            }

            xd.SelectSingleNode("/VOICEMSG").AppendChild(xthis);
            // File.Copy without overwrite throws if the target wav already exists, which returns
            // false before the XML is written.
            File.Copy(Path.Combine(path, vi.wav_file), newwav);
            // The XML is saved last, with a StreamWriter opened for overwrite, so the recipient
            // folder only gets the descriptor after its wav was copied.
            using (StreamWriter w = new StreamWriter(newxml, false))
                xd.Save(w);

        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Stores the pn parameter as the extension's new voicemail PIN, dropping one trailing '#',
    /// then plays NEW_PIN_CODE and SAVED. Any exception, such as an unknown ext, a missing pn or a
    /// failed save, plays OPFAIL instead. The method always returns true.
    /// </summary>
    private bool SavePin(XmlNode form)
    {
        XmlNode xn = form.OwnerDocument.CreateElement("block");
        form.AppendChild(xn);

        try
        {
            // An unknown or non-extension number yields null, so the VMPIN assignment below throws
            // and the catch plays OPFAIL.
            Extension e = PhoneSystem.Root.GetDNByNumber(Request.Params["ext"]) as Extension;

            string newpin = Request.Params["pn"];
            // Only one trailing '#' is stripped, e.g. '1234#' becomes '1234'. An empty pn throws
            // on the index and is reported as OPFAIL.
            if (newpin[newpin.Length - 1] == '#')
                newpin = newpin.Substring(0, newpin.Length - 1);

            e.VMPIN = newpin;
            e.Save();

            XmlNode xs = form.OwnerDocument.CreateElement("audio");
            xn.AppendChild(xs);
            // These src values are literal GetPrompt.aspx URLs, not values from Utils.GetPrompt as
            // in AddAudio.
            Utils.AddAttr(xs, "src", "GetPrompt.aspx?id=NEW_PIN_CODE");

            xs = form.OwnerDocument.CreateElement("audio");
            xn.AppendChild(xs);
            Utils.AddAttr(xs, "src", "GetPrompt.aspx?id=SAVED");
        }
        catch (Exception)
        {
            XmlNode xs = form.OwnerDocument.CreateElement("audio");
            xn.AppendChild(xs);
            Utils.AddAttr(xs, "src", "GetPrompt.aspx?id=OPFAIL");
        }

        XmlNode ret = form.OwnerDocument.CreateElement("return");
        xn.AppendChild(ret);
        return true;
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        // Only local requests are served; any other caller gets 403 and the response ends before
        // any work is done.
        if (Request.IsLocal == false)
        {
            Response.StatusCode = 403;
            Response.Flush();
            Response.End();
            return;
        }
        // get the function name
        string func = Request.Params.Get("func");
        // A missing func becomes "unknown", which matches no case and yields an empty form.
        if (func == null) func = "unknown";

        // build empty doc
        XmlDocument doc = new XmlDocument();
        XmlNode frm;
        XmlNode xn;

        // build xml structure
        xn = doc.CreateElement("vxml");
        // Every response is a VoiceXML 2.0 document with root.aspx as its application root, and
        // its form id echoes func.
        doc.AppendChild(xn);
        Utils.AddAttr(xn, "version", "2.0");
        Utils.AddAttr(xn, "application", "root.aspx");
        frm = doc.CreateElement("form");
        xn.AppendChild(frm);
        Utils.AddAttr(frm, "id", func);

        switch (func)
        {
            case "GetParam":
                {
                    string param = Request.Params.Get("pname");
                    // GetParam is only answered for the VMDIALOUTENABLED parameter; any other
                    // pname leaves the form empty.
                    if (param == "VMDIALOUTENABLED")
                        GetParam(frm);
                }
                break;
            case "CheckExt":
                CheckExt(frm);
                break;
            case "CheckPin":
                CheckPin(frm);
                break;
            case "unlock_ext":
                UnlockExt(frm);
                break;
            case "enter_vm":
                EnterVM(frm);
                break;
            case "play_vm":
                // These three handlers write their own plain-text response and return, so the vxml
                // document built above is never sent.
                PlayVM();
                return;
            case "vm_greeting_msg":
                GreetingMsgVM();
                return;
            case "self_id_msg":
                SelfIdMsgVM();
                return;
            case "vm_info":
                GetVMInfo(frm);
                break;
            case "say_pn":
                SayPhoneNumber(frm);
                break;
            case "say_dt":
                SayDateTime(frm);
                break;
            case "say_num":
                SayNumber(frm);
                break;
            case "say_response":
                SayResponse(frm);
                break;
            case "del_heard":
                DeleteHeardVMs(frm);
                break;
            case "save_pin":
                SavePin(frm);
                break;
            case "say_pin":
                SayPinNumber(frm);
                break;
            case "restore_grt":
                RestoreGreetings(frm);
                break;
            case "remove_selfid":
                RemoveSelfId(frm);
                break;
            case "make_call":
                MakeCall(frm);
                break;
            case "DeleteVMFile":
                DeleteVMFile(frm);
                break;
            case "CurrentProfile":
                SetExtensionCurrentProfile(frm);
                break;
            case "directtransfer":
                TransferToNumber(frm);
                break;
        }

        // output the xml file
        Response.BufferOutput = true;
        // Caching is disabled so each request from the dialog reaches the server and sees current
        // session state.
        Response.Expires = 0;
        Response.Cache.SetNoStore();
        doc.Save(Response.OutputStream);
        Response.AddHeader("Connection", "close");
        Response.Flush();

        // The same document is also written to the console output.
        doc.Save(Console.Out);
    }

    private bool CanUnlock(string ext, string unlocking_by)
    {
        return true;
    }

    /// <summary>
    /// Temporarily lifts PIN protection on unlock_ext when the extension unlocking_by supplies its
    /// own voicemail PIN. A PINPROTECTED extension gets PINPROTECTEDUNLOCKEDTILLDATETIME set to now
    /// plus the timeout. The dialog hears ACCESS_OK_PINPROTECT, OPFAIL or ACCDND.
    /// </summary>
    void UnlockExt(XmlNode form)
    {
        string ext = Request.Params.Get("unlock_ext");
        Extension unlock_ext = PhoneSystem.Root.GetDNByNumber(ext) as Extension;
        string unlocking_by = Request.Params.Get("unlocking_by");
        Extension ulb_ext = PhoneSystem.Root.GetDNByNumber(unlocking_by) as Extension;
        string pin = Request.Params.Get("pin");

        // Abuse is only checked when the unlocking extension exists; an unknown unlocking_by
        // simply fails the PIN test below.
        bool is_abuse = ulb_ext != null && Utils.IsLoginAbused(unlocking_by);
        string res;
        if (unlock_ext != null && ulb_ext != null && !is_abuse && ulb_ext.VMPIN == pin)
        {
            DNProperty prop = unlock_ext.GetPropertyByName("PINPROTECTED");
            if (prop != null && prop.Value == "1")
            {
                int unlock_sec_timeout = 60;
                // the extension is locked

                try
                {
                    // get timeout 
                    DNProperty timeout = unlock_ext.GetPropertyByName("PINPROTECTEDUNLOCKTIMEOUT");
                    // The timeout in seconds comes from the extension property, else the system
                    // parameter, else 60 when a lookup or parse fails. For example, '120' unlocks
                    // for two minutes.
                    if (timeout != null)
                        unlock_sec_timeout = Int32.Parse(timeout.Value);
                    else
                        unlock_sec_timeout = Int32.Parse(PhoneSystem.Root.GetParameterByName("PINPROTECTEDUNLOCKTIMEOUT").Value);
                }
                catch
                {
                    unlock_sec_timeout = 60;
                }

                TimeSpan tsdelta = new TimeSpan(0, 0, unlock_sec_timeout);

                // The deadline is stored as a UTC file-time integer in 100-ns ticks, so a 60 s
                // timeout stores a value 600,000,000 larger than the current time.
                unlock_ext.SetProperty("PINPROTECTEDUNLOCKEDTILLDATETIME",
                    (DateTime.UtcNow + tsdelta).ToFileTimeUtc().ToString(),
                    PropertyType.TYPE_INTEGER, "");

                try
                {
                    unlock_ext.Save();
                    res = "ACCESS_OK_PINPROTECT"; // did unlock: now all outbound calls are allowed
                }
                catch
                {
                    res = "OPFAIL";
                }
            }
            else
                res = "ACCESS_OK_PINPROTECT"; // already unlocked, all outbound calls are allowed
        }
        else
        {
            // A failed attempt is recorded only for an existing, non-blocked unlocking extension
            // whose PIN was wrong. It is not recorded when only unlock_ext is unknown.
            if (ulb_ext != null && !is_abuse && ulb_ext.VMPIN != pin)
                Utils.FailedLoginAttempt(unlocking_by);
            res = "ACCDND";
        }

        XmlNode blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);

        XmlNode aud = form.OwnerDocument.CreateElement("audio");
        blk.AppendChild(aud);
        Utils.AddAttr(aud, "src", "GetPrompt.aspx?id=" + res);

        XmlNode ret = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(ret);
    }

    /// <summary>
    /// Deletes the extension's self_id_prompt.wav under the voicemail Data folder if present and
    /// plays MSGDLTD. MSGDLTD plays even when no file existed; OPFAIL plays only on an exception,
    /// such as Path.Combine rejecting a null ext.
    /// </summary>
    private void RemoveSelfId(XmlNode form)
    {
        try
        {
            string ext, vmRoot;
            ext = Request.Params.Get("ext");
            vmRoot = Utils.GetVoicemailPath();
            vmRoot = Path.Combine(vmRoot, "Data");
            string spfile = Path.Combine(vmRoot, ext, "self_id_prompt.wav");
            if (File.Exists(spfile))
                File.Delete(spfile);

            XmlNode blk = form.OwnerDocument.CreateElement("block");
            form.AppendChild(blk);

            XmlNode aud = form.OwnerDocument.CreateElement("audio");
            blk.AppendChild(aud);
            Utils.AddAttr(aud, "src", "GetPrompt.aspx?id=MSGDLTD");

            XmlNode ret = form.OwnerDocument.CreateElement("return");
            blk.AppendChild(ret);
        }
        catch (Exception)
        {
            XmlNode blk = form.OwnerDocument.CreateElement("block");
            form.AppendChild(blk);
            AddAudio(blk, "OPFAIL");
            blk.AppendChild(form.OwnerDocument.CreateElement("return"));
        }
    }

    /// <summary>
    /// Reverts to the standard greeting. It deletes savevmgreeting.wav from the Data folder and
    /// queues STDMSGRST. It then clears the ProfileType.None greeting entry when that entry is
    /// unset or names that file, saving only if IsChanged reports a change. Failures in this last
    /// step are ignored because the prompt is already queued.
    /// </summary>
    private void RestoreGreetings(XmlNode form)
    {
        try
        {
            string ext = Request.Params.Get("ext");
            string vmRoot = Utils.GetVoicemailPath();
            vmRoot = Path.Combine(vmRoot, "Data");
            string spfile = Path.Combine(vmRoot, ext, "savevmgreeting.wav");
            if (File.Exists(spfile))
                File.Delete(spfile);

            XmlNode blk = form.OwnerDocument.CreateElement("block");
            form.AppendChild(blk);

            XmlNode aud = form.OwnerDocument.CreateElement("audio");
            blk.AppendChild(aud);
            Utils.AddAttr(aud, "src", "GetPrompt.aspx?id=STDMSGRST");

            XmlNode ret = form.OwnerDocument.CreateElement("return");
            blk.AppendChild(ret);
            try
            {
                GenericUtilsNet.ExtensionGreetings extGreetings;
                extGreetings = new GenericUtilsNet.ExtensionGreetings(PhoneSystem.Root.GetDNByNumber(ext) as Extension);
                GenericUtilsNet.ProfileGreeting pgreeting = extGreetings.GetGreeting(GenericUtilsNet.ProfileType.None);
                if (pgreeting.FileName == null || pgreeting.FileName == "savevmgreeting.wav")
                {
                    pgreeting.FileName = null;
                    if (extGreetings.IsChanged)
                        extGreetings.Save();
                }
            }
            catch { }
        }
        catch (Exception)
        {
            XmlNode blk = form.OwnerDocument.CreateElement("block");
            form.AppendChild(blk);
            AddAudio(blk, "OPFAIL");
            blk.AppendChild(form.OwnerDocument.CreateElement("return"));
        }
    }

    private void SayNumber(XmlNode form)
    {
        string num = Request.Params["num"];

        XmlNode blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);

        // A missing num is spoken as zero.
        int intnum = (num == null) ? 0 : int.Parse(num);
        SayNumber(blk, intnum, false);

        XmlNode ret = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(ret);
    }

    /// <summary>
    /// Speaks a response whose word order comes from ResponseOrdering.xml. The resp id maps to a
    /// '+'-separated template; $...$ tokens are filled from request parameters and every other part
    /// is a prompt id. For example, a template 'A+$NUM$+B' with num=3 gives A, NUM_3, B.
    /// </summary>
    private void SayResponse(XmlNode form)
    {
        string resp = Request.Params["resp"];

        XmlNode blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);

        try
        {
            // check if there is response ordering config loaded properly
            if (ResponseOrder.Inst.mResponses.Count < 1)
            {
                // The ordering table is loaded once into the shared ResponseOrder.Inst: first the
                // current prompt set's own file, then the base file if that load fails. Later
                // requests reuse whatever was loaded.
                PromptSet set = Utils.GetPromptSet();
                
                string basePath = Path.Combine(Utils.AppDataPath, "Data", "Ivr", "Prompts");                
                string path = Path.Combine(basePath, "Sets", set.Folder, "ResponseOrdering.xml");
                if (!ResponseOrder.Inst.Load(path))
                {
                    ResponseOrder.Inst.Load(Path.Combine(basePath, "ResponseOrdering.xml")); // loading basic translations
                }
            }

            // The lookup key is upper-cased, so resp is case-insensitive. A null resp throws; the
            // catch then leaves the block with whatever prompts were already added, and the return
            // is still appended.
            string fmt = ResponseOrder.Inst.GetOrder(resp.ToUpper());

            string[] parts = fmt.Split('+');

            foreach (string str in parts)
            {
                // Tokens are compared upper-cased; any part that is not a known token is played as
                // a prompt id.
                if (str.ToUpper() == "$NUM$")
                {
                    string num = Request.Params["num"];
                    int intnum = (num == null) ? 0 : int.Parse(num);
                    SayNumber(blk, intnum, false);
                }
                else if (str.ToUpper() == "$PIN$")
                {
                    // Each token handler reads its own parameters (pin, date, time, pn) and
                    // appends to the same block.
                    SayPinNumber(form, blk);
                }
                else if (str.ToUpper() == "$DATE$")
                {
                    SayDate(form, blk);
                }
                else if (str.ToUpper() == "$TIME$")
                {
                    SayTime(form, blk);
                }
                else if (str.ToUpper() == "$PHONENUM$")
                {
                    SayPhoneNumber(form, blk);
                }
                else if (str.ToUpper() == "$MESSAGES$")
                {
                    string mes = Request.Params["messages"];
                    int num = 0;

                    try
                    {
                        num = Int32.Parse(mes);
                    }
                    catch { }

                    // $MESSAGES$ only chooses singular or plural: 1 gives MSG, and anything else,
                    // including unparsable input, gives MSGS.
                    if (num == 1)
                    {
                        AddAudio(blk, "MSG");
                    }
                    else
                    {
                        AddAudio(blk, "MSGS");
                    }
                }
                else if (str.ToUpper() == "$PROMPT$")
                {
                    string prmpt = Request.Params["prompt"];
                    AddAudio(blk, prmpt);
                }
                else if (str.ToUpper() == "$VMAILAUDIO$")
                {
                    string prmpt = Request.Params["vmaudio"];
                    // vmaudio is a path relative to the voicemail root and is played as a file,
                    // not as a prompt id.
                    AddAudioFile(blk, Path.Combine(Utils.GetVoicemailPath(), prmpt));
                }
                else
                {
                    AddAudio(blk, str);
                }
            }
        }
        catch
        {
        }

        XmlNode ret = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(ret);
    }

    /// <summary>
    /// Builds a local DateTime from a UTC date 'yyyyMMdd' and time 'HHmm'. It substitutes the
    /// current UTC date, hour or minute for parts that are missing, of the wrong length or out of
    /// range; seconds are always 0. For example, time '2507' keeps minute 7 but replaces hour 25
    /// with the current hour.
    /// </summary>
    private DateTime StringToDateTime(string date, string time)
    {
        // if no args given then return the current datetime
        DateTime now = DateTime.UtcNow;
        int year = now.Year;
        int month = now.Month;
        int day = now.Day;

        int hour = now.Hour;
        int minute = now.Minute;

        // Only an 8-character date is used; any other length keeps today's UTC date.
        if (date != null && date.Length == 8)
        {
            try
            {
                // An impossible date such as month 13 makes the constructor throw, so all three
                // date parts keep today's values.
                DateTime send = new DateTime(int.Parse(date.Substring(0, 4)),
                    int.Parse(date.Substring(4, 2)), int.Parse(date.Substring(6, 2)));

                year = send.Year;
                month = send.Month;
                day = send.Day;
            }
            catch (Exception)
            {
                // ignore the problems with arguments - pass the current date
            }
        }

        if (time != null && time.Length == 4)
        {
            hour = int.Parse(time.Substring(0, 2));
            minute = int.Parse(time.Substring(2, 2));
            // An out-of-range hour or minute falls back independently to the current UTC value.
            if (hour < 0 || hour > 23) hour = now.Hour;
            if (minute < 0 || minute > 59) minute = now.Minute;
        }
        // its given in UTC
        DateTime sd = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
        // in localtime
        sd = sd.ToLocalTime();
        return sd;
    }

    /// <summary>
    /// Reads the date and time parameters, converts them through StringToDateTime and speaks the
    /// date in the prompt set's word order.
    /// </summary>
    private void SayDate(XmlNode form, XmlNode blk)
    {
        string date = Request.Params["date"];
        string time = Request.Params["time"];

        DateTime d = StringToDateTime(date, time);

        PromptSet set = Utils.GetPromptSet();
        SayDate(blk, d, set.UseAlternateNumberPronunciation);
    }

    /// <summary>
    /// tfmt '2' or a missing tfmt selects 24-hour speech; any other value selects 12-hour speech
    /// with AM/PM.
    /// </summary>
    private void SayTime(XmlNode form, XmlNode blk)
    {
        string date = Request.Params["date"];
        string time = Request.Params["time"];
        string fmt = Request.Params["tfmt"];
        bool b24H = true;

        if (fmt != null)
            b24H = fmt == "2"; // if fmt == "1" - not 24 hour, otherwise - 24 hour format

        DateTime d = StringToDateTime(date, time);

        PromptSet set = Utils.GetPromptSet();
        SayTime(blk, d, set.UseAlternateNumberPronunciation, b24H);
    }

    /// <summary>
    /// Speaks the date, then the EMPTY prompt, then the time, all in one block.
    /// </summary>
    private void SayDateTime(XmlNode form)
    {
        string date = Request.Params["date"];
        string time = Request.Params["time"];
        string fmt = Request.Params["tfmt"];
        bool b24H = true;

        if (fmt != null)
            b24H = fmt == "2"; // if fmt == "1" - not 24 hour, otherwise - 24 hour format

        PromptSet set = Utils.GetPromptSet();

        XmlNode blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);

        DateTime d = StringToDateTime(date, time);
        SayDate(blk, d, set.UseAlternateNumberPronunciation);
        AddAudio(blk, "EMPTY");
        SayTime(blk, d, set.UseAlternateNumberPronunciation, b24H);

        XmlNode ret = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(ret);
    }


    /// <summary>
    /// Compares calendar days with local today. One day back says YESTERDAY; the same day, and any
    /// future date, say TODAY. Two or more days back say month and ordinal day, day first in
    /// alternate pronunciation, and add the year only when it differs from the current year.
    /// </summary>
    private void SayDate(XmlNode blk, DateTime d, bool germ)
    {
        DateTime now = DateTime.Now;
        // ts.Days is the whole-day difference between local calendar dates, positive for past
        // dates; time of day is ignored.
        TimeSpan ts = now.Date.Subtract(d.Date);
        if (ts.Days > 1)
        {
            // date happened more than a day ago

            if (!germ)
            {
                // say it in format "mm dd yyyy"
                SayMonth(blk, d.Month);
                SayOrdinal(blk, d.Day, germ);
            }
            else
            {
                // say it in format "dd mm yyyy"
                SayOrdinal(blk, d.Day, germ);
                SayMonth(blk, d.Month);
            }

            // check if year is different and say it also
            if (d.Year != now.Year)
            {
                if (!germ)
                {
                    // A year whose hundreds part does not end in 0 is spoken in two halves: 1987
                    // gives 19, 87, and 1905 gives 19, TM_OU, 5. When the hundreds part ends in 0,
                    // the whole number is spoken, e.g. 2019 as 2 thousand and 19.
                    int hundreds = d.Year / 100; // 1st two digits
                    if (hundreds % 10 != 0)
                    {
                        SayNumber(blk, hundreds, germ);
                        if (d.Year % 100 < 10)
                        {
                            AddAudio(blk, "TM_OU"); // 'oh' - expected "20 oh five", instead of "20 five"
                            SayNumber(blk, d.Year % 10, germ);
                        }
                        else
                            SayNumber(blk, d.Year % 100, germ);
                    }
                    else
                        SayNumber(blk, d.Year, germ);
                }
                else
                    SayNumber(blk, d.Year, germ);
            }
        }
        else
        {
            if (ts.Days == 1)
            {
                AddAudio(blk, "YESTERDAY");
            }
            else
            {
                AddAudio(blk, "TODAY");
            }
        }
    }

    /// <summary>
    /// Has four speech patterns: 24-hour and 12-hour in standard order, and 24-hour and 12-hour in
    /// alternate order. The alternate forms always say the hour, then TM_OCLOCK, then any minutes.
    /// </summary>
    private void SayTime(XmlNode blk, DateTime d, bool germ, bool b24h)
    {
        if (!germ)
        {
            // say it in format "hh pp am/pm"
            // but in short format say as "hh pp" & pm/am only if pp == 00
            if (b24h)
            {
                // In 24-hour mode hour 0 is not spoken as a number, and minutes 1–9 get TM_OU
                // first. So 14:05 gives 14, TM_OU, 5 and 15:00 gives 15, TM_OCLOCK. At hour 0,
                // 00:17 gives 17, TM_MINUTES, TM_PAST, TM_MIDNIGHT, and 00:00 gives only
                // TM_MIDNIGHT.
                if (d.Hour > 0)
                    SayNumber(blk, d.Hour, germ);

                // minutes
                if (d.Minute > 0)
                {
                    if (d.Minute < 10)
                    {
                        if (d.Hour > 0)
                            AddAudio(blk, "TM_OU"); // oh
                    }
                    SayNumber(blk, d.Minute, germ);

                    if (d.Hour == 0)
                    {
                        // sample: 17 minutes past
                        // "17" and "minutes" are already generated
                        AddAudio(blk, d.Minute == 1 ? "TM_MINUTE" : "TM_MINUTES");
                        AddAudio(blk, "TM_PAST");
                    }
                }
                else
                {
                    // sample: three o'clock
                    if (d.Hour > 0)
                        AddAudio(blk, "TM_OCLOCK");
                }

                if (d.Hour == 0)
                {
                    // midnight
                    AddAudio(blk, "TM_MIDNIGHT");
                }
            }
            else
            {
                // In 12-hour mode hour 0 becomes 12 and hours 13–23 lose 12. Minutes under 10 get
                // TM_OU, and AM or PM follows, e.g. 00:05 gives 12, TM_OU, 5, TM_AM.
                bool isam = (d.Hour < 12);
                int num = d.Hour;
                if (num == 0)
                    num = 12;
                else if (num > 12)
                    num -= 12;

                SayNumber(blk, num, germ);

                if (d.Minute > 0)
                {
                    if (d.Minute < 10)
                    {
                        AddAudio(blk, "TM_OU"); // oh
                    }
                    SayNumber(blk, d.Minute, germ);
                }

                AddAudio(blk, isam ? "TM_AM" : "TM_PM");
            }
        }
        else
        {
            // say it in format "hh uhr pp"
            if (b24h)
            {
                SayNumber(blk, d.Hour, germ);
                AddAudio(blk, "TM_OCLOCK");
                if (d.Minute > 0)
                {
                    SayNumber(blk, d.Minute, germ);
                }
            }
            else
            {
                // Alternate 12-hour says the hour, TM_OCLOCK, the minutes, then the AM or PM
                // prompt last, e.g. 21:30 gives 9, TM_OCLOCK, 30, TM_PM.
                var pre = (d.Hour < 12) ? "TM_AM" : "TM_PM";

                int num = d.Hour;
                if (num == 0)
                    num = 12;
                else if (num > 12)
                    num -= 12;

                SayNumber(blk, num, germ);
                AddAudio(blk, "TM_OCLOCK");
                if (d.Minute > 0)
                {
                    SayNumber(blk, d.Minute, germ);
                }
                AddAudio(blk, pre);
            }
        }
    }

    /// <summary>
    /// Speaks a cardinal number. Millions and thousands are spoken by recursive calls followed by
    /// NUM_MLN or NUM_THSND, then hundreds as the digit plus NUM_HNDR, then the remainder under
    /// 100. NUM_AND comes before a non-zero remainder only after a million or thousand group, e.g.
    /// 1205 gives NUM_1, NUM_THSND, NUM_2, NUM_HNDR, NUM_AND, NUM_5. Negative values add no
    /// prompts.
    /// </summary>
    private void SayNumber(XmlNode blk, int num, bool germ)
    {
        if (num == 0)
        {
            AddAudio(blk, "NUM_0");
            return;
        }

        bool mln = false;

        if (num >= 1000000)
        {
            SayNumber(blk, (num / 1000000) % 1000, germ);
            AddAudio(blk, "NUM_MLN");
            num = num % 1000000;
            mln = true;
        }

        if (num >= 1000)
        {
            SayNumber(blk, (num / 1000) % 1000, germ);
            AddAudio(blk, "NUM_THSND");
            num = num % 1000;
            mln = true;
        }

        if (num >= 100)
        {
            AddAudio(blk, "NUM_" + (num / 100));
            AddAudio(blk, "NUM_HNDR");
            num = num % 100;
        }

        if (mln && num > 0)
        {
            AddAudio(blk, "NUM_AND");
        }

        // Values 1–19 each have their own prompt, NUM_1 to NUM_19.
        if (num > 0 && num < 20)
        {
            // <20 unique string
            AddAudio(blk, "NUM_" + num);
            return;
        }

        // Standard order plays the tens prompt with a '+' suffix before the digit, e.g. 42 gives
        // NUM_40+, NUM_2. Alternate order plays digit, NUM_AND, tens, e.g. NUM_2, NUM_AND, NUM_40.
        // Round tens are NUM_40 in both.
        if (num >= 20)
        {
            int digs = num % 10;
            int tens = num - digs;

            if (!germ)
            {
                if (digs > 0)
                {
                    // two-part tens
                    AddAudio(blk, "NUM_" + tens + "+");
                    AddAudio(blk, "NUM_" + digs);
                }
                else
                {
                    AddAudio(blk, "NUM_" + tens);
                }
            }

            else
            {
                if (digs > 0)
                {
                    // two-part tens
                    AddAudio(blk, "NUM_" + digs);
                    AddAudio(blk, "NUM_AND");
                }

                AddAudio(blk, "NUM_" + tens);
            }
        }
    }

    /// <summary>
    /// Uses the same grouping as SayNumber, but the final word takes the ordinal _O suffix; here it
    /// speaks the day of the month. Values 1–19 get the suffix, as do tens of 20 and 30: 21 gives
    /// NUM_20+, NUM_1_O and 30 gives NUM_30_O. Larger round tens such as 40 stay cardinal. In
    /// alternate order the tens word carries the suffix, e.g. 21 gives NUM_1, NUM_AND, NUM_20_O.
    /// </summary>
    private void SayOrdinal(XmlNode blk, int num, bool germ)
    {
        if (num == 0)
        {
            AddAudio(blk, "NUM_0");
            return;
        }

        bool mln = false;

        if (num >= 1000000)
        {
            SayNumber(blk, (num / 1000000) % 1000, germ);
            AddAudio(blk, "NUM_MLN");
            num = num % 1000000;
            mln = true;
        }

        if (num >= 1000)
        {
            SayNumber(blk, (num / 1000) % 1000, germ);
            AddAudio(blk, "NUM_THSND");
            num = num % 1000;
            mln = true;
        }

        if (num >= 100)
        {
            AddAudio(blk, "NUM_" + (num / 100));
            AddAudio(blk, "NUM_HNDR");
            num = num % 100;
        }

        if (mln && num > 0)
        {
            AddAudio(blk, "NUM_AND");
        }

        if (num > 0 && num < 20)
        {
            // <20 unique string
            AddAudio(blk, "NUM_" + num + "_O");
            return;
        }

        if (num >= 20)
        {
            int digs = num % 10;
            int tens = num - digs;

            if (!germ)
            {
                if (digs > 0)
                {
                    // two-part tens
                    AddAudio(blk, "NUM_" + tens + "+");
                    AddAudio(blk, "NUM_" + digs + "_O");
                }
                else
                {
                    if (tens <= 30)
                        AddAudio(blk, "NUM_" + tens + "_O");
                    else
                        AddAudio(blk, "NUM_" + tens);
                }
            }

            else
            {
                if (digs > 0)
                {
                    // two-part tens
                    AddAudio(blk, "NUM_" + digs);
                    AddAudio(blk, "NUM_AND");
                }

                if (tens <= 30)
                    AddAudio(blk, "NUM_" + tens + "_O");
                else
                    AddAudio(blk, "NUM_" + tens);
            }
        }
    }

    private void SayMonth(XmlNode blk, int month)
    {
        // Month prompts use two digits, e.g. 3 gives TM_MON_03.
        string prmpt = string.Format("TM_MON_{0:00}", month);
        AddAudio(blk, prmpt);
    }

    /// <summary>
    /// Wraps the block version in its own block and return element.
    /// </summary>
    private void SayPhoneNumber(XmlNode form)
    {
        XmlNode blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);
        SayPhoneNumber(form, blk);

        XmlNode ret = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(ret);
    }

    /// <summary>
    /// Reads each character of the trimmed pn: digits say their NUM_ prompt, '*' says NUM_STAR, and
    /// '#' and '+' both say NUM_AND. The first other character stops reading, so '12-34' speaks
    /// only 1 and 2. A missing pn plays INV_NUM.
    /// </summary>
    private void SayPhoneNumber(XmlNode form, XmlNode blk)
    {
        string pn = Request.Params["pn"];
        if (pn == null)
        {
            XmlNode x = form.OwnerDocument.CreateElement("audio");
            blk.AppendChild(x);
            Utils.AddAttr(x, "src", "GetPrompt.aspx?id=INV_NUM");
            return;
        }
        pn = pn.Trim();

        string prmpt = "";
        foreach (char c in pn)
        {
            if (c >= '0' && c <= '9')
            {
                prmpt = "NUM_" + c;
            }
            else
                if (c == '*')
                {
                    prmpt = "NUM_STAR";
                }
                else
                    if (c == '#' || c == '+')
                    {
                        prmpt = "NUM_AND";
                    }
                    else
                        break;
            XmlNode x = form.OwnerDocument.CreateElement("audio");
            blk.AppendChild(x);
            Utils.AddAttr(x, "src", Utils.GetPrompt(prmpt));
        }
    }

    /// <summary>
    /// Speaks pin digit by digit and stops at the first non-digit, so '12#' gives 1, 2. Unlike
    /// SayPhoneNumber the value is not trimmed, so a leading space stops reading before any digit.
    /// </summary>
    private void SayPinNumber(XmlNode form, XmlNode blk)
    {
        string pn = Request.Params["pin"];
        if (pn == null)
        {
            XmlNode x = form.OwnerDocument.CreateElement("audio");
            blk.AppendChild(x);
            Utils.AddAttr(x, "src", "GetPrompt.aspx?id=INV_NUM");
            return;
        }

        string prmpt = "";
        foreach (char c in pn)
        {
            if (c >= '0' && c <= '9')
            {
                prmpt = "NUM_" + c;
            }
            else
                break;
            XmlNode x = form.OwnerDocument.CreateElement("audio");
            blk.AppendChild(x);
            Utils.AddAttr(x, "src", Utils.GetPrompt(prmpt));
        }
    }

    private void SayPinNumber(XmlNode form)
    {
        XmlNode blk = form.OwnerDocument.CreateElement("block");
        form.AppendChild(blk);
        SayPinNumber(form, blk);

        XmlNode ret = form.OwnerDocument.CreateElement("return");
        blk.AppendChild(ret);
    }

    /// <summary>
    /// Deletes the file named by vmfile, resolved against the voicemail root, and reports the
    /// outcome as text in a log element rather than as audio. File.Delete does not throw for a
    /// missing file, so the success text also appears when nothing existed.
    /// </summary>
    private void DeleteVMFile(XmlNode form)
    {
        string vmailpath = Request.Params["vmfile"];

        XmlNode x = form.OwnerDocument.CreateElement("log");
        form.AppendChild(x);
        try
        {            
            vmailpath = Path.Combine(Utils.GetVoicemailPath(), vmailpath);
            File.Delete(vmailpath);
        }

        catch (Exception ex)
        {
            x.InnerText = ex.ToString();
            return;
        }
        x.InnerText = "Successful deleted " + vmailpath;                
    }

    /// <summary>
    /// Switches the current forwarding profile of extension from to the one named by profilename,
    /// where underscores stand for spaces ('Out_of_office' matches 'Out of office'). It copies the
    /// profile's no-answer timeout, busy detection and ring-my-mobile flag onto the extension and
    /// saves it. It then plays a confirmation for the five known names, or OPFAIL.
    /// </summary>
    private void SetExtensionCurrentProfile(XmlNode form)
    {
        string ext = Request.Params["from"];
        string prf = Request.Params["profilename"];

        XmlNode x = form.OwnerDocument.CreateElement("log");
        form.AppendChild(x);
        bool success = false;
        try
        {
            prf = prf.Replace('_', ' ');

            Extension extn;
            PhoneSystem p = PhoneSystem.Root;
            DN d = p.GetDNByNumber(ext);

            // An unknown or non-extension number returns here with only the empty log element: no
            // block and no prompt.
            if (d == null || !(d is Extension))
                return;

            extn = (Extension)d;

            foreach (FwdProfile fp in extn.FwdProfiles)
            {
                if (fp.Name == prf)
                {                    
                    extn.CurrentProfile = fp;
                    extn.NoAnswerTimeout = fp.NoAnswerTimeout;
                    extn.BusyDetection = fp.BusyDetection;
                    // RING_MY_MOBILE is stored as the integer property 1 or 0, taken from the
                    // profile flag.
                    extn.SetProperty("RING_MY_MOBILE",(fp.RingMyMobile ? "1" : "0"), PropertyType.TYPE_INTEGER, "Ring my mobile dn property option");
                    // save extension
                    extn.Save();
                    success = true;
                    break;
                }
            }                                                         
         }

        catch (Exception ex)
        {            
            x.InnerText = ex.ToString();
        }
        {            
            // This block also runs after the catch, so an exception still produces OPFAIL. A
            // matched profile with any other name plays no prompt.
            XmlNode bl = form.OwnerDocument.CreateElement("block");
            form.AppendChild(bl);
            if (success)
            {
                x.InnerText = "profile status for " + ext + " is set to " + prf;                                
                if (prf == "Available")
                {
                    AddAudio(bl, "ST_AVAILABLE_SET");
                }
                else if (prf == "Away")
                {
                    AddAudio(bl, "ST_AWAY_SET");
                }
                else if (prf == "Out of office")
                {
                    AddAudio(bl, "ST_OUTOFFICE_SET");
                }
                else if (prf == "Custom 1")
                {
                    AddAudio(bl, "ST_CUSTOM1_SET");
                }
                else if (prf == "Custom 2")
                {
                    AddAudio(bl, "ST_CUSTOM2_SET");
                }
            }
            else
            {
                AddAudio(bl, "OPFAIL");
            }

            XmlNode ret = form.OwnerDocument.CreateElement("return");
            bl.AppendChild(ret);
        }        
    }

    /// <summary>
    /// Places a call from extension from to number to through a PBX connection. Before that, pin is
    /// checked against that extension's voicemail PIN, with the same abuse tracking as CheckPin.
    /// The outcome is reported only as text in a log element.
    /// </summary>
    private void MakeCall(XmlNode form)
    {
        string ext = Request.Params["from"];
        string to = Request.Params["to"];
        string pin = Request.Params["pin"];

        XmlNode x = form.OwnerDocument.CreateElement("log");
        form.AppendChild(x);

        try
        {            
            PhoneSystem p = PhoneSystem.Root;
            DN d = p.GetDNByNumber(ext);

            if (d == null || !(d is Extension))
            {
                x.InnerText = "Originating number is not an extension!";
                return;              
            }

            bool is_abuse = Utils.IsLoginAbused(ext);
            // A missing pin or a blocked login fails the check. A failed attempt is counted only
            // for a real mismatch when the login is not already blocked.
            if (is_abuse || pin == null || (d as Extension).VMPIN != pin)
            {
                if (!is_abuse)
                    Utils.FailedLoginAttempt(ext);
                x.InnerText = "Authorization failed! PIN doesn't match";
                return;
            }

            TCX.PBXAPI.PBXConnection ccall = new TCX.PBXAPI.PBXConnection();
            ccall.MakeCall(ext, to);
        }

        catch (Exception ex)
        {
            x.InnerText = ex.ToString();
            return;
        }
        x.InnerText = "Successful make call from " + ext + " to " + to;        
    }

    /// <summary>
    /// Emits a VoiceXML transfer element with to as its dest, or OPFAIL when to is missing or
    /// empty.
    /// </summary>
    private void TransferToNumber(XmlNode form)
    {
        string to = Request.Params["to"];

        if (string.IsNullOrEmpty(to))
        {
            XmlNode bl = form.OwnerDocument.CreateElement("block");
            form.AppendChild(bl);
            AddAudio(bl, "OPFAIL");
            bl.AppendChild(form.OwnerDocument.CreateElement("return"));
            return;
        }

        XmlNode x = form.OwnerDocument.CreateElement("transfer");
        form.AppendChild(x);
        Utils.AddAttr(x, "name", "transfer_to");
        Utils.AddAttr(x, "dest", to);
    }
}
