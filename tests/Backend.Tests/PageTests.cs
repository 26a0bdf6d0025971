/*
 * Requests the site's VoiceXML pages and checks what they build from the PBX configuration. These
 * pages are the call start, the digital receptionist, the queue, hold and boom pages, call-by-name
 * and the voicemail menu, and the checks cover variables, grammars, prompt timeouts, audio sources
 * and goto targets. Named finds an element by its name attribute, whatever kind of element it is.
 * Var returns a var's expr as written, so expected values keep their quotes. Call-by-name lists
 * only users with a self-ID recording, so that test first uploads recordings through
 * SaveRecording.
 */
using System.Xml.Linq;
using Xunit;

public class PageTests : SiteTest
{
    public PageTests(SiteFixture site) : base(site) { }

    /// <summary>
    /// Single throws if the name is missing or repeated, so each lookup also checks that the page
    /// has exactly one element by that name.
    /// </summary>
    static XElement Named(XElement vxml, string name) =>
        vxml.Descendants().Single(e => (string)e.Attribute("name") == name);

    [Fact]
    public void GetPromptAnswersThePathOfThePrompt()
    {
        // The answer is plain text: x-path: followed by the prompt file's path, mixing / and \ the
        // way Prompt() builds it.
        Assert.Equal("x-path:" + Prompt("opfail.wav"), Get("GetPrompt.aspx?id=OPFAIL"));
    }

    [Fact]
    public void CallStartChoosesTheMenuAndTheCallersVoicemailSettings()
    {
        // A call from 100 to menu 999 opens the voicemail menu with 100's settings. A call to IVR
        // 800 opens the receptionist menu and leaves ext_pin empty.
        var vmail = Vxml("default.aspx?IVRHandlerFROM=100&IVRHandlerTO=999&IVRHandlerMENU=999");
        Assert.Equal("'vmail_menu'", Var(vmail, "ivr_menu_type"));
        Assert.Equal("'askPinOnly'", Var(vmail, "ext_pin"));
        Assert.Equal("'1'", Var(vmail, "ext_playcid"));
        Assert.Equal("'ext'", Var(vmail, "from_type"));

        var ivr = Vxml("default.aspx?IVRHandlerFROM=101&IVRHandlerTO=800&IVRHandlerMENU=800");
        Assert.Equal("'dr_menu'", Var(ivr, "ivr_menu_type"));
        Assert.Equal("''", Var(ivr, "ext_pin"));
        Assert.Equal(@"'it\u0027s'", Var(Vxml("default.aspx?IVRHandlerMENU=it's"), "menu"));
    }

    [Fact]
    public void DigitalReceptionistBuildsGrammarAndActionsFromTheIvr()
    {
        // For IVR 800 the grammar takes any three digits or the keys 1 to 4. The prompt waits 5s
        // and plays its file from the prompts folder.
        var dr = Vxml("DrHandler.aspx?dr=800");
        Assert.Equal("'800'", Var(dr, "mydn"));
        Assert.Equal("MainMenu", (string)dr.Element("form").Attribute("id"));
        Assert.Equal("[0-9]{3}|1|2|3|4", dr.Descendants("grammar").Single().Value);
        Assert.Equal("5s", (string)dr.Descendants("prompt").Single().Attribute("timeout"));
        Assert.Equal("/usr/share/BRIVOLIA/Data/Ivr/Prompts/mainmenu.wav", (string)dr.Descendants("prompt").Single().Element("audio").Attribute("src"));
        // Joins the last attribute of each child of a block, such as an assign's expr and a goto's
        // next. So "'100' transfToDN" means 100 is assigned before going to transfToDN.
        string Action(string block) => string.Join(" ", Named(dr, block).Elements().Select(e => e.Attributes().Last().Value));
        // Keys 1 to 3 lead to an extension, a voicemail box and another IVR, and key 4 leads to
        // #frmCBN. Key 5's block is empty, and the timeout goes to 100.
        Assert.Equal("'100' transfToDN", Action("Action_1"));
        Assert.Equal("'102' transfToVM", Action("Action_2"));
        Assert.Equal("'801' transfToIVR", Action("Action_3"));
        Assert.Equal("#frmCBN", Action("Action_4"));
        Assert.Equal("", Action("Action_5"));
        Assert.Equal("'100' transfToDN", Action("timed_out"));
        // For IVR 801 the timed_out block only goes to blkExit.
        Assert.Equal("blkExit", string.Join(" ", Named(Vxml("DrHandler.aspx?dr=801"), "timed_out").Elements().Select(e => e.Attributes().Last().Value)));
    }

    [Fact]
    public void QueueHoldsWithAnnouncementsMusicAndNoAnswerForward()
    {
        // Queue 700 gives 4 iterations and a 30s announcement wait. Hold music and intro come from
        // the prompts folder, and on no answer the caller goes to 100 with the vmail parameter.
        var q = Vxml("QueueMenu.aspx?qdn=700");
        Assert.Equal("4", Var(q, "iterations"));
        Assert.Equal("30s", (string)Named(q, "fldAnnouncement").Element("prompt").Attribute("timeout"));
        Assert.Equal("'/usr/share/BRIVOLIA/Data/Ivr/Prompts/onhold.wav'", Var(q, "q_music"));
        Assert.Equal("/usr/share/BRIVOLIA/Data/Ivr/Prompts/intro.wav", (string)Named(q, "fldQ").Element("prompt").Element("audio").Attribute("src"));
        Assert.Equal("'100'", Var(q, "transf_dn"));
        Assert.Equal("'vmail'", Var(q, "transf_param"));
    }

    [Fact]
    public void BoomCallerAndAcceptorTakeTheirTimeouts()
    {
        // The caller page waits 20s and plays hold music; the acceptor page waits 15s.
        var caller = Vxml("BoomCaller.aspx");
        Assert.Equal("'/usr/share/BRIVOLIA/Data/Ivr/Prompts/onhold.wav'", Var(caller, "q_music"));
        Assert.Equal("20s", (string)caller.Descendants("prompt").Single().Attribute("timeout"));
        Assert.Equal("15s", (string)Vxml("BoomAcceptor.aspx").Descendants("prompt").Single().Attribute("timeout"));
    }

    [Fact]
    public void CallByNameAsksForTheMinimumOfLetters()
    {
        // With no input, the grammar asks for # or two digits. Input 99 matches no one, so
        // blkSelect goes to #frmNone.
        Assert.Equal("#|[0-9]{2}", Vxml("CallByName.aspx").Descendants("grammar").Single().Value);
        Assert.Equal("#frmNone", (string)Named(Vxml("CallByName.aspx?input=99"), "blkSelect").Element("goto").Attribute("next"));
    }

    [Fact]
    public void CallByNameListsTheUsersWhoseLastNameMatchesAndWhoHaveASelfId()
    {
        // Only 100 and 102 get a self-ID here. Input 56 finds no one, 764 finds only 100, which
        // goes into dn_fwd, and 76 finds both.
        Upload("SaveRecording.aspx?fname=self_id_prompt.wav&folder=Data/100");
        Upload("SaveRecording.aspx?fname=self_id_prompt.wav&folder=Data/102");
        string Next(XElement page) => (string)Named(page, "blkSelect").Element("goto").Attribute("next");

        Assert.Equal("#frmNone", Next(Vxml("CallByName.aspx?input=56")));

        var single = Vxml("CallByName.aspx?input=764");
        Assert.Equal(("#frmSingle", "100"), (Next(single), Var(single, "dn_fwd")));

        var choose = Vxml("CallByName.aspx?input=76");
        var field = Named(choose, "fldChoose");
        Assert.Equal("#frmChoose", Next(choose));
        // With two matches the keys are 0, 1 and #. The test skips the first if in filled; each
        // following if maps one key to one extension, in order.
        Assert.Equal("0|1|#", field.Element("grammar").Value);
        Assert.Equal(new[] { "fldChoose == '0' 100", "fldChoose == '1' 102" },
            field.Element("filled").Elements("if").Skip(1).Select(i => i.Attribute("cond").Value + " " + i.Element("assign").Attribute("expr").Value));
        // The choice prompt plays the self-ID recording of each match, from 102's data folder
        // among them, and ends with EMPTYMSG.
        Assert.Contains("/usr/share/BRIVOLIA/Data/Ivr/Voicemail/Data/102/self_id_prompt.wav", field.Element("prompt").Elements("audio").Select(a => (string)a.Attribute("src")));
        Assert.Equal("GetPrompt.aspx?id=EMPTYMSG", (string)field.Element("prompt").Elements("audio").Last().Attribute("src"));

        // After eleven more recordings, input 92 still gets a grammar of only the keys 0 to 9 and
        // #.
        for (int n = 110; n <= 120; n++) // eleven Wa... names
            Upload($"SaveRecording.aspx?fname=self_id_prompt.wav&folder=Data/{n}");
        var eleven = Vxml("CallByName.aspx?input=92");
        Assert.Equal(("#frmChoose", "0|1|2|3|4|5|6|7|8|9|#"), (Next(eleven), Named(eleven, "fldChoose").Element("grammar").Value));
    }

    [Fact]
    public void VoicemailMenuChecksTheCallingExtension()
    {
        // The voicemail menu checks the caller through a CheckExt subdialog. root.aspx declares
        // VoiceXML 2.0.
        Assert.Equal("vmail.aspx?func=CheckExt&dn=100", (string)Vxml("VmailMenu.aspx?from=100").Descendants("subdialog").Single().Attribute("src"));
        Assert.Equal("2.0", (string)Vxml("root.aspx").Attribute("version"));
    }

    [Fact]
    public void VxmlFilesAreServedUncached()
    {
        // Relative to /VMg/, this asks for /CallByName.vxml one folder up. The response must carry
        // Cache-Control no-store.
        var answer = Http.GetAsync("../CallByName.vxml").Result;
        Assert.True(answer.Headers.CacheControl.NoStore);
        Assert.Equal("input", (string)XElement.Parse(answer.Content.ReadAsStringAsync().Result).Descendants("field").Single().Attribute("name"));
    }
}
