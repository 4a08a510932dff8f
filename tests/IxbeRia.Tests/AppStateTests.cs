/*
 * Writes a settings XML file into a fresh temp directory, loads it with AppState.Load and checks
 * that readable values come through while an unparsable number and a missing element leave the
 * expected defaults. The directory is deleted in finally, even when an assertion fails.
 */
using IxbeRia.Models;
using Xunit;

namespace IxbeRia.Tests;

public class AppStateTests
{
    [Fact]
    public void Load_ReadsValues_AndBadNumberKeepsDefault()
    {
        // A GUID-named directory keeps repeated or parallel runs apart.
        string dir = Path.Combine(Path.GetTempPath(), "IxbeRia.Tests." + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string path = Path.Combine(dir, "dmct_cfg.xml");
            File.WriteAllText(path,
                "<?xml version='1.0' encoding='utf-8'?><xml>" +
                "<RemoteAddress>05</RemoteAddress><PacketSize>128</PacketSize><UsePacketFlag>True</UsePacketFlag>" +
                "<BaudRate>fast</BaudRate><Osc1Reg>speed</Osc1Reg></xml>");

            var state = AppState.Load(path);

            // The leading zero survives because the address is kept as text.
            Assert.Equal("05", state.RemoteAddress);
            Assert.Equal(128, state.PacketSize);
            Assert.True(state.UsePacketFlag);
            Assert.Equal("speed", state.Osc1Reg);
            Assert.Equal(9600, state.BaudRate);   // "fast" is not a number
            Assert.Equal(10, state.PacketDelay);  // absent
        }
        finally { Directory.Delete(dir, true); }
    }
}
