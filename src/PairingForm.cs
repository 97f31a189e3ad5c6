/*
 * Pairs the device through a small form: the user enters a server address and a code, and
 * PairAsync sends them with a machine fingerprint and the machine name. On success it stores
 * Result and ServerUrl and sets DialogResult, which closes a modal form with OK. Any other outcome
 * leaves the form open with a message under the button. The open-web button builds the devices
 * page address from whatever is typed in the server field.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace CyleNo.Tray;

/// <summary>
/// Pairs this device with a code issued on the web. Closes with OK once the server accepted the
/// code, with <see cref="Result"/> and the <see cref="ServerUrl"/> that was used.
/// </summary>
public sealed class PairingForm : DialogForm
{
    private readonly CyleNoClient _client;
    private readonly TextBox _serverUrl = new() { Width = 340 };
    private readonly TextBox _code = new() { Width = 340 };
    private readonly Button _pair = new() { Text = Strings.T("pair.button"), AutoSize = true };
    private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(340, 0), ForeColor = Color.DarkRed };

    public PairingForm(CyleNoClient client, string serverUrl, bool pairedBefore)
        : base(Strings.T(pairedBefore ? "app.repairWindow" : "app.pairWindow"))
    {
        _client = client;
        _serverUrl.Text = serverUrl;

        var openWeb = new Button { Text = Strings.T("pair.openWeb"), AutoSize = true };
        openWeb.Click += (_, _) => OpenWeb();
        _pair.Click += async (_, _) => await PairAsync();

        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        body.Controls.AddRange(
        [
            new Label { Text = Strings.T("pair.lead"), AutoSize = true, MaximumSize = new Size(340, 0) },
            new Label { Text = Strings.T("pair.where"), AutoSize = true, MaximumSize = new Size(340, 0) },
            openWeb,
            new Label { Text = Strings.T("pair.serverUrl"), AutoSize = true },
            _serverUrl,
            new Label { Text = Strings.T("pair.code"), AutoSize = true },
            _code,
            _pair,
            _message,
        ]);
        Controls.Add(body);
        AcceptButton = _pair;
    }

    public PairingResult? Result { get; private set; }

    public string ServerUrl { get; private set; } = "";

    private void OpenWeb()
    {
        var url = WebUrl.From(_serverUrl.Text.Trim(), "/devices");
        try
        {
            Shell.Open(url);
        }
        catch (Exception)
        {
            // If the browser cannot be started, the address is shown so it can be opened by hand.
            _message.Text = Strings.T("pair.openWebFailed", url);
        }
    }

    private async Task PairAsync()
    {
        var code = _code.Text.Trim();
        // An empty code sends nothing and shows nothing.
        if (code.Length == 0) return;

        var serverUrl = _serverUrl.Text.Trim();
        // The button is disabled for the request so it cannot be sent twice; the finally turns it
        // back on even if the call throws.
        _pair.Enabled = false;
        _message.Text = Strings.T("pair.working");
        (Outcome Outcome, PairingResult? Result, string? Error) answer;
        try
        {
            // The request gets no cancellation token, so it runs to its end even if the form is
            // closed meanwhile.
            answer = await _client.PairAsync(serverUrl, code, Fingerprint(), Environment.MachineName, CancellationToken.None);
        }
        catch (Exception exception) when (exception is UriFormatException or InvalidOperationException)
        {
            // An address that is not a URL at all cannot be reached either.
            answer = (Outcome.Unreachable, null, exception.Message);
        }
        finally
        {
            _pair.Enabled = true;
        }

        if (answer.Outcome != Outcome.Ok || answer.Result is null)
        {
            // Unreachable gets its own message; every other failure, including Ok without a
            // result, reads as a bad code.
            _message.Text = Strings.T(answer.Outcome == Outcome.Unreachable ? "pair.unreachable" : "pair.badCode");
            return;
        }

        Result = answer.Result;
        ServerUrl = serverUrl;
        DialogResult = DialogResult.OK;
    }

    /// <summary>The same for every pairing from this machine and user, and says nothing readable about either.</summary>
    private static string Fingerprint()
    {
        using var sha = SHA256.Create();
        // The newline between the two names keeps pairs such as "ab" with "c" and "a" with "bc"
        // from hashing alike.
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName));
        // The 32 hash bytes become 64 lowercase hex digits once BitConverter's dashes are removed.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}
