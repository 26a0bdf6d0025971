// Stand-in for GenericUtilsNet, the phone system's shared library (not rebuilt here):
// the IP block list, the extensions' voicemail greetings and the global properties.
using System.Collections.Generic;
using System.IO;
using TCX.Configuration;

namespace GenericUtilsNet
{
    public static class BlackListManager
    {
        public enum TCXEventSource { PBXAPI }

        static readonly HashSet<string> blocked = new HashSet<string>();

        public static bool IsIpBlocked(string ip)
        {
            lock (blocked)
                return blocked.Contains(ip);
        }

        public static void BlockIP(string ip, string reason, TCXEventSource source)
        {
            lock (blocked)
                blocked.Add(ip);
            System.Console.WriteLine("{0} blocked by {1}: {2}", ip, source, reason);
        }
    }

    public static class GlobalProperties
    {
        static string tenantName;
        static string programsPath;

        public static void SetTenantName(string name) => tenantName = name;

        public static void SetProgramsPath(string path, bool isDefault) => programsPath = path;
    }

    // One greeting serves every profile here: the callers save it as DefaultAvailable and clear it as None.
    public enum ProfileType { None, DefaultAvailable = None }

    public class ProfileGreeting
    {
        readonly ExtensionGreetings owner;
        string fileName;

        internal ProfileGreeting(ExtensionGreetings owner, string fileName)
        {
            this.owner = owner;
            this.fileName = fileName;
        }

        public string FileName
        {
            get => fileName;
            set { fileName = value; owner.IsChanged = true; }
        }
    }

    // The greeting file name of each profile is kept as a property of the extension and saved with it.
    public class ExtensionGreetings
    {
        readonly Extension ext;
        readonly Dictionary<ProfileType, ProfileGreeting> greetings = new Dictionary<ProfileType, ProfileGreeting>();

        public ExtensionGreetings(Extension ext) => this.ext = ext;

        public bool IsChanged { get; internal set; }

        public string VMFolder => Path.Combine(Utils.GetVoicemailPath(), "Data", ext.Number);

        static string PropertyName(ProfileType type) => "VMGREETING_" + type;

        public ProfileGreeting GetGreeting(ProfileType type)
        {
            if (!greetings.TryGetValue(type, out ProfileGreeting g))
            {
                string file = ext.GetPropertyByName(PropertyName(type))?.Value;
                greetings[type] = g = new ProfileGreeting(this, string.IsNullOrEmpty(file) ? null : file);
            }
            return g;
        }

        public string CurrentGreetingsFile
        {
            get
            {
                string file = GetGreeting(ProfileType.None).FileName;
                return file == null ? null : Path.Combine(VMFolder, file);
            }
        }

        public void Save()
        {
            foreach (var g in greetings)
                ext.SetProperty(PropertyName(g.Key), g.Value.FileName ?? "", PropertyType.TYPE_STRING, "voicemail greeting");
            ext.Save();
            IsChanged = false;
        }
    }
}
