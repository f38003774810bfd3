/*
 * Modal dialog that asks for a new password twice and closes with OK only when the first entry has
 * at least 8 characters and both entries are equal. Otherwise it shows a red message and stays
 * open. The caller reads Password once ShowDialog returns OK. The controls are stacked in a
 * top-down flow panel, and the form grows or shrinks around that panel.
 */
namespace Cablink.Server;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Fenêtre de choix d'un nouveau mot de passe.</summary>
internal sealed class PasswordDialog : Form
{
    /// <summary>
    /// Reads the first box without checking it, so the value has only been validated when the
    /// dialog ended with DialogResult.OK.
    /// </summary>
    public string Password => _pwd.Text;

    private readonly TextBox _pwd;
    private readonly TextBox _confirm;
    private readonly Label _error;

    public PasswordDialog(string displayName)
    {
        _pwd = new TextBox { UseSystemPasswordChar = true, Width = 280 };
        _confirm = new TextBox { UseSystemPasswordChar = true, Width = 280 };
        _error = new Label { AutoSize = true, ForeColor = Color.FromArgb(0xDC, 0x26, 0x26) };

        Text = "Nouveau mot de passe";
        // Layout is suspended while properties and controls are set, then computed once at the end
        // by ResumeLayout(false) followed by PerformLayout.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        // Save has no DialogResult of its own, so clicking it or pressing Enter (AcceptButton)
        // does not close the form; only the click handler's checks can set OK.
        var save = new Button { Text = "Enregistrer", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 3, 10, 3) };
        var cancel = new Button { Text = "Annuler", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 3, 10, 3), DialogResult = DialogResult.Cancel };
        AcceptButton = save;
        CancelButton = cancel;

        save.Click += (_, _) =>
        {
            // Length counts UTF-16 characters, so "abc12345" (8) passes and "abc1234" (7) fails.
            // Each failed check overwrites the previous message in _error.
            if (_pwd.Text.Length < 8)
            {
                _error.Text = "8 caractères minimum.";
                return;
            }
            if (_pwd.Text != _confirm.Text)
            {
                _error.Text = "Les deux saisies ne correspondent pas.";
                return;
            }
            DialogResult = DialogResult.OK;
        };

        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        panel.Controls.Add(new Label { Text = $"Nouveau mot de passe pour {displayName} :", AutoSize = true });
        panel.Controls.Add(_pwd);
        panel.Controls.Add(new Label { Text = "Confirmation :", AutoSize = true, Margin = new Padding(0, 10, 0, 3) });
        panel.Controls.Add(_confirm);
        panel.Controls.Add(_error);
        var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
        row.Controls.AddRange([save, cancel]);
        panel.Controls.Add(row);
        Controls.Add(panel);
        ResumeLayout(false);
        PerformLayout();
    }
}
