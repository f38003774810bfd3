/*
 * Runs the server as a single instance per session with a tray icon. Run takes a named mutex, or
 * wakes the running instance and exits. It then opens the data, may ask to open the firewall, and
 * builds and starts a generic host running the chat, discovery and purge services. Finally it runs
 * the WinForms message loop with a TrayApp as context. The constructor moves host, presence and
 * update events onto the UI thread with BeginInvoke. The shared _exiting flag keeps quitting,
 * updating and unexpected host stops from acting twice, and both exit paths stop the host with a
 * 5-second limit.
 */
namespace Cablink.Server;

using Cablink.Server.Data;
using Cablink.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>Serveur en arrière-plan + icône dans la zone de notification. L'hôte (chat et découverte) vit dans
/// un <see cref="IHost"/> démarré depuis ce même thread.</summary>
public sealed class TrayApp : ApplicationContext
{
    /// <summary>Mutex nommé garantissant une seule instance du serveur dans la session.</summary>
    private const string InstanceMutexName = "Local\\CablinkServer-Instance";
    /// <summary>
    /// Auto-reset event: a second process sets it, and the first process's thread-pool wait then
    /// shows the status window once per signal.
    /// </summary>
    private const string ShowEventName = "Local\\CablinkServer-Show";

    private readonly IHost _host;
    private readonly ChatServer _chat;
    private readonly AppUpdater _updater;
    private readonly NotifyIcon _icon;
    private readonly StatusForm _form;
    /// <summary>
    /// WinForms timer that ticks on the UI thread every 60 000 ms to decide whether a downloaded
    /// update can be installed now.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 60000 };
    private RegisteredWaitHandle? _showWait;
    private bool _exiting;

    /// <summary>
    /// Falls back to the generic system icon when the embedded resource is not found.
    /// </summary>
    private static Icon LoadIcon()
    {
        using var stream = typeof(TrayApp).Assembly.GetManifestResourceStream("cablink-server.ico");
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    public static Icon AppIcon { get; } = LoadIcon();

    /// <summary>Boucle du process tray. <paramref name="startHidden"/> = démarrage automatique (fenêtre cachée).
    /// <paramref name="firstRun"/> affiche le code d'inscription à la première exécution.</summary>
    public static int Run(string dataDir, bool startHidden, bool firstRun)
    {
        // The "Local\\" prefix scopes the name to the current Windows session. The mutex stays
        // owned until Run returns, because the using disposes it last.
        using var instance = new Mutex(initiallyOwned: true, InstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            // Une instance tourne déjà : on lui demande d'afficher son interface, puis on rend la main.
            try
            {
                // The event is only created after the first instance has started its host. Until
                // then OpenExisting throws, and the exception is ignored; this process exits with
                // 0 in both cases.
                using var show = EventWaitHandle.OpenExisting(ShowEventName);
                show.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            { }
            return 0;
        }

        // Must run before any form or message box is created, so the visual and DPI settings apply
        // to them.
        ApplicationConfiguration.Initialize();

        ServerRuntime runtime;
        ServerIdentity identity;
        try
        {
            runtime = ServerRuntime.Open(dataDir);
            identity = ServerIdentity.LoadOrCreate(dataDir, runtime.Config.Name);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Impossible d'ouvrir les données du serveur ({dataDir}) :\n\n{ex.Message}",
                "Cablink Serveur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Declared before the host, so it is disposed after the host and the tray app, once the
        // services no longer use the database.
        using var db = runtime.Database;
        var config = runtime.Config;

        // Première ouverture d'un serveur installé : proposer d'ouvrir le pare-feu, sans quoi les autres postes
        // ne trouvent pas le serveur.
        var updater = new AppUpdater("server");
        // FirewallPrompted is saved before the question is asked, so answering No or refusing
        // elevation never brings the prompt back.
        if (updater.IsInstalled && !config.FirewallPrompted && !Firewall.IsConfigured())
        {
            config.FirewallPrompted = true;
            config.Save();
            if (MessageBox.Show("Pour que les autres postes trouvent ce serveur, le pare-feu Windows doit autoriser Cablink.\n\n" +
                    "Windows va demander l'autorisation d'un administrateur. Configurer le pare-feu maintenant ?",
                    "Cablink Serveur", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Firewall.Configure(config.TcpPort, config.DiscoveryPort);
        }

        HostApplicationBuilder builder = new HostApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Removes the default providers so UiLogProvider is the only output. Categories starting
        // with "Microsoft" are kept only from Warning upwards.
        builder.Logging.ClearProviders();
        var uiLog = new UiLogProvider(Path.Combine(dataDir, "server.log"));
        builder.Logging.AddProvider(uiLog);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

        // ChatServer est enregistré en singleton et le hosted service résout cette même instance : l'interface
        // et l'hôte partagent le même objet (pas de second écouteur).
        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton(db);
        builder.Services.AddSingleton(identity);
        builder.Services.AddSingleton<ChatServer>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ChatServer>());
        builder.Services.AddHostedService<DiscoveryResponder>();
        builder.Services.AddHostedService<PurgeService>();

        using IHost host = builder.Build();
        try
        {
            // Blocks the UI thread until every hosted service has started. A failure such as the
            // TCP port already being in use ends the process with exit code 1.
            host.StartAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Le serveur n'a pas pu démarrer :\n{ex.Message}\n\n" +
                $"Un autre serveur Cablink utilise peut-être déjà le port {config.TcpPort} sur ce poste.",
                "Cablink Serveur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Événement nommé qu'une seconde instance signale pour faire afficher la fenêtre.
        using var showEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ShowEventName);
        // Created only after the host has started, because the constructor resolves ChatServer and
        // IHostApplicationLifetime from the running host.
        using var app = new TrayApp(config, db, identity, host, uiLog, updater, showEvent);
        if (!startHidden)
            app.ShowStatus();
        if (firstRun)
            app.ShowBalloon("Cablink Serveur est installé", $"Code d'inscription à donner aux utilisateurs : {config.JoinCode}");
        // Blocks until Quit calls ExitThread. The using declarations then dispose the app, the
        // event, the host, the database and the mutex, in that order.
        Application.Run(app);
        return 0;
    }

    /// <summary>
    /// Wires the form, tray menu, presence updates, show signal, host-stopping handler and update
    /// scheduling. Every callback that can come from another thread goes through _form.BeginInvoke.
    /// </summary>
    private TrayApp(ServerConfig config, Database db, ServerIdentity identity,
                    IHost host, UiLogProvider uiLog, AppUpdater updater, EventWaitHandle showEvent)
    {
        _host = host;
        // Resolves the same singleton the host runs, so presence counts and events come from the
        // live listener.
        _chat = host.Services.GetRequiredService<ChatServer>();
        _updater = updater;
        _form = new StatusForm(config, db, identity, _chat, uiLog, updater);
        _form.QuitRequested += Quit;
        _form.InstallUpdateRequested += () => _ = ApplyUpdateAsync();

        // Création immédiate du handle de la fenêtre sur le thread de l'interface : BeginInvoke peut ensuite être
        // appelé depuis d'autres threads.
        _ = _form.Handle;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir Cablink Serveur", null, (_, _) => ShowStatus()).Font =
            new Font(menu.Font, FontStyle.Bold);
        menu.Items.Add("Copier le code d'inscription", null, (_, _) => Clipboard.SetText(config.JoinCode));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter le serveur", null, (_, _) => Quit());
        _icon = new NotifyIcon { Icon = AppIcon, Visible = true, ContextMenuStrip = menu };
        _icon.DoubleClick += (_, _) => ShowStatus();
        _icon.BalloonTipClicked += (_, _) => ShowStatus();
        UpdateTrayText();

        // PresenceChanged may be raised off the UI thread. BeginInvoke runs the tray text update
        // on the UI thread.
        _chat.PresenceChanged += () => _form.BeginInvoke(UpdateTrayText);
        // executeOnlyOnce is false, so the wait re-arms after each signal. It is unregistered in
        // Dispose before Run disposes the event.
        _showWait = ThreadPool.RegisterWaitForSingleObject(showEvent,
            (_, _) => _form.BeginInvoke(ShowStatus), null, Timeout.Infinite, false);

        // Si l'hôte s'arrête tout seul (erreur d'E/S, etc.), on ferme tout - sinon l'icône reste là pour rien.
        host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() =>
        {
            // When Quit or an update stops the host, _exiting is already true. Only an unexpected
            // stop shows the error and closes the app.
            if (!_exiting)
                _form.BeginInvoke(() =>
                {
                    MessageBox.Show("Le serveur Cablink s'est arrêté suite à une erreur. Consultez l'onglet Journal ou server.log.",
                        "Cablink Serveur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Quit();
                });
        });

        // Mises à jour : vérification toutes les 3 heures ; un timer installe la version prête dès que personne
        // n'est connecté, ou entre 2 h et 5 h.
        _updater.UpdateReady += asset => _form.BeginInvoke(() =>
        {
            _form.RefreshUpdateState();
            ShowBalloon("Mise à jour de Cablink Serveur",
                $"La version {asset.Version} est prête. Elle sera installée dès qu'aucun utilisateur ne sera connecté.");
        });
        // Started without awaiting; it keeps checking in the background and raises UpdateReady
        // when a version is downloaded.
        _ = _updater.RunPeriodicChecksAsync(TimeSpan.FromHours(3));
        _updateTimer.Tick += (_, _) =>
        {
            // Uses local time. With an update ready and 3 users online, a tick at 14:00 waits,
            // while a tick at 03:30 installs anyway. The window covers 2:00 to 4:59, since hour 5
            // is excluded.
            if (_updater.Ready is not null && (_chat.OnlineCount == 0 || DateTime.Now.Hour is >= 2 and < 5))
                _ = ApplyUpdateAsync();
        };
        _updateTimer.Start();
    }

    public void ShowStatus()
    {
        _form.RefreshAll();
        _form.Show();
        // A minimized window must be restored before Activate can bring it forward.
        if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal;
        _form.Activate();
    }

    public void ShowBalloon(string title, string text) => _icon.ShowBalloonTip(8000, title, text, ToolTipIcon.Info);

    private void UpdateTrayText()
    {
        int n = _chat.OnlineCount;
        string text = "Cablink Serveur — " + n switch { 1 => "1 utilisateur connecté", 0 => "aucun utilisateur connecté", _ => $"{n} utilisateurs connectés" };
        // The text is cut to 63 characters. The counts produced above stay well under that, so the
        // cut only matters for unusually long texts.
        _icon.Text = text.Length > 63 ? text[..63] : text; // limite du NotifyIcon
        _form.RefreshOnline();
    }

    /// <summary>Redémarre avec la mise à jour, après avoir laissé à l'hôte le temps de s'arrêter.</summary>
    private async Task ApplyUpdateAsync()
    {
        // _exiting is set before any await, so a second timer tick or menu request arriving while
        // the host stops returns here at once.
        if (_exiting || _updater.Ready is null) return;
        _exiting = true;
        _updateTimer.Stop();
        // Because _exiting is already true, the ApplicationStopping handler does not show the
        // error box during this planned stop.
        await StopHostAsync();
        _icon.Visible = false;
        // Passes --minimized to the restarted process, the same argument Autostart writes into the
        // logon command.
        _updater.ApplyAndRestart(["--minimized"]);
    }

    private async Task StopHostAsync()
    {
        // Stopping gets at most 5 seconds. Timeouts and service errors are swallowed so that
        // quitting or updating always goes on.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // ConfigureAwait(false) lets the continuation run off the UI thread, so Quit can block on
        // GetResult there without waiting on itself.
        try { await _host.StopAsync(cts.Token).ConfigureAwait(false); }
        catch (Exception) { /* arrêt incomplet ou délai dépassé : on continue */ }
    }

    private void Quit()
    {
        // Returns only when an earlier Quit or update has already hidden the icon. A quit that
        // begins while an update is still stopping the host continues.
        if (_exiting && !_icon.Visible) return;
        _exiting = true;
        _updateTimer.Stop();
        _icon.Visible = false;
        // Set before Close so the status form is allowed to close during shutdown.
        _form.AllowClose = true;
        _form.Close();
        // Blocks the UI thread for up to 5 seconds while the host stops, then ExitThread ends
        // Application.Run.
        StopHostAsync().GetAwaiter().GetResult();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unregistering first means no show callback can post to a form that is being
            // disposed.
            _showWait?.Unregister(null);
            _icon.Dispose();
            _form.Dispose();
            _updateTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
