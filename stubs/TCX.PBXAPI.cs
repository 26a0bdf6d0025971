// Stand-in for TCX.PBXAPI, the phone system's call control (not rebuilt here):
// MakeCall writes the request as one line to the console, which is the server's log.
namespace TCX.PBXAPI
{
    public class PBXConnection
    {
        public void MakeCall(string from, string to)
        {
            System.Console.WriteLine("PBXConnection.MakeCall from {0} to {1}", from, to);
        }
    }
}
