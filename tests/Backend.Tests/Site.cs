/*
 * Runs the site once for all test classes and gives them helpers that send requests the way the
 * VoiceXML browser does. The collection fixture starts the server, waits until it answers and
 * gathers its console output into Log, which tests search for what the server wrote. Every test
 * class joins the site collection through SiteTest, and parallel runs are off, so tests take turns
 * on one server and its files.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the site with the README's command (./start) on port 8090 and stops it after the tests.
public sealed class SiteFixture : IDisposable
{
    public const string Base = "http://127.0.0.1:8090/VMg/";
    public const string Data = "/usr/share/BRIVOLIA/Data/";
    readonly Process server;
    readonly StringBuilder log = new StringBuilder();

    /// <summary>
    /// Output lines arrive on other threads, so both the appends and this read lock the builder.
    /// </summary>
    public string Log { get { lock (log) return log.ToString(); } }

    public SiteFixture()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test binaries to the first folder that holds start. Past the root,
        // GetDirectoryName gives null and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "start")))
            root = Path.GetDirectoryName(root);
        var start = new ProcessStartInfo(Path.Combine(root, "start")) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["PORT"] = "8090";
        server = Process.Start(start);
        // The handlers are attached before the Begin...ReadLine calls, which start the reading, so
        // no early line is missed.
        server.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
        server.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls every half second for up to five minutes. A refused connection surfaces from
        // .Result as AggregateException and counts as not ready. A server that has exited ends the
        // wait at once with its log.
        for (var until = DateTime.Now.AddMinutes(5); ; Thread.Sleep(500))
        {
            try
            {
                if (http.GetAsync(Base + "GetPrompt.aspx?id=OPFAIL").Result.IsSuccessStatusCode)
                    return;
            }
            catch (AggregateException) { }
            if (DateTime.Now > until || server.HasExited)
                throw new InvalidOperationException("the site did not start:\n" + Log);
        }
    }

    public void Dispose()
    {
        // Kill(true) ends the start process together with all its descendants; the wait returns
        // once it has exited.
        server.Kill(true);
        server.WaitForExit();
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }

// What the VoiceXML browser does: requests the pages, keeping the session's cookie.
[Collection("site")]
public abstract class SiteTest
{
    protected readonly SiteFixture Site;
    /// <summary>
    /// Each test instance gets a client with its own cookie container, so each test is a new
    /// session. A test can assign NewClient() to start another.
    /// </summary>
    protected HttpClient Http = NewClient();

    protected SiteTest(SiteFixture site) => Site = site;

    protected static HttpClient NewClient() =>
        new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(SiteFixture.Base) };

    protected string Get(string page) => Http.GetStringAsync(page).Result;

    protected XElement Vxml(string page) => XElement.Parse(Get(page));

    /// <summary>
    /// Throws unless exactly one var has the name. The expr is returned as written, quotes
    /// included.
    /// </summary>
    protected static string Var(XElement vxml, string name) =>
        (string)vxml.Descendants("var").Single(v => (string)v.Attribute("name") == name).Attribute("expr");

    // An upload as the VoiceXML browser sends it: the recording as the file msg, beside the form's fields.
    protected HttpResponseMessage Upload(string page, params (string Name, string Value)[] fields)
    {
        // The recording's content is four fixed bytes; the tests check only where the file is
        // stored.
        var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 82, 73, 70, 70 }), "msg", "msg.wav" } };
        foreach (var (name, value) in fields)
            form.Add(new StringContent(value), name);
        return Http.PostAsync(page, form).Result;
    }

    protected string Text(HttpResponseMessage answer) => answer.Content.ReadAsStringAsync().Result;

    /// <summary>
    /// Backslashes become slashes first, so GetFileName also cuts the site's mixed paths;
    /// …Prompts\Sets\enus\opfail.wav gives opfail.wav.
    /// </summary>
    protected static IEnumerable<string> Audio(XElement vxml) =>
        vxml.Descendants("audio").Select(a => Path.GetFileName(((string)a.Attribute("src")).Replace('\\', '/')));

    /// <summary>
    /// Builds the same mix of / and \ that GetPrompt answers for the prompt set's files.
    /// </summary>
    protected static string Prompt(string file) => "/usr/share/BRIVOLIA/Data/Ivr/Prompts\\Sets\\enus\\" + file;
}
