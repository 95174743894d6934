namespace DraveNor.Tests;

public class ApiTests
{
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
