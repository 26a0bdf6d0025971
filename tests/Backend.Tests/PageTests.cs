using Xunit;

public class PageTests : SiteTest
{
    public PageTests(SiteFixture site) : base(site) { }

    [Fact]
    public void GetPromptAnswersThePathOfThePrompt()
    {
        Assert.Equal("x-path:" + Prompt("opfail.wav"), Get("GetPrompt.aspx?id=OPFAIL"));
    }
}
