/*
 * Turns a text value into the byte frame a serial LED panel expects, picking the Pharos, TAG Heuer
 * or ALGE layout from the panel's settings. SerialPanelSettings holds one panel's options, and
 * Encode dispatches on its Type. The TAG and ALGE encoders both pass the value through Fit, which
 * yields exactly eight printable ASCII characters. SelfTest checks the length and delimiters of
 * all three frame kinds.
 */
namespace SyveVio;

sealed class SerialPanelSettings
{
    public SerialPanelKind Type { get; set; }
    public string PortName { get; set; } = "COM1";
    public int Line { get; set; } = 1;
    public int Brightness { get; set; } = 2;
    public bool Use24Hour { get; set; } = true;
    public SerialIdleMode IdleMode { get; set; }
    public string IdleText { get; set; } = "PELDEVIK";
    public bool Fahrenheit { get; set; }
    public SerialRaceMode RaceMode { get; set; }
    public int TimeDurationSeconds { get; set; } = 5;
    public int DateDurationSeconds { get; set; } = 3;
    public string StartPassingField { get; set; } = "lapTime";
    public string FinishPassingField { get; set; } = "lapTime";
    public bool BlinkLastTime { get; set; } = true;
    public bool PersistentLastTime { get; set; } = true;
    public int ClearAfterSeconds { get; set; } = 8;
}

static class SerialPanelProtocol
{
    public static byte[] Encode(SerialPanelSettings settings, string value)
    {
        // Pharos gets the trimmed text without eight-character fitting, followed by CRLF.
        if (settings.Type == SerialPanelKind.Pharos)
            return System.Text.Encoding.ASCII.GetBytes((value ?? string.Empty).Trim() + "\r\n");
        // Any kind other than Pharos and TagHeuer falls through to the ALGE layout.
        if (settings.Type != SerialPanelKind.TagHeuer)
            return EncodeAlge(settings.Line, value);
        return EncodeTag(settings.Line, settings.Brightness, value);
    }

    /// <summary>
    /// Builds a 12-byte frame: STX, a line character, a brightness digit from 1 to 3, the eight
    /// fitted characters and LF.
    /// </summary>
    public static byte[] EncodeTag(int line, int brightness, string value)
    {
        line = Math.Clamp(line, 0, 39);
        char lineChar = line <= 9 ? (char)('0' + line) : (char)('A' + line - 10);
        string ascii = Fit(value);
        var header = new byte[] { 0x02, (byte)lineChar, (byte)('0' + Math.Clamp(brightness, 1, 3)) };
        return header.Concat(System.Text.Encoding.ASCII.GetBytes(ascii)).Concat(new byte[] { 0x0A }).ToArray();
    }

    /// <summary>
    /// Builds a fixed 24-byte frame filled with spaces. Its first byte names the board, 'A' for
    /// board 1 up to 'J' for board 10, and its last byte is CR.
    /// </summary>
    public static byte[] EncodeAlge(int board, string value)
    {
        board = Math.Clamp(board, 1, 10);
        byte[] frame = Enumerable.Repeat((byte)' ', 24).ToArray();
        frame[0] = (byte)('A' + board - 1);
        byte[] content = System.Text.Encoding.ASCII.GetBytes(Fit(value));
        // The eight characters go in pairs at columns 8-9, 11-12, 14-15 and 17-18, with spaces
        // between pairs; indexing content by i relies on Fit always returning eight characters.
        int[] positions = { 8, 9, 11, 12, 14, 15, 17, 18 };
        for (int i = 0; i < positions.Length; i++) frame[positions[i]] = content[i];
        frame[23] = 0x0D;
        return frame;
    }

    public static string Fit(string value)
    {
        string normalized = RemoveDiacritics(value ?? string.Empty).ToUpperInvariant();
        // Anything outside printable ASCII becomes a space, so the ASCII encoding that follows
        // gives one byte per character.
        string ascii = new(normalized.Select(ch => ch < 32 || ch > 126 ? ' ' : ch).ToArray());
        // Short text is right-aligned and long text is cut to its first eight characters, so
        // "Élan" becomes four spaces then "ELAN".
        return ascii.Length <= 8 ? ascii.PadLeft(8) : ascii[..8];
    }

    static string RemoveDiacritics(string text) => new string(
        text.Normalize(System.Text.NormalizationForm.FormD)
            .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            .ToArray()).Normalize(System.Text.NormalizationForm.FormC);

    public static void SelfTest()
    {
        var tag = EncodeTag(1, 2, "12345678");
        if (tag.Length != 12 || tag[0] != 2 || tag[^1] != 0x0A)
            throw new InvalidOperationException("TAG frame self-test failed.");
        var alge = EncodeAlge(1, "12345678");
        if (alge.Length != 24 || alge[0] != (byte)'A' || alge[^1] != 0x0D)
            throw new InvalidOperationException("ALGE frame self-test failed.");
        var pharos = Encode(new SerialPanelSettings { Type = SerialPanelKind.Pharos }, "RED");
        if (System.Text.Encoding.ASCII.GetString(pharos) != "RED\r\n")
            throw new InvalidOperationException("Pharos ASCII self-test failed.");
    }
}
