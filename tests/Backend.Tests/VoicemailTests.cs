/*
 * Leaves messages through SaveVmail, then lists, plays, forwards and deletes them through
 * vmail.aspx. Each result is checked against the message XML and WAV files in the box folders on
 * disk. It also saves greetings and recordings and checks that their paths cannot leave the
 * voicemail folder. vm_info, play_vm and del_heard work from what enter_vm set up earlier in the
 * same cookie session, so each test calls enter_vm first. ThreeMessagesIn100 rebuilds box 100 so
 * these tests do not depend on what others left there.
 */
using System.Net;
using System.Xml.Linq;
using Xunit;

public class VoicemailTests : SiteTest
{
    const string Boxes = SiteFixture.Data + "Ivr/Voicemail/Extensions/";
    const string VmData = SiteFixture.Data + "Ivr/Voicemail/Data/";

    public VoicemailTests(SiteFixture site) : base(site) { }

    /// <summary>
    /// Posts a recording with the form fields the browser sends after recording a message. The
    /// answer page is returned as text.
    /// </summary>
    string Leave(string box, string caller) =>
        Text(Upload("SaveVmail.aspx", ("CallerNum", caller), ("CallerName", "Caller " + caller), ("VMBox", box), ("msg_duration", "7")));

    // Box 100 holds three new messages, from 201 (oldest), 202 and 203 (newest).
    void ThreeMessagesIn100()
    {
        // Deleting the folder first leaves exactly these three messages, whatever earlier tests
        // stored.
        if (Directory.Exists(Boxes + "100"))
            Directory.Delete(Boxes + "100", true);
        foreach (var caller in new[] { "201", "202", "203" })
        {
            Thread.Sleep(50); // CREATED counts hundredths of a second: two messages of one box must differ
            Assert.Contains("MSGSVD", Leave("100", caller));
        }
    }

    // A message file as written without its FLAGS element.
    static void DropFlags(string caller)
    {
        // Each message is an XML file beside its WAV, named vmail_{caller}_…, so the caller picks
        // one file in box 100.
        var file = Directory.GetFiles(Boxes + "100", $"vmail_{caller}_*.xml").Single();
        var xml = XElement.Load(file);
        xml.Element("FLAGS").Remove();
        xml.Save(file);
    }

    /// <summary>
    /// fwdext matters only to the fwd action.
    /// </summary>
    XElement Info(string action, string fwdext = "") => Vxml($"vmail.aspx?func=vm_info&ext_num=100&action={action}&fwdext={fwdext}");

    [Fact]
    public void SaveVmailStoresTheMessageInTheBox()
    {
        // A saved message is vmail_{caller}_{box}_….xml. Its FILE element names the WAV and
        // carries the caller, name and duration, and FLAGS starts at 0. A caller of ext/302 is
        // stored under 302.
        Assert.Contains("MSGSVD", Leave("103", "301"));
        var xml = XElement.Load(Directory.GetFiles(Boxes + "103", "vmail_301_103_*.xml").Single());
        var file = xml.Element("FILE");
        Assert.Equal(("301", "Caller 301", "7", "0"), ((string)file.Attribute("CALLER"), (string)file.Attribute("CALLER_NAME"), (string)file.Attribute("DURATION"), (string)xml.Element("FLAGS")));
        Assert.True(File.Exists(Boxes + "103/" + file.Value));
        Assert.Contains("MSGSVD", Leave("103", "ext/302"));
        Assert.Single(Directory.GetFiles(Boxes + "103", "vmail_302_103_*.wav"));

        // Saving to box 555 fails: MSGSAVFAIL is played and the log element carries text.
        var failed = XElement.Parse(Leave("555", "301"));
        Assert.Equal("GetPrompt.aspx?id=MSGSAVFAIL", (string)failed.Descendants("audio").Single().Attribute("src"));
        Assert.NotEmpty(failed.Descendants("log").Single().Value);
    }

    [Fact]
    public void EnterVmCountsNewAndHeardMessages()
    {
        ThreeMessagesIn100();
        // The first message is heard in one session, then a new client enters again. The result is
        // 2 new and 1 old, spoken as "you have 2 new messages and 1 old message".
        Get("vmail.aspx?func=enter_vm&ext=100");
        Info("first");

        Http = NewClient();
        var vm = Vxml("vmail.aspx?func=enter_vm&ext=100");
        Assert.Equal(("2", "1"), (Var(vm, "new_cnt"), Var(vm, "old_cnt")));
        Assert.Equal(new[] { "yahv.wav", "num_2.wav", "new_msgs.wav", "and.wav", "num_1.wav", "old.wav", "msg.wav" }, Audio(vm));
    }

    [Fact]
    public void VmInfoWalksTheMessagesUnheardFirstNewestFirstAndMarksThemHeard()
    {
        ThreeMessagesIn100();
        Get("vmail.aspx?func=enter_vm&ext=100");
        // Right after enter_vm, prev answers the beginning-of-messages prompt.
        Assert.EndsWith("begofmsgs.wav'", Var(Info("prev"), "file"));

        // first gives the newest message, 203, and marks it heard with FLAGS 1 and a HEARD
        // element.
        var first = Info("first");
        Assert.Equal(("1", "'203'"), (Var(first, "has_vm"), Var(first, "caller")));
        Assert.Matches(@"^'\d{8}'$", Var(first, "date"));
        Assert.Matches(@"^'\d{4}'$", Var(first, "time"));
        var xml = XElement.Load(Directory.GetFiles(Boxes + "100", "vmail_203_*.xml").Single());
        Assert.Equal("1", (string)xml.Element("FLAGS"));
        Assert.NotNull(xml.Element("HEARD"));

        // 202 is still reached by next after its FLAGS is removed, and FLAGS 1 is written back.
        // After 201, next answers endofmsgs.
        DropFlags("202");
        Assert.Equal("'202'", Var(Info("next"), "caller"));
        Assert.Equal("1", (string)XElement.Load(Directory.GetFiles(Boxes + "100", "vmail_202_*.xml").Single()).Element("FLAGS"));
        Assert.Equal("'201'", Var(Info("next"), "caller"));
        Assert.EndsWith("endofmsgs.wav'", Var(Info("next"), "file"));
    }

    [Fact]
    public void PlayVmAnswersTheMessagesFile()
    {
        ThreeMessagesIn100();
        Get("vmail.aspx?func=enter_vm&ext=100");
        var wav = Directory.GetFiles(Boxes + "100", "vmail_203_*.wav").Single();
        // The answer is x-path: followed by the WAV of the newest message.
        Assert.Equal("x-path:" + wav, Get("vmail.aspx?func=play_vm&ext=100&act=first"));
    }

    [Fact]
    public void DeleteAndForwardTheCurrentMessage()
    {
        ThreeMessagesIn100();
        if (Directory.Exists(Boxes + "102"))
            Directory.Delete(Boxes + "102", true);
        Get("vmail.aspx?func=enter_vm&ext=100");
        Info("first");
        // A forward made right after FLAGS is removed from 203 copies nothing. Once first has
        // played it again, the forward copies both files into 102 with a FORWARDED element and
        // FLAGS 0.
        DropFlags("203");
        Info("fwd", "102");
        Assert.Empty(Directory.GetFiles(Boxes + "102"));
        Info("first");

        Assert.EndsWith("msgfwded.wav'", Var(Info("fwd", "102"), "file"));
        var copy = XElement.Load(Directory.GetFiles(Boxes + "102", "vmail_203_*.xml").Single());
        Assert.Equal(("100", "102", "0"), ((string)copy.Element("FORWARDED").Attribute("BY"), (string)copy.Element("FORWARDED").Attribute("TO"), (string)copy.Element("FLAGS")));
        Assert.True(File.Exists(Boxes + "102/" + copy.Element("FILE").Value));
        // Forwarding to 101 answers vmldsbl, the same box that CheckExt reports as VMLDSBL.
        Assert.EndsWith("vmldsbl.wav'", Var(Info("fwd", "101"), "file"));

        // Deleting the current message 203 removes both its files. The other two messages' four
        // files are left.
        Assert.EndsWith("msgdltd.wav'", Var(Info("del"), "file"));
        Assert.Empty(Directory.GetFiles(Boxes + "100", "vmail_203_*"));
        Assert.Equal(4, Directory.GetFiles(Boxes + "100").Length);
    }

    [Fact]
    public void DelHeardRemovesTheHeardMessages()
    {
        ThreeMessagesIn100();
        Get("vmail.aspx?func=enter_vm&ext=100");
        Info("first");
        // Only 203 was heard, so del_heard reports one deleted message and 4 files remain.
        var del = Vxml("vmail.aspx?func=del_heard");
        Assert.Equal(("1", "1"), (Var(del, "result"), Var(del, "count")));
        Assert.Empty(Directory.GetFiles(Boxes + "100", "vmail_203_*"));
        Assert.Equal(4, Directory.GetFiles(Boxes + "100").Length);
    }

    [Fact]
    public void SaveAudioStoresUnderTheVoicemailRootAndSetsTheGreeting()
    {
        // The file path is taken under the voicemail root. Paths whose .. steps leave it get 403,
        // even into a sibling such as IvrX that shares the root's name prefix. A GET with no
        // upload, or a greeting for the unknown extension 555, answers saved 0.
        var saved = XElement.Parse(Text(Upload("SaveAudio.aspx?ext=100&file=/Ivr/Voicemail/Prompts/intro.wav")));
        Assert.Equal("1", Var(saved, "saved"));
        Assert.True(File.Exists(SiteFixture.Data + "Ivr/Voicemail/Prompts/intro.wav"));
        Assert.Equal(HttpStatusCode.Forbidden, Upload("SaveAudio.aspx?ext=100&file=/Ivr/Voicemail/../../../../tmp/x.wav").StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, Upload("SaveAudio.aspx?ext=100&file=/Ivr/Voicemail/../../IvrX/x.wav").StatusCode);
        Assert.Equal("0", Var(Vxml("SaveAudio.aspx?ext=100&file=/Ivr/Voicemail/Prompts/none.wav"), "saved"));
        Assert.Equal("0", Var(XElement.Parse(Text(Upload("SaveAudio.aspx?ext=555&file=/Ivr/Voicemail/Data/555/savevmgreeting.wav"))), "saved"));

        // savevmgreeting.wav in 100's data folder becomes its greeting. restore_grt deletes it and
        // plays STDMSGRST, after which the greeting is the recyamsg prompt; without ext,
        // restore_grt answers opfail.
        Upload("SaveAudio.aspx?ext=100&file=/Ivr/Voicemail/Data/100/savevmgreeting.wav");
        Assert.Equal("x-path:" + VmData + "100/savevmgreeting.wav", Get("vmail.aspx?func=vm_greeting_msg&ext=100"));

        Assert.Equal(new[] { "GetPrompt.aspx?id=STDMSGRST" }, Vxml("vmail.aspx?func=restore_grt&ext=100").Descendants("audio").Select(a => (string)a.Attribute("src")));
        Assert.False(File.Exists(VmData + "100/savevmgreeting.wav"));
        Assert.EndsWith("recyamsg.wav", Get("vmail.aspx?func=vm_greeting_msg&ext=100"));
        Assert.Equal(new[] { "opfail.wav" }, Audio(Vxml("vmail.aspx?func=restore_grt")));
    }

    [Fact]
    public void SaveRecordingStoresInTheFolderGiven()
    {
        // folder is relative to the voicemail folder: Data/103 lands in its Data/103. Leaving it
        // with .. is refused with 403, and so is a sibling folder whose name starts the same.
        Upload("SaveRecording.aspx?fname=rec.wav&folder=Data/103");
        Assert.True(File.Exists(VmData + "103/rec.wav"));
        Assert.Equal(HttpStatusCode.Forbidden, Upload("SaveRecording.aspx?fname=rec.wav&folder=../../x").StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, Upload("SaveRecording.aspx?fname=rec.wav&folder=../../IvrX").StatusCode);
    }

    [Fact]
    public void SelfIdPromptIsAnsweredAndRemoved()
    {
        // self_id_msg answers the recording while it exists, and the empty prompt once
        // remove_selfid has deleted it. Without ext, remove_selfid answers opfail.
        Upload("SaveRecording.aspx?fname=self_id_prompt.wav&folder=Data/103");
        Assert.Equal("x-path:" + VmData + "103/self_id_prompt.wav", Get("vmail.aspx?func=self_id_msg&ext=103"));
        Get("vmail.aspx?func=remove_selfid&ext=103");
        Assert.False(File.Exists(VmData + "103/self_id_prompt.wav"));
        Assert.Equal("x-path:" + SiteFixture.Data + "Ivr/Prompts/empty.wav", Get("vmail.aspx?func=self_id_msg&ext=103"));
        Assert.Equal(new[] { "opfail.wav" }, Audio(Vxml("vmail.aspx?func=remove_selfid")));
    }

    [Fact]
    public void DeleteVMFileDeletesTheFileNamed()
    {
        // vmfile is relative to the voicemail folder, like SaveRecording's folder.
        Upload("SaveRecording.aspx?fname=old.wav&folder=Data/103");
        Get("vmail.aspx?func=DeleteVMFile&vmfile=Data/103/old.wav");
        Assert.False(File.Exists(VmData + "103/old.wav"));
    }
}
