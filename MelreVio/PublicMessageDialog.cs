/*
 * A Windows Forms dialog for writing a public message, marking it urgent, and posting it or
 * withdrawing it through PublicMessageTransport. Every button routes into SendAsync, which reads
 * the current text box and checkbox at click time. It sends them with the slug and activation code
 * from the shared settings, then reports the outcome in the status label.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace MelreVio;

internal sealed class PublicMessageDialog : Form
{
    /// <summary>
    /// Read on every send rather than copied at construction, so the slug and activation code are
    /// whatever the settings hold at click time.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly TextBox _message=new() { Multiline=true, ScrollBars=ScrollBars.Vertical };
    private readonly CheckBox _urgent=new() { Text="Message urgent (clignotement fort)" };
    private readonly Label _status=new();

    public PublicMessageDialog(AppSettings settings)
    {
        _settings=settings;
        Text="Messages publics Live"; Width=720; Height=500; MinimumSize=new(620,440); StartPosition=FormStartPosition.CenterParent;
        BackColor=Color.FromArgb(13,22,28); ForeColor=Color.White; Font=new("Segoe UI",10);
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(22),RowCount=5,ColumnCount=1,BackColor=Color.Transparent};
        // Rows are title, message (the only percent row, so it takes all spare height), urgent
        // checkbox, buttons and status; the row indexes passed to Controls.Add below depend on
        // this order.
        panel.RowStyles.Add(new(SizeType.Absolute,38)); panel.RowStyles.Add(new(SizeType.Percent,100)); panel.RowStyles.Add(new(SizeType.Absolute,42)); panel.RowStyles.Add(new(SizeType.Absolute,56)); panel.RowStyles.Add(new(SizeType.Absolute,34)); Controls.Add(panel);
        panel.Controls.Add(new Label{Text="MESSAGE PUBLIC",Dock=DockStyle.Fill,Font=new("Segoe UI Black",14),ForeColor=Color.FromArgb(188,210,232)},0,0);
        _message.Dock=DockStyle.Fill; _message.BackColor=Color.FromArgb(7,14,19); _message.ForeColor=Color.White; _message.PlaceholderText="Exemple : Safety car en piste. Ralentissez immédiatement."; panel.Controls.Add(_message,0,1);
        _urgent.Dock=DockStyle.Fill; _urgent.ForeColor=Color.FromArgb(255,221,61); panel.Controls.Add(_urgent,0,2);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight};
        var send=new GlossyButton(GlossyButtonTone.Cyan){Text="ENVOYER POPUP",Width=210,Height=42};
        var save=new GlossyButton(GlossyButtonTone.Dark){Text="ENREGISTRER / MODIFIER",Width=230,Height=42};
        var clear=new GlossyButton(GlossyButtonTone.Red){Text="RETIRER DU LIVE",Width=190,Height=42};
        // Only the clear button passes true; the other two post the current text. The lambdas need
        // no try/catch of their own because SendAsync catches every exception.
        send.Click+=async (_,_)=>await SendAsync(false); save.Click+=async (_,_)=>await SendAsync(false); clear.Click+=async (_,_)=>await SendAsync(true);
        buttons.Controls.Add(send); buttons.Controls.Add(save); buttons.Controls.Add(clear); panel.Controls.Add(buttons,0,3);
        _status.Dock=DockStyle.Fill; _status.ForeColor=Color.FromArgb(38,215,255); panel.Controls.Add(_status,0,4);
    }

    private async Task SendAsync(bool clear)
    {
        // On clear the text is sent as empty and urgent as false whatever the checkbox says, while
        // the box keeps its contents. Otherwise the text is trimmed, so "  Safety car  " goes out
        // as "Safety car".
        try { await PublicMessageTransport.SendAsync(_settings.Slug,_settings.ActivationCode,("RACE DIRECTION",clear?"":_message.Text.Trim(),!clear&&_urgent.Checked)); _status.Text=clear?"Message retiré du Live.":"Message envoyé sur le Live."; }
        catch(Exception ex) { _status.Text="Erreur : "+ex.Message; }
    }
}
