/*
 * The status window: server details and switches, the connected users, the accounts with their
 * admin actions, the live log and the update state. Closing it only hides it, unless the tray
 * application sets AllowClose while quitting. Controls are built in code, as in PasswordDialog.
 */
namespace Cablink.Server;

using Cablink.Shared;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Fenêtre d'état du serveur.</summary>
internal sealed class StatusForm : Form
{
    /// <summary>
    /// Held to refresh the lists after admin actions, long after the constructor has returned.
    /// </summary>
    private readonly Database _db;
    private readonly ChatServer _chat;
    private readonly AppUpdater _updater;
    private readonly Label _online = new() { AutoSize = true };
    /// <summary>
    /// The 12-pixel top margin sets the update line apart from the autostart box above it.
    /// </summary>
    private readonly Label _update = new() { AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
    /// <summary>
    /// Enabled only while the updater holds a ready download (see RefreshUpdateState).
    /// </summary>
    private readonly Button _install = NewButton("Installer maintenant");
    private readonly ListView _connected = NewList(("Utilisateur", 260), ("Adresses", 300));
    /// <summary>
    /// Each row's Tag holds its UserRecord, which WithSelectedUser reads back for the admin
    /// buttons.
    /// </summary>
    private readonly ListView _users = NewList(("Nom", 220), ("Identifiant", 180), ("État", 120));
    private readonly TextBox _log = new() { Multiline = true, ReadOnly = true, WordWrap = false, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };

    /// <summary>
    /// The form quits or installs nothing itself; it raises these events and its owner decides what
    /// happens.
    /// </summary>
    public event Action? QuitRequested;
    public event Action? InstallUpdateRequested;

    /// <summary>Set while quitting; otherwise closing the window only hides it.</summary>
    public bool AllowClose { get; set; }

    public StatusForm(ServerConfig config, Database db, ServerIdentity identity, ChatServer chat,
                      UiLogProvider uiLog, AppUpdater updater)
    {
        _db = db;
        _chat = chat;
        _updater = updater;

        Text = "Cablink Serveur";
        Icon = TrayApp.AppIcon;
        // Layout is suspended while controls are added; sizes are given for 96 DPI and scaled by
        // DPI, so 640×440 becomes 960×660 at 144 DPI.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(640, 440);
        StartPosition = FormStartPosition.CenterScreen;

        var copy = NewButton("Copier");
        // The code is read from config when Copier is clicked, not when the form is built.
        copy.Click += (_, _) => Clipboard.SetText(config.JoinCode);
        var code = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty };
        code.Controls.AddRange([new Label { Text = $"Code d'inscription : {config.JoinCode}", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, copy]);
        // Checked is set in the initializer, before the handler is attached, so opening the window
        // never enables or disables autostart.
        var autostart = new CheckBox { Text = "Démarrer le serveur à l'ouverture de session", AutoSize = true, Checked = Autostart.IsEnabled };
        autostart.CheckedChanged += (_, _) => { if (autostart.Checked) Autostart.Enable(); else Autostart.Disable(); };
        _install.Click += (_, _) => InstallUpdateRequested?.Invoke();
        var quit = NewButton("Quitter le serveur");
        quit.Click += (_, _) => QuitRequested?.Invoke();
        var server = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill, Padding = new Padding(12) };
        server.Controls.AddRange([
            new Label { Text = $"Nom du serveur : {config.Name}", AutoSize = true },
            code,
            new Label { Text = $"Ports : TCP {config.TcpPort}, découverte UDP {config.DiscoveryPort}", AutoSize = true },
            new Label { Text = $"Empreinte du certificat : {CertFingerprint.Short(identity.Fingerprint)}", AutoSize = true },
            _online, autostart, _update, _install, quit]);

        var reset = NewButton("Réinitialiser le mot de passe…");
        // The dialog is disposed after use, and a reset happens only when it returns OK.
        reset.Click += (_, _) => WithSelectedUser(u =>
        {
            using var dialog = new PasswordDialog(u.DisplayName);
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _chat.ResetPassword(u.Id, dialog.Password);
        });
        var delete = NewButton("Supprimer le compte…");
        delete.Click += (_, _) => WithSelectedUser(u =>
        {
            // A single Yes in this prompt deletes the account with no further step.
            if (MessageBox.Show(this, $"Supprimer définitivement le compte de {u.DisplayName} ({u.Username}) et ses messages privés ?",
                    "Cablink Serveur", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                _chat.DeleteUser(u.Id);
        });
        var disconnect = NewButton("Déconnecter");
        disconnect.Click += (_, _) => WithSelectedUser(u => _chat.DisconnectUser(u.Id));
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom };
        actions.Controls.AddRange([reset, delete, disconnect]);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(NewTab("Serveur", server));
        tabs.TabPages.Add(NewTab("Connectés", _connected));
        tabs.TabPages.Add(NewTab("Utilisateurs", _users, actions));
        tabs.TabPages.Add(NewTab("Journal", _log));
        Controls.Add(tabs);
        ResumeLayout(false);
        PerformLayout();

        // Log lines come from any thread: they are appended on the UI thread once the handle exists.
        _log.Lines = uiLog.Lines.ToArray();
        // Lines that arrive before the handle exists are dropped here, since BeginInvoke needs a
        // window handle.
        void OnLine(string line)
        {
            if (IsHandleCreated)
                BeginInvoke(() => _log.AppendText(Environment.NewLine + line));
        }
        uiLog.LineAdded += OnLine;
        // Unsubscribing on FormClosed stops the provider from calling into a form that has been
        // disposed.
        FormClosed += (_, _) => uiLog.LineAdded -= OnLine;
    }

    /// <summary>
    /// Refreshes both the presence and account lists and the update line.
    /// </summary>
    public void RefreshAll()
    {
        RefreshOnline();
        RefreshUpdateState();
    }

    /// <summary>Presence and accounts change together (log-ins, new and deleted accounts).</summary>
    public void RefreshOnline()
    {
        // Both lists are cleared and rebuilt in full, so any selection in them is lost.
        _online.Text = $"Utilisateurs connectés : {_chat.OnlineCount}";
        _connected.Items.Clear();
        foreach (var (user, ips) in _chat.OnlineSnapshot())
            _connected.Items.Add(new ListViewItem([user, ips]));
        _users.Items.Clear();
        foreach (var u in _db.ListUsers())
            _users.Items.Add(new ListViewItem([u.DisplayName, u.Username, _chat.IsOnline(u.Id) ? "connecté" : "hors ligne"]) { Tag = u });
    }

    public void RefreshUpdateState()
    {
        _update.Text = _updater.Ready is { } ready
            ? $"La version {ready.Version} est prête à être installée."
            : "Aucune mise à jour en attente.";
        // With no ready download the button is greyed, so InstallUpdateRequested can only be
        // raised while Ready is set.
        _install.Enabled = _updater.Ready is not null;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user is turned into Hide; Windows shutdown or an application exit
        // still close the form.
        if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    private void WithSelectedUser(Action<UserRecord> action)
    {
        // MultiSelect is off, so the count is 0 or 1; with nothing selected the action is skipped
        // but the lists are still refreshed.
        if (_users.SelectedItems.Count == 1)
            action((UserRecord)_users.SelectedItems[0].Tag);
        RefreshOnline();
    }

    private static Button NewButton(string text) =>
        new() { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10, 3, 10, 3) };

    /// <summary>
    /// Each pair gives a column header and its width in pixels.
    /// </summary>
    private static ListView NewList(params (string Title, int Width)[] columns)
    {
        var list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill };
        foreach (var (title, width) in columns)
            list.Columns.Add(title, width);
        return list;
    }

    /// <summary>
    /// For the Utilisateurs tab, [_users, actions] is added as [actions, _users].
    /// </summary>
    private static TabPage NewTab(string title, params Control[] controls)
    {
        var page = new TabPage(title);
        // Reversed so that a Fill control is docked after the Bottom one and takes what is left.
        page.Controls.AddRange(controls.Reverse().ToArray());
        return page;
    }
}
