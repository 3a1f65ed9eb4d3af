/*
 * Modal dialog that shows the gateway's current QR code until linking succeeds. On showing, then
 * every three seconds, it reads the gateway's state: when connected it records "me" and closes
 * with OK. When a QR is pending it fetches the PNG and swaps it in. Otherwise it explains the gap
 * in the hint. Any failed request only changes the hint, so polling continues until closed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WaBridge {
    internal class QrForm : Form {

// What the owner does once the image is up.
const string HowTo =
    "On the phone: WhatsApp > Settings > Linked devices > Link a device, then point it at this code.";

string url;
PictureBox pic;
Label hint;
Timer poll;

/// <summary>
/// Stays null when the dialog closes without linking.
/// </summary>
public string Me;                 // set once the number is linked

public QrForm(string gatewayUrl) {
    url = gatewayUrl;
    Text = "Scan with WhatsApp";
    ClientSize = new Size(360, 426);
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
    ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
    Font = new Font("Segoe UI", 9f); AutoScaleMode = AutoScaleMode.Font;

    pic = new PictureBox { Bounds = new Rectangle(19, 16, 322, 322), SizeMode = PictureBoxSizeMode.CenterImage,
                           BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
    Controls.Add(pic);
    hint = new Label { Bounds = new Rectangle(19, 346, 322, 36), UseMnemonic = false, Text = HowTo };
    Controls.Add(hint);
    Button close = new Button { Text = "Close", Bounds = new Rectangle(257, 390, 84, 26),
                                DialogResult = DialogResult.Cancel };
    Controls.Add(close); CancelButton = close;

    poll = new Timer { Interval = 3000 };
    poll.Tick += Poll;
    // Polls once right away so the code appears without waiting the first three-second tick.
    Shown += delegate { Poll(null, EventArgs.Empty); poll.Start(); };
    FormClosed += delegate { poll.Stop(); };
}

void Poll(object sender, EventArgs e) {
    try {
        string state = MainForm.HttpGet(url + "state", 2500);
        if (Json.Value(state, "connected") == "true") {
            Me = Json.Value(state, "me");
            // Setting DialogResult on a modal form closes it, which also stops polling via
            // FormClosed.
            poll.Stop(); DialogResult = DialogResult.OK;       // linked
            return;
        }
        if (Json.Value(state, "qrPending") != "true") {
            hint.Text = "No QR code at the moment - wa-bridge is between codes, or still starting.";
            return;
        }
        byte[] png = MainForm.HttpGetBytes(url + "qrcode", 2500);
        // The old image stays displayed until the new copy replaces it, and is disposed only then.
        Image prev = pic.Image;
        using (MemoryStream ms = new MemoryStream(png))
        using (Image src = Image.FromStream(ms)) pic.Image = new Bitmap(src);   // copy; src dies with `using`
        if (prev != null) prev.Dispose();
        hint.Text = HowTo;
    } catch (Exception ex) {
        hint.Text = "wa-bridge did not answer: " + ex.Message;
    }
}

protected override void Dispose(bool disposing) {
    // The form owns the last bitmap copy, so it is released here too.
    if (disposing) { poll.Dispose(); if (pic.Image != null) pic.Image.Dispose(); }
    base.Dispose(disposing);
}
    }
}
