// Stand-in for TCX.Configuration, the phone system's configuration server (not rebuilt here).
// The PBX configuration is one XML file, named by the appSetting PbxConfigFile: Root reads it, Save() writes it back.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace TCX.Configuration
{
    public class PhoneSystem
    {
        /// <summary>
        /// The real PhoneSystem connects to the configuration server with this port, user and
        /// password; this stub only stores them, and Root never reads them.
        /// </summary>
        public static int CfgServerPort { get; set; }
        public static string CfgServerUser { get; set; }
        public static string CfgServerPassword { get; set; }

        static readonly XmlSerializer serializer = new XmlSerializer(typeof(PhoneSystem));
        static readonly object sync = new object();
        static PhoneSystem root;

        static string FileName => ConfigurationManager.AppSettings["PbxConfigFile"];

        public static PhoneSystem Root
        {
            get
            {
                // The file is read once and the result is kept for the life of the process, so
                // later changes to the file by anything else are never seen here. The real Root
                // stays connected to the configuration server instead.
                lock (sync)
                {
                    if (root == null)
                        using (var r = File.OpenRead(FileName))
                            root = (PhoneSystem)serializer.Deserialize(r);
                    return root;
                }
            }
        }

        [XmlElement("Parameter")] public List<Parameter> Parameters = new List<Parameter>();
        [XmlElement("Extension", typeof(Extension)), XmlElement("IVR", typeof(IVR)),
         XmlElement("Queue", typeof(Queue)), XmlElement("SpecialMenu", typeof(SpecialMenu))]
        public List<DN> DNs = new List<DN>();
        [XmlElement("PromptSet")] public List<PromptSet> PromptSets = new List<PromptSet>();
        [XmlElement("Tenant")] public List<Tenant> Tenants = new List<Tenant>();

        public Parameter GetParameterByName(string name) => Parameters.Find(p => p.Name == name);
        public DN GetDNByNumber(string number) => DNs.Find(d => d.Number == number);
        public Extension[] GetExtensions() => DNs.OfType<Extension>().ToArray();
        public PromptSet[] GetPromptSets() => PromptSets.ToArray();
        public Tenant[] GetTenants() => Tenants.ToArray();

        public void Save()
        {
            lock (sync)
                using (var w = File.Create(FileName))
                    serializer.Serialize(w, this);
        }
    }

    public class Parameter
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Value;
    }

    public enum PropertyType { TYPE_INTEGER, TYPE_STRING }

    public class DNProperty
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Value;
        [XmlAttribute] public PropertyType Type;
        [XmlAttribute] public string Description;
    }

    public abstract class DN
    {
        [XmlAttribute] public string Number;
        [XmlElement("Property")] public List<DNProperty> Properties = new List<DNProperty>();

        public DNProperty GetPropertyByName(string name) => Properties.Find(p => p.Name == name);

        public void SetProperty(string name, string value, PropertyType type, string description)
        {
            Properties.RemoveAll(p => p.Name == name);
            Properties.Add(new DNProperty { Name = name, Value = value, Type = type, Description = description });
        }

        public void Save() => PhoneSystem.Root.Save();
    }

    public class FwdProfile
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public int NoAnswerTimeout;
        [XmlAttribute] public bool BusyDetection;
        [XmlAttribute] public bool RingMyMobile;
    }

    public class Extension : DN
    {
        [XmlAttribute] public string LastName = "";
        [XmlAttribute] public string AuthPassword;
        [XmlAttribute] public bool Enabled = true;
        [XmlAttribute] public bool Internal;
        [XmlAttribute] public bool RecordCalls;
        [XmlAttribute] public string VMPIN;
        [XmlAttribute] public bool VMEnabled;
        [XmlAttribute] public bool VMPlayCallerID;
        [XmlAttribute] public int VMPlayMsgDateTime;
        [XmlAttribute] public int NoAnswerTimeout;
        [XmlAttribute] public bool BusyDetection;
        [XmlAttribute("CurrentProfile")] public string CurrentProfileName;
        [XmlElement("FwdProfile")] public List<FwdProfile> FwdProfiles = new List<FwdProfile>();

        [XmlIgnore]
        public FwdProfile CurrentProfile
        {
            get => FwdProfiles.Find(p => p.Name == CurrentProfileName);
            set => CurrentProfileName = value.Name;
        }
    }

    public enum IVRForwardType
    {
        IVRF_NONE, IVRF_TO_EXT, IVRF_VMAIL, IVRF_TO_IVR, IVRF_RING_GROUP, IVRF_CONFERENCE, IVRF_ACTION, IVRF_PARENT_IVR
    }

    public class IVRForward
    {
        [XmlAttribute] public string Number;
        [XmlAttribute] public IVRForwardType ForwardType;
        [XmlAttribute("Forward")] public string ForwardNumber;
        [XmlIgnore] public DN ForwardDN => PhoneSystem.Root.GetDNByNumber(ForwardNumber);
    }

    public class IVR : DN
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public int Timeout;
        [XmlAttribute] public string PromptFilename;
        [XmlAttribute] public bool UseMSExchange;
        [XmlAttribute] public IVRForwardType TimeoutForwardType;
        [XmlAttribute("TimeoutForward")] public string TimeoutForwardNumber;
        [XmlElement("Forward")] public List<IVRForward> Forwards = new List<IVRForward>();
        [XmlIgnore] public DN TimeoutForwardDN => PhoneSystem.Root.GetDNByNumber(TimeoutForwardNumber);
    }

    public enum DestinationType { None, Extension, External, Voicemail }

    public class Destination
    {
        [XmlAttribute] public DestinationType To;
        [XmlAttribute] public string External;
        [XmlAttribute("Internal")] public string InternalNumber;
        [XmlIgnore] public DN Internal => PhoneSystem.Root.GetDNByNumber(InternalNumber);
    }

    public class Queue : DN
    {
        [XmlAttribute] public bool AnnounceQueuePosition;
        [XmlAttribute] public int AnnouncementInterval;
        [XmlAttribute] public int MasterTimeout;
        [XmlAttribute] public bool EnableIntro;
        [XmlAttribute] public string IntroFile;
        [XmlAttribute] public string OnHoldFile;
        public Destination ForwardNoAnswer = new Destination();
    }

    public class SpecialMenu : DN
    {
    }

    public class Prompt
    {
        [XmlAttribute] public string ID;
        [XmlAttribute] public string Filename;
    }

    public class PromptSet
    {
        [XmlAttribute] public string Folder;
        [XmlAttribute] public bool UseAlternateNumberPronunciation;
        [XmlElement("Prompt")] public List<Prompt> Prompts = new List<Prompt>();

        public Prompt GetPromptByID(string id) => Prompts.Find(p => p.ID == id);
    }

    public class OfficeHoliday
    {
        [XmlAttribute] public int Day;
        [XmlAttribute] public int Month;
        [XmlAttribute] public int Year;
        [XmlAttribute] public bool IsRecurrent;
        [XmlAttribute] public string HolidayPrompt;
    }

    public class Tenant
    {
        [XmlElement("OfficeHoliday")] public List<OfficeHoliday> OfficeHolidays = new List<OfficeHoliday>();

        public OfficeHoliday[] GetOfficeHolidays() => OfficeHolidays.ToArray();
    }
}
