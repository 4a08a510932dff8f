/*
 * Checks the parsing of a send request on the command line and its delivery to a running instance
 * over a named pipe. The pipe test reads the private PipeName by reflection, hosts a one-client
 * inbound server itself and expects one UTF-8 line: "send", a tab, then the path.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using IxbeRia.Services;
using Xunit;

namespace IxbeRia.Tests;

public class ExternalCommandServiceTests
{
    [Fact]
    public void ParseSend_TakesThePathAfterSend()
    {
        // The flag matches regardless of case, and the quotes around the path are removed; a flag
        // with nothing after it, or no arguments at all, gives null.
        Assert.Equal(@"C:\prog\a b.txt", ExternalCommandService.ParseSend(new[] { "--SEND", "\"C:\\prog\\a b.txt\"" }));
        Assert.Null(ExternalCommandService.ParseSend(new[] { "x.txt", "--send" }));
        Assert.Null(ExternalCommandService.ParseSend(Array.Empty<string>()));
    }

    [Fact]
    public async Task TrySendToRunningInstance_DeliversThePathToTheListenerPipe()
    {
        var pipeName = (string)typeof(ExternalCommandService)
            .GetField("PipeName", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connected = server.WaitForConnectionAsync();

        // The blocking client call runs on another thread so the server can accept it at the same
        // time.
        bool sent = await Task.Run(() => ExternalCommandService.TrySendToRunningInstance(@"C:\prog\a b.txt"));
        await connected;
        using var reader = new StreamReader(server, Encoding.UTF8);

        Assert.True(sent);
        Assert.Equal("send\tC:\\prog\\a b.txt", await reader.ReadLineAsync());
    }

    [Fact]
    public void TrySendToRunningInstance_IsFalseWhenNothingListens()
    {
        Assert.False(ExternalCommandService.TrySendToRunningInstance("a.txt"));
    }
}
