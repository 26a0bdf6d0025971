/*
 * Static helpers for an IVR web application. A static constructor resolves the tenant, the
 * registry key, the program path and the data path once. Other helpers build prompt and voicemail
 * file paths from PhoneSystem.Root parameters and create VXML documents. The HTTP API handlers,
 * MakeCall and UpdateExt, first reload the license, then authenticate the caller. They count
 * failures per client IP and block that IP after five failures. A separate three-slot, two-minute
 * window tracks failed PIN logins per extension.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System;
using System.Net;
using System.Xml;
using Microsoft.Win32;
using System.Collections.Specialized;
using cmStatus;
using System.Configuration;
using GenericUtilsNet;

public static class Utils
{
    /// <summary>
    /// Overwritten by GetPrompt on every call with the configured prompt path plus "\Sets\".
    /// </summary>
    static string sets_path = @"C:\Program Files\BRIVOLIA PhoneSystem\Data\Ivr\Prompts\Sets\";
 
    static bool mbIsLicensed = false;
    static DateTime mLicTStamp;
    /// <summary>
    /// mLicTStamp starts at DateTime.MinValue, so the first license check always loads the file.
    /// </summary>
    static Licence mLicense = null;

    static string stAppPath;
    static string stAppDataPath;
    static string stTenantName;
   
    static string st_RegPath;

    /// <summary>
    /// Counts failed API authentications per client IP; an entry is removed on success or once the
    /// IP is blocked.
    /// </summary>
    static readonly Dictionary<string, int> failedAttempts = new Dictionary<string, int>();

    /// <summary>
    /// Per-extension failed login timestamps, guarded by locking the dictionary itself.
    /// </summary>
    static Dictionary<string, TStamps> mPinAbuse = new Dictionary<string, TStamps>();

    /// <summary>
    /// The tenant name must be set before SetRegPath runs, because the registry folder name depends
    /// on it.
    /// </summary>
    static Utils()
    {
        stTenantName = ConfigurationManager.AppSettings["Tenant"];
        if (stTenantName == null)
            stTenantName = string.Empty;

        SetRegPath();

        stAppPath = ConfigurationManager.AppSettings["AppPath"];
        // The data folder is CommonApplicationData plus a fixed prefix joined to the tenant name,
        // so each tenant gets its own folder.
        stAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("BRIVOLIA{0}", stTenantName));


        try
        {
            // The AppPath setting takes priority. The registry is read only when it is absent, and
            // any registry failure leaves stAppPath null.
            if (stAppPath == null)
            {
                RegistryKey k = Registry.LocalMachine.OpenSubKey(st_RegPath);
                stAppPath = (string)(k.GetValue("AppPath"));
            }
        }
        catch { }

        GlobalProperties.SetTenantName(stTenantName);
        GlobalProperties.SetProgramsPath(stAppPath, true);
    }

    /// <summary>
    /// With no tenant the folder is "PhoneSystem"; otherwise the prefix, "PhoneSystem" and the
    /// tenant are joined by spaces. Exceptions are swallowed, which leaves st_RegPath null.
    /// </summary>
    static void SetRegPath()
    {
        try
        {
            string st_folder;
            if (string.IsNullOrEmpty(stTenantName))
            {
                st_folder = "PhoneSystem";
            }
            else
            {
                st_folder = string.Format("{0} {1} {2}", "BRIVOLIA", "PhoneSystem", stTenantName);
            }
            // IMPORTANT! Do not change the path to app parent folder.  Since we install can install BRIVOLIA with
            // cpu architecture different than the os architecture so we can't just use tje value of System.Environment.Is64BitOperatingSystem
            if (IntPtr.Size == 4) // 32-bit application
            {
                // we have Wow6432Node when running anything 32-bit on a 64-bit window
                st_RegPath = Path.Combine("SOFTWARE\\BRIVOLIA", st_folder);
            }
            else
            {
                st_RegPath = Path.Combine("SOFTWARE\\Wow6432Node\\BRIVOLIA", st_folder);
            }

        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when every slot of the extension holds a failure less than 2 minutes old.
    /// An unknown extension returns false. Slots at least 2 minutes old are cleared in place, and
    /// the loop returns false at the first empty slot. For example, failures at 10:00:00, 10:00:30
    /// and 10:01:00 make a check at 10:01:30 true, while a check at 10:02:05 clears the first slot
    /// and returns false.
    /// </summary>
    public static bool IsLoginAbused(string ext)
    {
        lock (mPinAbuse)
        {
            TStamps h;
            if (!mPinAbuse.TryGetValue(ext, out h))
                return false;
            for (int i = 0; i < h.entries.Length; i++)
            {
                DateTime dt = h.entries[i];
                if (dt.Ticks != 0)
                {
                    if ((DateTime.Now - dt).TotalMinutes >= 2)
                    {
                        // Subtracting a DateTime's own ticks yields a value with 0 ticks, which
                        // marks the slot empty. Because entries is an array, this write reaches
                        // the stored record.
                        mPinAbuse[ext].entries[i] = dt.AddTicks(-dt.Ticks);
                    }
                }
                if (mPinAbuse[ext].entries[i].Ticks == 0)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Creates a three-slot record on the first failure, then writes the current time into the
    /// first slot that is empty or at least 2 minutes old. When all three slots are recent, the
    /// failure is not recorded.
    /// </summary>
    public static void FailedLoginAttempt(string ext)
    {
        lock (mPinAbuse)
        {
            TStamps h;
            if (!mPinAbuse.TryGetValue(ext, out h))
                h = mPinAbuse[ext] = new TStamps(3);
            for (int i = 0; i < h.entries.Length; i++)
            {
                DateTime dt = h.entries[i];
                if (dt.Ticks != 0)
                {
                    if ((DateTime.Now - dt).TotalMinutes >= 2)
                    {
                        dt = dt.AddTicks(-dt.Ticks);
                    }
                }
                if (dt.Ticks == 0)
                {
                    mPinAbuse[ext].entries[i] = dt.AddTicks(DateTime.Now.Ticks);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Reloads the license file only when its last-write UTC time is later than the cached one. It
    /// updates the licensed flag and returns a status text that the API handlers include in their
    /// replies. A missing file or any exception clears the licensed flag.
    /// </summary>
    public static string Load3CXLicense()
    {
        try
        {
            string licFile = Path.Combine(AppDataPath, "Bin\\license\\BRIVOLIALicense.bin");
            if (File.Exists(licFile))
            {
                DateTime lastWrite = File.GetLastWriteTimeUtc(licFile);
                int c = mLicTStamp.CompareTo(File.GetLastWriteTimeUtc(licFile));
                if (c == -1)
                {
                    mLicense = new Licence();
                    mLicense.LoadLicenceFile(licFile);
                    mLicTStamp = lastWrite;
                    // Licensed means the license is enabled and is not the free version.
                    mbIsLicensed = mLicense.IsEnabled() && !mLicense.IsFreeVersion();
                    return "License loaded, licensed=" + mbIsLicensed;
                }
                return "License already loaded. Licensed=" + mbIsLicensed;
            }
            else
            {
                mbIsLicensed = false;
                return "No License file found.";
            }
        }
        catch (System.Exception ex)
        {
            mbIsLicensed = false;
            return "Loading License caused exception :" + ex.ToString();
        }
    }

    /// <summary>
    /// A struct holding an array reference, so copies taken through TryGetValue share the same
    /// array as the dictionary entry.
    /// </summary>
    struct TStamps
    {
        public TStamps(int n)
        {
            entries = new DateTime[n];
        }

        public DateTime[] entries;
    }

    #region common functions

    /// <summary>
    /// If an attribute with that name already exists, Append replaces it, and the indexer then sets
    /// the value on the new attribute.
    /// </summary>
    public static void AddAttr(XmlNode n, string name, string val)
    {
        n.Attributes.Append(n.OwnerDocument.CreateAttribute(name));
        n.Attributes[name].Value = val;
    }

    public static string GetPromptsPath()
    {
        TCX.Configuration.Parameter param = TCX.Configuration.PhoneSystem.Root.GetParameterByName("IVRPROMPTPATH");
        return param.Value;
    }

    public static TCX.Configuration.Prompt GetPromptInfo(TCX.Configuration.PromptSet ps, string id)
    {
        return ps.GetPromptByID(id);
    }

    /// <summary>
    /// EMPTY and EMPTYMSG map to empty.wav under the prompt path. ONHOLD maps to the
    /// MUSICONHOLDFILE value, or to "onhold.wav" when that value is null. Any other id is looked up
    /// in the active prompt set, with file_not_found.mp3 used when the id is unknown. For example,
    /// prompt path C:\P, folder "en" and file "x.wav" give C:\P\Sets\en\x.wav.
    /// </summary>
    public static string GetPrompt(string id)
    {
        string fname = "file_not_found.mp3";
        TCX.Configuration.Parameter param = TCX.Configuration.PhoneSystem.Root.GetParameterByName("IVRPROMPTPATH");
        sets_path = param.Value + "\\Sets\\";

        if (id == "EMPTY" || id == "EMPTYMSG") // empty
        {
            return System.IO.Path.Combine(GetPromptsPath(), "empty.wav");
        }

        if (id == "ONHOLD")
        {
            string onholdfile = TCX.Configuration.PhoneSystem.Root.GetParameterByName("MUSICONHOLDFILE").Value;
            if (onholdfile == null)
                onholdfile = "onhold.wav";
            return onholdfile;
        }
        TCX.Configuration.PromptSet ps = GetPromptSet();
        TCX.Configuration.Prompt prompt = GetPromptInfo(ps, id);
        if (prompt != null)
            fname = prompt.Filename;
        return sets_path + ps.Folder + "\\" + fname;
    }

    /// <summary>
    /// Picks the first prompt set whose Folder equals the ACPRMSET value, or null when none
    /// matches.
    /// </summary>
    public static TCX.Configuration.PromptSet GetPromptSet()
    {
        TCX.Configuration.Parameter acpp = TCX.Configuration.PhoneSystem.Root.GetParameterByName("ACPRMSET");
        string set = acpp.Value;
        TCX.Configuration.PromptSet[] promptSets = TCX.Configuration.PhoneSystem.Root.GetPromptSets();
        foreach (TCX.Configuration.PromptSet ps in promptSets)
        {
            if (ps.Folder == set)
                return ps;
        }
        return null;
    }

    /// <summary>
    /// Creates an empty vxml root with version 2.0 and application root.aspx, ready for the caller
    /// to append content.
    /// </summary>
    public static XmlDocument CreateVxml()
    {
        XmlDocument doc = new XmlDocument();
        XmlNode vxml = doc.CreateElement("vxml");
        doc.AppendChild(vxml);
        AddAttr(vxml, "version", "2.0");
        AddAttr(vxml, "application", "root.aspx");
        return doc;
    }

    /// <summary>
    /// Resolves the "Voicemail" sibling of the prompt folder; C:\D\Ivr\Prompts becomes
    /// C:\D\Ivr\Voicemail.
    /// </summary>
    public static string GetVoicemailPath()
    {
        TCX.Configuration.Parameter param = TCX.Configuration.PhoneSystem.Root.GetParameterByName("IVRPROMPTPATH");
        return Path.GetFullPath(Path.Combine(param.Value, "..", "Voicemail"));
    }

            #endregion
    #region JSON/HTTP API

    // Register a failed attempt 
    private static void RegisterFailedAttempt(string ip)
    {
        lock (failedAttempts)
        {
            if (failedAttempts.ContainsKey(ip))
                 failedAttempts[ip]++;
            else
                 failedAttempts[ip] = 1;
            //check if we need to black list this IP
            if (failedAttempts[ip] >= 5)
            {
                // Blacklist this IP
                BlackListManager.BlockIP(ip, "PBXAPI: blocked for too many failed authentications", BlackListManager.TCXEventSource.PBXAPI);
                // C# lock is reentrant, so taking the same lock again inside ResetFailedAttempts
                // does not deadlock here.
                ResetFailedAttempts(ip);
            }
        } 
    }
    // reset failed attempts for Ip
    private static void ResetFailedAttempts(string ip) {
        lock (failedAttempts)
        {
            if (failedAttempts.ContainsKey(ip))
                failedAttempts.Remove(ip);
        }
    }
    /// <summary>
    /// The license is checked first. The caller's extension, with any intercom prefix stripped,
    /// must exist and its AuthPassword must equal pin. A wrong extension or PIN counts against
    /// clientIp, and success resets the count. Any exception, including a missing "from", becomes
    /// an error string. Note that the call itself is placed with the unstripped "from".
    /// </summary>
    public static string MakeCall(string clientIp, NameValueCollection paramz)
    {
        string from = paramz["from"];
        string to = paramz["to"];
        string pin = paramz["pin"];
        try
        {
            string sLicInfo = Load3CXLicense();
            if (!mbIsLicensed)
                return "MakeCall failed. " + sLicInfo;
            TCX.Configuration.Parameter param = TCX.Configuration.PhoneSystem.Root.GetParameterByName("INTERCOM");
            string intercom = param.Value;
            string extnum = "";
            // accept ext numbers given with the int prefix.
            if (from.StartsWith(intercom))
                extnum = from.Substring(intercom.Length);
            else
                extnum = from;

            // With INTERCOM "9", "9101" is looked up as "101".
            TCX.Configuration.DN dn = TCX.Configuration.PhoneSystem.Root.GetDNByNumber(extnum);
            if (dn == null || !(dn is TCX.Configuration.Extension))
            {
                RegisterFailedAttempt(clientIp);
                return "Originating number is not an extension!";
            }
            TCX.Configuration.Extension from_ext = dn as TCX.Configuration.Extension;

            if (pin == null || from_ext.AuthPassword != pin)
            {
                RegisterFailedAttempt(clientIp);
                return "Authorization failed! Password doesn't match";
            }

            ResetFailedAttempts(clientIp);

            TCX.PBXAPI.PBXConnection pbx = new TCX.PBXAPI.PBXConnection();
            pbx.MakeCall(from, to);
           
        }
        catch (Exception e)
        {
            string sError = "MakeCall failed. " + e.Message;
            sError += "\n NOTE: HTTP API is not available in Free version!\n";
            return sError;
        }
        return "Successful make call from " + from + " to " + to;
    }

    /// <summary>
    /// Authenticates against WEBSERVERPASS; when that value is empty, every request fails and
    /// counts against the IP. An unknown extension is not counted as a failure. Exceptions are not
    /// caught here.
    /// </summary>
    public static string UpdateExt(string clientIp, NameValueCollection pms)
    {
        string sLicInfo = Load3CXLicense();
        if (!mbIsLicensed)
            return "UpdateExt failed. " + sLicInfo;
        string ext = pms["extnum"];
        string pwd = pms["pwd"];

        TCX.Configuration.Parameter param = TCX.Configuration.PhoneSystem.Root.GetParameterByName("WEBSERVERPASS");
        string webpwd = param.Value;
        if (ext == null || pwd == null)
            return "Wrong arguments";
        
        if (string.IsNullOrEmpty(webpwd) || pwd != webpwd)
        {
            RegisterFailedAttempt(clientIp);
            return "Authentication failed!";
        }

        ResetFailedAttempts(clientIp);
        string reply = "";
        TCX.Configuration.DN dn = TCX.Configuration.PhoneSystem.Root.GetDNByNumber(ext);
        if (dn == null || !(dn is TCX.Configuration.Extension))
        {
            return "DN:" + ext + " is not an extension";
        }
        TCX.Configuration.Extension theExt = dn as TCX.Configuration.Extension;

        string sEnbl = pms["disable"];
        if (sEnbl != null)
        {
            // "disable" set to "0" or "false" enables the extension, and any other value disables
            // it.
            theExt.Enabled = (sEnbl == "0" || sEnbl == "false");
            reply += "Ext." + ext + " status: ";
            reply += theExt.Enabled ? "enabled\n" : "disabled\n";
        }
        string sAllowExter = pms["disable_external"];
        if (sAllowExter != null)
        {
            // Any value other than "1" or "true" allows external calls.
            theExt.Internal = (sAllowExter == "1" || sAllowExter == "true");
            reply += "Ext." + ext + " external calls: ";
            reply += !theExt.Internal ? "enabled\n" : "disabled\n";
        }
        string sRec = pms["record_calls"];
        if (sRec != null)
        {
            theExt.RecordCalls = (sRec == "1" || sRec == "true");
            reply += "Ext." + ext + " record all calls: ";
            reply += theExt.RecordCalls ? "enabled\n" : "disabled\n";
        }
        // Saved even when none of the three options was supplied.
        theExt.Save();

        return reply;
    }

    #endregion


    /// <summary>
    /// Returns true when the folder already exists or was created, and false if creation throws.
    /// </summary>
    public static bool makeFolder(string path)
    {
        try 
        {
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);
        }
        catch (Exception )
        {   
            return false;
        }
        return true;
    }
    

    /// <summary>
    /// May be null when neither the AppPath setting nor the registry supplied a value.
    /// </summary>
    public static string AppPath
    {
        get
        {
            return stAppPath;
        }
    }
    public static string AppDataPath
    {
        get
        {
            return stAppDataPath;
        }
    }

}
