/*
 * Checks GraphService.ParseGraph: a header gives the sample time and two variable names, quoted or
 * not, each later line gives one point, and a frame with no valid sample yields null.
 */
using IxbeRia.Services;
using Xunit;

namespace IxbeRia.Tests;

public class GraphServiceTests
{
    [Fact]
    public void GraphFrame_GivesNamesAndTimedPoints()
    {
        var data = GraphService.ParseGraph("\r\n2.5 \"speed\" pos\r\n1 -2\r\n0.5 3e2\r\n7 8\r\n");

        Assert.NotNull(data);
        Assert.Equal("speed", data.Var1Name);
        Assert.Equal("pos", data.Var2Name);
        Assert.Equal(2.5, data.SampleTimeMs);
        // Times are the row index times the sample time: 0, 2.5, 5.
        Assert.Equal(new[] { 0, 2.5, 5 }, data.Points.Select(p => p.Time));
        Assert.Equal(new[] { 1, 0.5, 7 }, data.Points.Select(p => p.V1));
        Assert.Equal(new[] { -2, 300.0, 8 }, data.Points.Select(p => p.V2));
    }

    [Theory]
    [InlineData("10 a b\r\n")]           // header only
    [InlineData("10 a b\r\nx y\r\n")]    // no sample parses
    [InlineData("")]
    public void GraphFrame_WithoutSample_Fails(string frame)
    {
        Assert.Null(GraphService.ParseGraph(frame));
    }
}
