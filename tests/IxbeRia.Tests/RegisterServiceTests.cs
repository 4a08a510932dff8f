/*
 * Checks RegisterService on raw terminal text: ExtractFrame cuts the register list out of the echo
 * and trailing text, ParseRegisterList turns it into numbered entries, and ParseValueLine splits
 * name = value replies.
 */
using IxbeRia.Services;
using Xunit;

namespace IxbeRia.Tests;

public class RegisterServiceTests
{
    [Fact]
    public void RegisterListFrame_GivesEntries_AndSkipsMalformedLines()
    {
        // Echo before the frame, CRLF, LF and CR line ends, a value holding spaces.
        const string raw = "01vl\r\v\r\n1 speed 1500\r\n2  label   hello  world \nbad line\r4\r3 pos -12\r\v\vtrailing";
        // Without the closing double vertical tab ExtractFrame returns null, so a partial reply is
        // never parsed.
        Assert.Null(RegisterService.ExtractFrame(raw[..raw.IndexOf("\v\v")]));   // end not yet received

        var list = RegisterService.ParseRegisterList(RegisterService.ExtractFrame(raw)!);

        Assert.Equal(new[] { 1, 2, 3 }, list.Select(r => r.Number));
        Assert.Equal(new[] { "speed", "label", "pos" }, list.Select(r => r.Name));
        // Values keep inner spaces but lose the outer ones, and the lines "bad line" and "4" are
        // dropped.
        Assert.Equal(new[] { "1500", "hello  world", "-12" }, list.Select(r => r.Value));
    }

    [Theory]
    [InlineData("speed = 1500", "speed", "1500")]
    [InlineData("  Osc_1=\"pos a\" ", "Osc_1", "\"pos a\"")]
    [InlineData("01va speed 12", null, null)]     // echo of the command
    [InlineData("1 speed a = b", null, null)]     // register list line
    [InlineData("= 3", null, null)]
    public void ValueLine_SplitsNameAndValue(string line, string? name, string? value)
    {
        var answer = RegisterService.ParseValueLine(line);

        Assert.Equal(name, answer?.Name);
        Assert.Equal(value, answer?.Value);
    }
}
