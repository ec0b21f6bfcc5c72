using System.Diagnostics;
using System.Text;

// Xvfb refuses now and then one of two X connections opened at the same instant; the test host and
// the self-test's process each open one, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyveVio.Tests;

public sealed class SerialPanelProtocolTests
{
    [Fact]
    public void SelfTestSwitchExitsBeforeAnyWindow()
    {
        // The panels switch would open a window and block, so a prompt clean exit shows the
        // self-test ran first and returned.
        var exe = Path.Combine(AppContext.BaseDirectory, "SyveVio.exe");
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --serial-panels --serial-self-test") { UseShellExecute = false })!;
        var exited = process.WaitForExit(20000);
        if (!exited) process.Kill();
        Assert.True(exited);
        Assert.Equal(0, process.ExitCode);
    }

    [Theory]
    [InlineData("12.3", "    12.3")]
    [InlineData("été", "     ETE")]
    [InlineData("abcdefghij", "ABCDEFGH")]
    [InlineData("a€\tb", "    A  B")]
    [InlineData(null, "        ")]
    public void FitNormalizesToEightAsciiCharacters(string? value, string expected)
    {
        Assert.Equal(expected, SerialPanelProtocol.Fit(value!));
    }

    [Theory]
    [InlineData(0, 2, "02")]
    [InlineData(9, 1, "91")]
    [InlineData(10, 3, "A3")]
    [InlineData(12, 0, "C1")]
    [InlineData(35, 9, "Z3")]
    [InlineData(-1, 2, "02")]
    public void TagFrameCarriesLineAndBrightnessCharacters(int line, int brightness, string header)
    {
        Assert.Equal("\x02" + header + "    12.3\n", Encoding.ASCII.GetString(SerialPanelProtocol.EncodeTag(line, brightness, "12.3")));
    }

    [Theory]
    [InlineData(1, 'A')]
    [InlineData(10, 'J')]
    [InlineData(0, 'A')]
    [InlineData(11, 'J')]
    public void AlgeFrameSpreadsCharactersOverFixedSlots(int board, char letter)
    {
        Assert.Equal(letter + "       12 34 56 78    \r", Encoding.ASCII.GetString(SerialPanelProtocol.EncodeAlge(board, "12345678")));
    }

    [Theory]
    [InlineData("Pharos", "  red ", "red\r\n")]
    [InlineData("TagHeuer", "red", "\u000232     RED\n")]
    [InlineData("AlgeTiming", "red", "C              R ED    \r")]
    public void EncodePicksTheFrameOfThePanelKind(string kind, string value, string expected)
    {
        var settings = new SerialPanelSettings { Type = (SerialPanelKind)Enum.Parse(typeof(SerialPanelKind), kind), Line = 3, Brightness = 2 };
        Assert.Equal(expected, Encoding.ASCII.GetString(SerialPanelProtocol.Encode(settings, value)));
    }
}
