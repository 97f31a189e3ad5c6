using System.Windows.Forms;

namespace CyleNo.Tray;

/// <summary>A fixed dialog, centred on the screen, that sizes itself to its contents.</summary>
public abstract class DialogForm : Form
{
    protected DialogForm(string title)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
    }
}
