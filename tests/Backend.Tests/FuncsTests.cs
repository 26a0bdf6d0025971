/*
 * Calls the vmail.aspx functions, DrHandler and PbxAPI on the running site and checks what comes
 * back: VoiceXML variables, audio sources, log elements and plain text. Some checks reload the PBX
 * configuration file from disk to see what a call saved. Others search the server's captured
 * console output to see whether a call reached the PBX. All tests share one running site, so a
 * saved PIN or a switched profile is still in place for the tests that run after it.
 */
using System.Xml.Linq;
using Xunit;

public class FuncsTests : SiteTest
{
    /// <summary>
    /// The PBX configuration XML on disk, which Extension() reads back after a call has saved it.
    /// </summary>
    const string Config = SiteFixture.Data + "PbxConfig.xml";

    public FuncsTests(SiteFixture site) : base(site) { }

    /// <summary>
    /// The function name and its further parameters go in one query joined by &amp;, e.g.
    /// "CheckExt&amp;dn=100".
    /// </summary>
    XElement Func(string query) => Vxml("vmail.aspx?func=" + query);

    /// <summary>
    /// The file is loaded fresh on each call. Single throws unless exactly one Extension element
    /// has that Number, so an extension missing from the file fails the test.
    /// </summary>
    static XElement Extension(string number) =>
        XElement.Load(Config).Elements("Extension").Single(e => (string)e.Attribute("Number") == number);

    [Fact]
    public void GetParamAnswersOnlyTheDialOutSetting()
    {
        // Only VMDIALOUTENABLED gets a value. Any other name, such as ENL, yields a form with no
        // child elements.
        Assert.Equal("'1'", Var(Func("GetParam&pname=VMDIALOUTENABLED"), "value"));
        Assert.Empty(Func("GetParam&pname=ENL").Element("form").Elements());
    }

    [Fact]
    public void CheckExtTellsWhetherTheBoxIsEnabled()
    {
        // Extension 100 returns its caller-ID and date flags with an empty error_msg. 101 returns
        // VMLDSBL, and 4444, which no DN has, returns EXTNOTFOUND.
        var on = Func("CheckExt&dn=100");
        Assert.Equal(("'1'", "'1'", "'1'", "''"), (Var(on, "vm_enabled"), Var(on, "playcid"), Var(on, "playdt"), Var(on, "error_msg")));
        Assert.Equal("'VMLDSBL'", Var(Func("CheckExt&dn=101"), "error_msg"));
        Assert.Equal("'EXTNOTFOUND'", Var(Func("CheckExt&dn=4444"), "error_msg"));
    }

    [Fact]
    public void CheckPinLocksOutAfterThreeWrongPins()
    {
        // The same right PIN is sent twice: the first answer is read for validpin, the second for
        // abuse, which stays 0.
        Assert.Equal(("'1'", "'0'"), (Var(Func("CheckPin&dn=100&pin=1234"), "validpin"), Var(Func("CheckPin&dn=100&pin=1234"), "abuse")));
        // Three wrong PINs on 103. After them, even a fourth attempt with another PIN comes back
        // invalid with abuse set.
        for (int i = 0; i < 3; i++)
            Assert.Equal("'0'", Var(Func("CheckPin&dn=103&pin=0000"), "validpin"));
        var locked = Func("CheckPin&dn=103&pin=5555");
        Assert.Equal(("'0'", "'1'"), (Var(locked, "validpin"), Var(locked, "abuse")));
    }

    [Fact]
    public void UnlockExtUnlocksAPinProtectedExtension()
    {
        // Each unlock answer has exactly one audio element, and its src is the prompt URL returned
        // here.
        string Unlock(string by, string pin) => Audio(Func($"unlock_ext&unlock_ext=103&unlocking_by={by}&pin={pin}")).Single();
        Assert.Equal("GetPrompt.aspx?id=ACCDND", Unlock("100", "9999"));
        Assert.Equal("GetPrompt.aspx?id=ACCESS_OK_PINPROTECT", Unlock("100", "1234"));
        // The unlock stores a deadline on 103 as a UTC file time, counted in 100 ns ticks since
        // 1601. It must lie between 250 and 300 seconds after this check, which leaves up to 50
        // seconds between the request and this line.
        var till = long.Parse(Extension("103").Elements("Property").Single(p => (string)p.Attribute("Name") == "PINPROTECTEDUNLOCKEDTILLDATETIME").Attribute("Value").Value);
        Assert.InRange(DateTime.FromFileTimeUtc(till), DateTime.UtcNow.AddSeconds(250), DateTime.UtcNow.AddSeconds(300));

        // Three wrong PINs lock out 101, and the following attempt with 1111 is also answered
        // ACCDND.
        for (int i = 0; i < 3; i++)
            Unlock("101", "0000");
        Assert.Equal("GetPrompt.aspx?id=ACCDND", Unlock("101", "1111"));
    }

    [Fact]
    public void NumbersPhoneNumbersPinsAndDatesAreSpoken()
    {
        // Worked case: 2001105 is read in groups, "2 million, 1 thousand, 1 hundred and 5". Each
        // group's digit prompt comes before num_mln, num_thsnd or num_hndr. Extensions are
        // stripped before comparing.
        Assert.Equal(new[] { "num_2", "num_mln", "num_1", "num_thsnd", "num_1", "num_hndr", "num_and", "num_5" }, Audio(Func("say_num&num=2001105")).Select(Path.GetFileNameWithoutExtension));
        // A phone number is spelled digit by digit. * becomes num_star and +, sent as %2B, becomes
        // num_and. The x and the 3 after it are not spoken.
        Assert.Equal(new[] { "num_1", "num_star", "num_and", "num_2" }, Audio(Func("say_pn&pn=1*%2B2x3")).Select(Path.GetFileNameWithoutExtension));
        // A PIN is cut at the x in the same way, so 40x1 gives only 4 and 0.
        Assert.Equal(new[] { "num_4", "num_0" }, Audio(Func("say_pin&pin=40x1")).Select(Path.GetFileNameWithoutExtension));
        // 20200101 is spoken as month 01, the ordinal first, then 2020 as "2 thousand and 20",
        // followed by the empty prompt before the time.
        var date = new[] { "tm_mon_01", "num_1_o", "num_2", "num_thsnd", "num_and", "num_20", "empty" };
        // With tfmt=2, 13:05 is said as 13, tm_ou, 5. With tfmt=1 the hour becomes 1 and tm_pm is
        // added at the end.
        Assert.Equal(date.Concat(new[] { "num_13", "tm_ou", "num_5" }), Audio(Func("say_dt&date=20200101&time=1305&tfmt=2")).Select(Path.GetFileNameWithoutExtension));
        Assert.Equal(date.Concat(new[] { "num_1", "tm_ou", "num_5", "tm_pm" }), Audio(Func("say_dt&date=20200101&time=1305&tfmt=1")).Select(Path.GetFileNameWithoutExtension));
    }

    [Fact]
    public void SayResponseFollowsResponseOrdering()
    {
        // The youhave response puts the count between its two prompts.
        Assert.Equal(new[] { "yahv.wav", "num_2.wav", "msgs.wav" }, Audio(Func("say_response&resp=youhave&num=2")));
    }

    [Fact]
    public void SavePinSavesTheNewPin()
    {
        // The new PIN arrives with a trailing # (%23), which is not stored. VMPIN becomes 9876,
        // and CheckPin then accepts it.
        Assert.Contains("GetPrompt.aspx?id=SAVED", Get("vmail.aspx?func=save_pin&ext=102&pn=9876%23"));
        Assert.Equal("9876", (string)Extension("102").Attribute("VMPIN"));
        Assert.Equal("'1'", Var(Func("CheckPin&dn=102&pin=9876"), "validpin"));
    }

    [Fact]
    public void MakeCallAsksThePbxForTheCall()
    {
        // A wrong PIN is refused with a log message and no call is placed. Using 555 and 556 keeps
        // the two console checks from matching each other's call.
        Assert.Equal("Authorization failed! PIN doesn't match", Func("make_call&from=100&to=555&pin=1").Element("form").Element("log").Value);
        Assert.Equal("Successful make call from 100 to 556", Func("make_call&from=100&to=556&pin=1234").Element("form").Element("log").Value);
        // The PBXConnection stub writes each call request to the console, and the fixture collects
        // that output into Site.Log.
        Assert.Contains("PBXConnection.MakeCall from 100 to 556", Site.Log);
        Assert.DoesNotContain("to 555", Site.Log);

        // After three wrong PINs on 101, the request with 1111 places no call to 557 either.
        for (int i = 0; i < 3; i++)
            Func("make_call&from=101&to=557&pin=0");
        Func("make_call&from=101&to=557&pin=1111");
        Assert.DoesNotContain("to 557", Site.Log);
    }

    [Fact]
    public void CurrentProfileSwitchesTheExtensionsProfile()
    {
        // Switching 100 to Away plays st_away_set and stores Away as its CurrentProfile attribute.
        // The name Holiday is answered with opfail.
        Assert.Equal(new[] { "st_away_set.wav" }, Audio(Func("CurrentProfile&from=100&profilename=Away")));
        Assert.Equal("Away", (string)Extension("100").Attribute("CurrentProfile"));
        Assert.Equal(new[] { "opfail.wav" }, Audio(Func("CurrentProfile&from=100&profilename=Holiday")));
    }

    [Fact]
    public void DirectTransferTransfersToTheNumberGiven()
    {
        // The number comes back as the dest of the single transfer element. Without a to parameter
        // the answer is opfail.
        Assert.Equal("5551234", (string)Func("directtransfer&to=5551234").Descendants("transfer").Single().Attribute("dest"));
        Assert.Equal(new[] { "opfail.wav" }, Audio(Func("directtransfer")));
    }

    [Fact]
    public void DrHandlerAnswersAnErrorDocumentForNoIvr()
    {
        // Without dr the page logs Invalid parameter. With dr=100 it logs Is not DR and ends with
        // an exit element.
        Assert.Equal("Invalid parameter", Vxml("DrHandler.aspx").Descendants("log").Single().Value);
        var notDr = Vxml("DrHandler.aspx?dr=100");
        Assert.Equal("Is not DR", notDr.Descendants("log").Single().Value);
        Assert.NotNull(notDr.Descendants("exit").Single());
    }

    [Fact]
    public void PbxApiIsRefusedWithoutALicence()
    {
        // The cmStatus stub never enables the licence, so both functions are refused. An unknown
        // function name is echoed back in the raw text, with & written as &amp; and the euro sign
        // left as it is.
        Assert.Equal("MakeCall failed. No License file found.", Get("PbxAPI.aspx?func=make_call&from=100&to=102&pin=auth100"));
        Assert.Equal("UpdateExt failed. No License file found.", Get("PbxAPI.aspx?func=upd_ext&extnum=100&pwd=webpass&disable=1"));
        Assert.Equal("Function X&amp;Y is not supported", Get("PbxAPI.aspx?func=X%26Y"));
        Assert.Equal("Function \u20ac is not supported", Get("PbxAPI.aspx?func=\u20ac"));
    }

    [Fact]
    public void EachRequestIsLogged()
    {
        // The extra logged=1 gives a request line that no other request sends, so finding it shows
        // that this very request was logged.
        Get("GetPrompt.aspx?id=MSG&logged=1");
        Assert.Contains("Req: /VMg/GetPrompt.aspx?id=MSG&logged=1", Site.Log);
    }
}
