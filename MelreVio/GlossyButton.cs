/*
 * Flat buttons whose background and text colours come from one of five tones, picked once in the
 * constructor. The two subclasses only fix a tone, gold for the PDF send button and cyan for the
 * signature browse button, so call sites pass no argument.
 */
namespace MelreVio;

internal enum GlossyButtonTone
{
    Cyan,
    Bronze,
    Gold,
    Dark,
    Red
}

internal class GlossyButton : Button
{
    public GlossyButton(GlossyButtonTone tone)
    {
        FlatStyle = FlatStyle.Flat;
        Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        (BackColor, ForeColor) = tone switch
        {
            GlossyButtonTone.Cyan => (Color.FromArgb(38, 215, 255), Color.FromArgb(5, 18, 42)),
            GlossyButtonTone.Bronze => (Color.FromArgb(176, 112, 52), Color.White),
            GlossyButtonTone.Gold => (Color.FromArgb(255, 221, 61), Color.FromArgb(5, 18, 42)),
            GlossyButtonTone.Red => (Color.FromArgb(190, 38, 52), Color.White),
            _ => (Color.FromArgb(31, 47, 77), Color.White)
        };
    }
}

internal sealed class SendPdfButton : GlossyButton
{
    public SendPdfButton() : base(GlossyButtonTone.Gold)
    {
    }
}

internal sealed class SignatureBrowseButton : GlossyButton
{
    public SignatureBrowseButton() : base(GlossyButtonTone.Cyan)
    {
    }
}
