// Stand-in for cmStatus.Licence, the phone system's licence check. It stays in force:
// no licence file is ever valid here, so the licence is never enabled and always the free version.
namespace cmStatus
{
    public class Licence
    {
        public void LoadLicenceFile(string path)
        {
        }

        public bool IsEnabled() => false;

        public bool IsFreeVersion() => true;
    }
}
