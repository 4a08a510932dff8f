/*
 * Exercises the firmware helpers against real files and a real process: the binary checker on
 * generated images, the local copy on nested folders, placeholder substitution in tool arguments,
 * and the command runner on a shell command. Each test instance gets its own temporary folder from
 * the field initializer and constructor, and Dispose deletes it with its contents.
 */
using System.Collections.Concurrent;
using System.IO;
using IxbeRia.Services;
using Xunit;

namespace IxbeRia.Tests;

public sealed class FirmwareTests : IDisposable
{
    /// <summary>
    /// The GUID suffix keeps each instance's folder distinct, since xUnit builds a new instance for
    /// every test case.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "IxbeRia.FirmwareTests." + Guid.NewGuid().ToString("N"));

    public FirmwareTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Writes a file of the given size that starts with the two vector-table words.</summary>
    string WriteBinary(uint stackPointer, uint resetHandler, int size = 2048)
    {
        var bytes = new byte[size];
        // TryWriteBytes writes in the host byte order and returns false instead of throwing when
        // the span is too short, so a size under eight would silently drop the words; the smallest
        // size used here is 16.
        BitConverter.TryWriteBytes(bytes.AsSpan(0), stackPointer);
        BitConverter.TryWriteBytes(bytes.AsSpan(4), resetHandler);
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".bin");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Check_MissingFile_DoesNotExist()
    {
        var result = FirmwareBinaryChecker.Check(Path.Combine(_dir, "absent.bin"));
        Assert.False(result.Exists);
    }

    [Theory]
    [InlineData(16, true, false)]
    [InlineData(1024, false, false)]
    [InlineData(4 * 1024 * 1024 + 1, false, true)]
    public void Check_Size_SetsTooSmallAndTooBig(int size, bool tooSmall, bool tooBig)
    {
        // The vector table is valid in every row, so SignatureOk stays true even for the 16-byte
        // file and the size flags are tested on their own.
        var result = FirmwareBinaryChecker.Check(WriteBinary(0x20004000, 0x08000101, size));
        Assert.True(result.Exists);
        Assert.False(result.ReadError);
        Assert.Equal(size, result.Size);
        Assert.Equal(tooSmall, result.TooSmall);
        Assert.Equal(tooBig, result.TooBig);
        Assert.True(result.SignatureOk);
    }

    [Theory]
    [InlineData(0x20004000u, 0x08000101u, true)]
    [InlineData(0x20004000u, 0x08000100u, false)]   // reset sans bit Thumb
    [InlineData(0x1FFFFFFCu, 0x08000101u, false)]   // pile sous la SRAM
    [InlineData(0x40000000u, 0x08000101u, false)]   // pile au-dessus de la SRAM
    public void Check_VectorTable_SetsSignatureOk(uint stackPointer, uint resetHandler, bool expected)
    {
        // Each row changes one word of the valid pair, so each false result pins one rule: the
        // reset address needs its low bit, and the stack pointer must lie between the two rejected
        // values.
        Assert.Equal(expected, FirmwareBinaryChecker.Check(WriteBinary(stackPointer, resetHandler)).SignatureOk);
    }

    [Fact]
    public void CopyLocal_CreatesFolderOverwritesAndReportsFailure()
    {
        var source = WriteBinary(0x20004000, 0x08000101, 1500);
        var destination = Path.Combine(_dir, "local", "sub", "localcopy.bin");

        // Neither the local nor the sub folder exists yet, so success proves the parent chain is
        // created; error is empty, not null, on success.
        Assert.True(FirmwareBinaryChecker.CopyLocal(source, destination, out string error));
        Assert.Equal("", error);
        File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
        Assert.True(FirmwareBinaryChecker.CopyLocal(source, destination, out _));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(destination));

        // A failed copy must return false with a message and leave the earlier destination content
        // untouched.
        Assert.False(FirmwareBinaryChecker.CopyLocal(Path.Combine(_dir, "absent.bin"), destination, out error));
        Assert.False(string.IsNullOrWhiteSpace(error));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(destination));
    }

    /// <summary>
    /// A value with a space gets quoted, but a placeholder already inside quotes is not quoted
    /// twice.
    /// </summary>
    [Theory]
    [InlineData("port={PORT} -b 9600", "{PORT}", "COM7", "port=COM7 -b 9600")]
    [InlineData("-c -w {BIN} 0x08000000", "{BIN}", @"C:\My fw\a.bin", @"-c -w ""C:\My fw\a.bin"" 0x08000000")]
    [InlineData(@"-w ""{BIN}"" -v", "{BIN}", @"C:\My fw\a.bin", @"-w ""C:\My fw\a.bin"" -v")]
    public void ReplacePlaceholder_QuotesOnlyWhenNeeded(string template, string placeholder, string value, string expected)
    {
        Assert.Equal(expected, FirmwareCliRunner.ReplacePlaceholder(template, placeholder, value));
    }

    [Fact]
    public async Task RunAsync_ForwardsBothStreamsAndReturnsExitCode()
    {
        var (exe, args) = OperatingSystem.IsWindows()
            ? ("cmd.exe", "/c \"echo one& echo two 1>&2& exit 3\"")
            : ("/bin/sh", "-c \"echo one; echo two >&2; exit 3\"");
        var runner = new FirmwareCliRunner();
        var lines = new ConcurrentQueue<string>();   // stdout et stderr arrivent sur deux threads
        // Trim removes the space cmd.exe keeps before the redirection and any leftover line end.
        runner.Output += line => lines.Enqueue(line.Trim());

        int code = await runner.RunAsync(exe, args, _dir);

        Assert.Equal(3, code);
        // The two streams are read independently, so their arrival order is not fixed and the
        // lines are sorted before comparing.
        Assert.Equal(new[] { "one", "two" }, lines.Order());
        await Assert.ThrowsAnyAsync<Exception>(() => runner.RunAsync(Path.Combine(_dir, "absent-tool"), "", _dir));
    }
}
