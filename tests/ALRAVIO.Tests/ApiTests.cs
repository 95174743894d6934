namespace DraveNor.Tests;

public class ApiTests
{
    // A window whose answers are kept instead of sent to a page.
    sealed class Page : WebWindow
    {
        public readonly List<JsonElement> Got = new();
        public Page() : base("start.html") { }
        public override void Post(string json) => Got.Add(JsonDocument.Parse(json).RootElement.Clone());
    }

    [Fact]
    public async Task UnknownOpsAndBadJsonAreRefused()
    {
        var p = new Page();
        await Api.Handle(p, "{\"op\":\"nope\",\"t\":\"a1\"}");
        await Api.Handle(p, "{not json");
        Assert.Equal("a1", p.Got[0].GetProperty("t").GetString());
        Assert.False(p.Got[0].GetProperty("ok").GetBoolean());
        Assert.Equal("Unknown op: nope", p.Got[0].GetProperty("error").GetString());
        Assert.False(p.Got[1].GetProperty("ok").GetBoolean());
        Assert.Equal("", p.Got[1].GetProperty("t").GetString());
    }
}
