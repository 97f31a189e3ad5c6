/*
 * Shows a notice built as one top-down column of wrapped labels, with all text taken from
 * localized keys, followed by a row holding the agree and decline buttons. The buttons carry OK
 * and Cancel as their dialog results, so clicking either one closes the form with that result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CyleNo.Tray;

/// <summary>
/// The first-run notice of what the app records and never records. Agreeing closes it with OK,
/// declining with Cancel.
/// </summary>
public sealed class ConsentForm : DialogForm
{
    public ConsentForm()
        : base(Strings.T("app.consentWindow"))
    {

        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        body.Controls.Add(Line(Strings.T("consent.title"), 13, FontStyle.Bold));
        body.Controls.Add(Line(Strings.T("consent.subtitle")));
        body.Controls.Add(Line(Strings.T("consent.collects"), 10, FontStyle.Bold));
        body.Controls.Add(Line(Strings.T("consent.collectsLead")));
        // The keys are numbered, so the three collected items read consent.collect.1 to
        // consent.collect.3; a fourth key would not be shown unless this bound is raised.
        for (var i = 1; i <= 3; i++) body.Controls.Add(Line("• " + Strings.T("consent.collect." + i)));
        body.Controls.Add(Line(Strings.T("consent.collectsNot"), 10, FontStyle.Bold));
        body.Controls.Add(Line(Strings.T("consent.collectsNotLead")));
        for (var i = 1; i <= 4; i++) body.Controls.Add(Line("• " + Strings.T("consent.never." + i)));
        body.Controls.Add(Line(Strings.T("consent.legal"), 8, FontStyle.Italic));
        body.Controls.Add(Line(Strings.T("consent.refuse")));

        var agree = new Button { Text = Strings.T("consent.agree"), DialogResult = DialogResult.OK, AutoSize = true };
        var decline = new Button { Text = Strings.T("consent.decline"), DialogResult = DialogResult.Cancel, AutoSize = true };
        // Right-to-left flow puts the first control added, agree, at the right edge and decline to
        // its left.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = 440 };
        buttons.Controls.AddRange([agree, decline]);
        body.Controls.Add(buttons);

        Controls.Add(body);
        // With these set, Enter agrees and Escape declines.
        AcceptButton = agree;
        CancelButton = decline;
    }

    /// <summary>
    /// Builds one paragraph label; a maximum height of zero leaves the height unlimited, so long
    /// text wraps at 440 pixels and grows downward.
    /// </summary>
    private static Label Line(string text, float size = 9, FontStyle style = FontStyle.Regular) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(440, 0),
        Margin = new Padding(0, 3, 0, 3),
        Font = new Font(SystemFonts.MessageBoxFont.FontFamily, size, style),
    };
}
