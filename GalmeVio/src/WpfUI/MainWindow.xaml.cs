/*
 * Runs the main window of a remote-control client. At startup it reads a local license, connects
 * to a signaling hub, and falls back to a server-side trial check. The user then logs into an
 * account by password or fingerprint, browses and organises the account's machines and groups, and
 * opens one tab per remote session. Each SessionOnglet owns a WebRtcSession; its events (frames,
 * control replies, file transfers, chat, clipboard) are marshalled to the dispatcher and applied
 * to that tab, and only the active tab drives the shared on-screen views. _ongletActif is shared
 * state read by almost every handler. Closing a tab disposes its session first, and the window
 * falls back to the machine list or the login screen once no tab remains.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using GalmeVio.Core;
using GalmeVio.Data;
using GalmeVio.Licensing;
using GalmeVio.Networking;
using BraneRo;
using Key = System.Windows.Input.Key;

namespace GalmeVio.WpfUI;

public partial class MainWindow : Window
{
    /// <summary>
    /// License file read at startup and verified against this machine's id; if it is absent or
    /// fails verification, the server's free-trial answer decides what happens next.
    /// </summary>
    private const string CheminLicenceLocale = @"C:\ProgramData\xdlic_XRC.dat";
    /// <summary>
    /// Base address shared by the signaling hub, the help-text endpoint and the logo upload. The
    /// environment variable wins over the default, and it is read once when the type initialises,
    /// so a change only applies after a restart.
    /// </summary>
    private static readonly string UrlService = Environment.GetEnvironmentVariable("GALMEVIO_SERVICE") ?? "https://service.example";

    /// <summary>
    /// Computed once in the constructor and reused for the license check, the trial request and the
    /// id shown on the login screen.
    /// </summary>
    private readonly string _monMachineId;
    /// <summary>
    /// Stays null until VerifierAutorisationEtDemarrerAsync builds it on Loaded; later handlers
    /// dereference it with the null-forgiving operator, so they rely on startup having reached that
    /// point.
    /// </summary>
    private SignalingClient? _signalisation;
    /// <summary>
    /// One entry per open remote session, bound to the tab strip; server messages find their tab
    /// here by SessionId.
    /// </summary>
    private readonly ObservableCollection<SessionOnglet> _onglets = new();
    /// <summary>
    /// Tab whose image, transfers and chat are bound to the shared views; null while the machine
    /// list or login screen is showing, and every input handler returns early in that case.
    /// </summary>
    private SessionOnglet? _ongletActif;
    /// <summary>
    /// Timestamped messages bound to the anomalies panel; entries are only ever appended, on the UI
    /// thread.
    /// </summary>
    private readonly ObservableCollection<string> _anomalies = new();
    /// <summary>
    /// Machines of the logged-in account; the constructor groups its default view by GroupeAffiche,
    /// so rebuilding this collection also rebuilds the group headers.
    /// </summary>
    private readonly ObservableCollection<PosteCompteViewModel> _postesCompte = new();
    /// <summary>
    /// One instance handed to every WebRtcSession, so all tabs share it; OnClosed stops everything
    /// it runs.
    /// </summary>
    private readonly PartageEcranMutualiseService _partageEcranMutualise = new();
    /// <summary>
    /// Set while RafraichirVueAccesNonSurveille writes IsChecked itself, so the Checked handlers do
    /// not take that programmatic change for a user request and send an activation or deactivation.
    /// </summary>
    private bool _ansRadioEnCoursInitialisation;
    /// <summary>
    /// Same guard as above, for the screen-sharing radio buttons rewritten by
    /// RafraichirVuePartageEcran.
    /// </summary>
    private bool _partageEcranRadioEnCoursInitialisation;
    /// <summary>
    /// Five-second machine-list refresh; null when stopped, and replaced rather than reused on each
    /// restart.
    /// </summary>
    private DispatcherTimer? _minuteurRafraichissementListe;
    /// <summary>
    /// True only after a successful account login; RevenirEcranConnexion uses it to know the
    /// license badge was set by the account and must be hidden again.
    /// </summary>
    private bool _autoriseParCompte;
    /// <summary>
    /// Chooses where RetournerMondeAdministration lands when the last tab closes: the machine list
    /// when true, the login screen otherwise.
    /// </summary>
    private bool _compteConnecte;
    private TypeCompte _typeCompteConnecte;
    private readonly ObservableCollection<IdentifiantInfo> _identifiants = new();
    /// <summary>
    /// Identifier open in the details view; BtnEnregistrerIdentifiant_Click compares against its
    /// Alias to send only changed fields.
    /// </summary>
    private IdentifiantInfo? _identifiantEnEdition;
    /// <summary>
    /// Mirrors the logs checkbox; SignalerDiagnostic drops messages while it is false.
    /// </summary>
    private bool _afficherLogs;
    /// <summary>
    /// Set only when the update check reports a newer version with a download URL; the banner click
    /// does nothing while it is null.
    /// </summary>
    private string? _urlMiseAJour;
    /// <summary>
    /// Blocks a second download while one is running; reset only on failure, because success closes
    /// the window.
    /// </summary>
    private bool _telechargementMiseAJourEnCours;

    /// <summary>
    /// Expanded width of a side column. BtnBasculerGauche_Click treats any width at or below the
    /// folded width as folded, so these two values must stay ordered.
    /// </summary>
    private const double LargeurPanneauLateral = 220;
    private const double LargeurPanneauReplie = 36;
    private AideConnexionWindow? _fenetreAide;
    /// <summary>
    /// Result of the fingerprint-availability probe run after Loaded; false until then, so the
    /// login screen starts in manual mode.
    /// </summary>
    private bool _empreinteDisponible;
    /// <summary>
    /// When true, automatic fingerprint login is skipped. The fingerprint flow re-reads it after
    /// each dialog or await and abandons itself if the user switched to manual in the meantime.
    /// </summary>
    private bool _modeManuelDemande;
    /// <summary>
    /// Machine whose password was requested because direct reconnection from the list failed; the
    /// add-machine button chains a connection when the typed id equals it.
    /// </summary>
    private string? _reconnexionEnAttentePosteId;
    /// <summary>
    /// Machine shown in the right-hand details panel; cleared when that panel is closed, and the
    /// combo and rename handlers do nothing while it is null.
    /// </summary>
    private string? _posteEnEditionId;
    /// <summary>
    /// Suppresses CmbGroupePosteDetails_SelectionChanged while OuvrirDetailsPoste fills the combo,
    /// so opening details never reassigns the machine's group.
    /// </summary>
    private bool _comboGroupeEnCoursInitialisation;
    /// <summary>
    /// Group shown in the right-hand details panel; the rename handler does nothing while it is
    /// null.
    /// </summary>
    private string? _groupeEnEditionId;

    public MainWindow()
    {
        InitializeComponent();

        // Both side columns start fully hidden so only the login view shows; a successful login
        // widens them to the folded width.
        ColGauche.Width = new GridLength(0);
        ColDroite.Width = new GridLength(0);

        // A custom icon is used only if one resolves and loads; any load error is swallowed and
        // the default window icon stays.
        var cheminIcone = CymeDorRemoteWindowsShared.IconePersonnaliseeStore.ResoudreCheminIcone(AppContext.BaseDirectory);
        if (cheminIcone is not null)
        {
            try { Icon = BitmapFrame.Create(new Uri(cheminIcone)); }
            catch { }
        }

        var versionLocale = Assembly.GetExecutingAssembly().GetName().Version;
        if (versionLocale is not null)
        {
            Title = $"{Title} — v{versionLocale.ToString(4)}";
        }

        if (versionLocale is not null)
        {
            // Started without awaiting; the check marshals its own UI updates through the
            // dispatcher and reports errors itself.
            _ = VerifierMiseAJourAsync(versionLocale);
        }

        // Prefills the login fields from the remembered account; the checkbox handler is called
        // right after so the email box's enabled state matches the prefilled text.
        var compteMemorise = CompteMemoriseStore.Charger();
        if (compteMemorise is not null)
        {
            TxtEmailIdentification.Text = compteMemorise.Email;
            TxtIdentifiantIdentification.Text = compteMemorise.Identifiant;
        }
        ChkMemoriserCompte_Changed(this, new RoutedEventArgs());

        _monMachineId = MachineId.Obtenir();
        TxtMachineId.Text = $"Identifiant de ce poste (pour l'émission de licence) : {_monMachineId}";
        ListeAnomalies.ItemsSource = _anomalies;
        ListPostesCompte.ItemsSource = _postesCompte;
        ListeOnglets.ItemsSource = _onglets;
        ListeIdentifiants.ItemsSource = _identifiants;
        // Grouping the default view by display group name makes the machine list show one header
        // per group, including a header for "Aucun groupe".
        CollectionViewSource.GetDefaultView(_postesCompte)
            .GroupDescriptions.Add(new PropertyGroupDescription("GroupeAffiche"));

        // Order matters: the signaling client must exist before the fingerprint flow, because that
        // flow may log in straight away through _signalisation.
        Loaded += async (_, _) =>
        {
            await VerifierAutorisationEtDemarrerAsync();
            await InitialiserEmpreinteDisponibiliteAsync();
        };

        // Once a second, writes the active tab's received and decoded frame counters and last
        // connection state into the diagnostic line, or clears it when no tab is active.
        var minuteur = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        minuteur.Tick += (_, _) =>
        {
            TxtDiagnostic.Text = _ongletActif is null ? "" :
                $"Reçues: {_ongletActif.Session.ImagesRecuesBrutes} · Décodées: {_ongletActif.Session.ImagesDecodeesAvecSucces} · {_ongletActif.DernierEtat}";
        };
        minuteur.Start();
    }

    /// <summary>
    /// Callable from any thread because the whole body runs through Dispatcher.Invoke. Scrolling is
    /// queued at Background priority so it runs after layout has taken in the new entry; otherwise
    /// it would scroll to the previous end.
    /// </summary>
    private void SignalerAnomalie(string message)
    {
        Dispatcher.Invoke(() =>
        {
            _anomalies.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
            PanneauAnomalies.Visibility = Visibility.Visible;
            Dispatcher.BeginInvoke(new Action(() => DefilementAnomalies.ScrollToEnd()),
                System.Windows.Threading.DispatcherPriority.Background);
        });
    }

    private void ChkAfficherLogs_Changed(object sender, RoutedEventArgs e)
    {
        _afficherLogs = ChkAfficherLogs.IsChecked == true;
    }

    /// <summary>Signale une anomalie/un diagnostic de fiabilité (overlay de logs) - silencieux si l'utilisateur n'a pas activé l'affichage des logs.</summary>
    private void SignalerDiagnostic(string message)
    {
        // Unlike SignalerAnomalie, which always shows, this drops the message entirely when logs
        // are off; nothing is buffered for later.
        if (!_afficherLogs) return;
        SignalerAnomalie(message);
    }

    /// <summary>
    /// An error is reported but does not stop the method. The banner appears only when the result
    /// both reports a newer version and carries a download URL, which is kept in _urlMiseAJour for
    /// the click handler.
    /// </summary>
    private async Task VerifierMiseAJourAsync(Version versionLocale)
    {
        var resultat = await MiseAJourVerificateur.VerifierAsync("control", versionLocale);
        if (resultat.Erreur is not null)
        {
            SignalerAnomalie($"Vérification de mise à jour impossible : {resultat.Erreur}");
        }

        if (!resultat.DisponibleNouvelleVersion || resultat.UrlTelechargement is null)
        {
            return;
        }

        _urlMiseAJour = resultat.UrlTelechargement;
        Dispatcher.Invoke(() =>
        {
            TxtMiseAJourDisponible.Text = $"Une nouvelle version ({resultat.VersionServeur}) est disponible — cliquez pour l'installer.";
            BandeauMiseAJour.Visibility = Visibility.Visible;
        });
    }

    /// <summary>
    /// Downloads the installer, launches it through the shell and closes this window. On failure
    /// the banner shows the error and the guard is cleared, so another click retries.
    /// </summary>
    private async void TxtMiseAJourDisponible_Click(object sender, MouseButtonEventArgs e)
    {
        if (_urlMiseAJour is null || _telechargementMiseAJourEnCours)
        {
            return;
        }

        _telechargementMiseAJourEnCours = true;
        TxtMiseAJourDisponible.Text = "Téléchargement de la mise à jour en cours...";

        try
        {
            var cheminInstalleur = await MiseAJourVerificateur.TelechargerAsync(_urlMiseAJour, "Installeur_GalmeVio.exe");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = cheminInstalleur,
                UseShellExecute = true
            });
            Close();
        }
        catch (Exception ex)
        {
            TxtMiseAJourDisponible.Text = $"Échec du téléchargement : {ex.Message}";
            _telechargementMiseAJourEnCours = false;
        }
    }

    /// <summary>
    /// Reads and verifies the license, builds the signaling client and subscribes all hub events
    /// before starting the connection. Each handler marshals to the UI thread. An SDP answer or ICE
    /// candidate goes to the tab with the same SessionId, and messages for unknown sessions are
    /// ignored. If the hub cannot be reached the window closes. Without a valid license the
    /// server's trial answer is asked for: a refusal leaves the login view as it is, and a failure
    /// to ask closes the window.
    /// </summary>
    private async Task VerifierAutorisationEtDemarrerAsync()
    {
        var licence = LicenseFile.Lire(CheminLicenceLocale);
        var licenceValide = licence is not null && LicenseVerifier.Verifier(licence, _monMachineId);

        _signalisation = new SignalingClient(UrlService + "/hub/signaling");
        _signalisation.SdpRecu += msg => Dispatcher.Invoke(() =>
        {
            var onglet = _onglets.FirstOrDefault(o => o.SessionId == msg.SessionId);
            onglet?.Session.RecevoirReponse(msg.Sdp);
        });
        _signalisation.CandidatIceRecu += msg => Dispatcher.Invoke(() =>
        {
            var onglet = _onglets.FirstOrDefault(o => o.SessionId == msg.SessionId);
            onglet?.Session.AjouterCandidatIce(msg.Candidate, msg.SdpMid, msg.SdpMLineIndex);
        });
        // The server ending a session closes and removes the matching tab exactly as a local
        // disconnect would, except nothing is sent back.
        _signalisation.SessionTerminee += sessionId => Dispatcher.Invoke(() => TerminerSessionParId(sessionId));
        // Revocation shows a warning and then returns the whole window to the login screen, ending
        // every session.
        _signalisation.CompteRevoque += () => Dispatcher.Invoke(TraiterCompteRevoque);
        try
        {
            await _signalisation.DemarrerAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Impossible de joindre le serveur :\n{ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }

        if (!licenceValide)
        {
            try
            {
                var essai = await _signalisation.VerifierEssaiGratuitAsync(_monMachineId);
                if (!essai.Autorise)
                {
                    // No further action on refusal: the window stays usable for account login,
                    // which is another way to become authorised.
                    return; // écran d'identification déjà visible, pas besoin de bloquer la fenêtre
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Impossible de vérifier la licence/l'essai (serveur injoignable) :\n{ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }
    }

    /// <summary>
    /// Shows the badge with the resource brush SuccessBrush when active, ErrorBrush otherwise; both
    /// keys must exist in the window's resources or FindResource throws.
    /// </summary>
    private void DefinirBadgeLicence(bool actif, string texte)
    {
        BadgeLicence.Visibility = Visibility.Visible;
        BadgeLicence.Background = (Brush)FindResource(actif ? "SuccessBrush" : "ErrorBrush");
        TxtBadgeLicence.Text = texte;
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, as 64 uppercase hex characters. Machine passwords and memorised
    /// secrets go through this before RattacherPosteAsync, so the server receives the hash rather
    /// than the typed text.
    /// </summary>
    private static string Hacher(string valeur) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(valeur)));

    /// <summary>
    /// Enter in the password box reuses the login button's handler, including its empty-field
    /// checks.
    /// </summary>
    private void TxtMotDePasseIdentification_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            BtnIdentification_Click(sender, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Enter in the add-machine password box reuses the add button's handler, including the chained
    /// reconnection.
    /// </summary>
    private void TxtMotDePasseAjout_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            BtnAjouterPoste_Click(sender, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Turns a server connect result into a live tab. It checks the result, creates the
    /// WebRtcSession with the TURN data and the shared screen-share service, adds the tab and makes
    /// it active, subscribes every session event, and only then creates the SDP offer and sends it.
    /// The answer comes back through the SdpRecu handler set up at startup. Any exception clears
    /// the status line and is reported as an anomaly without leaving a tab behind, unless the
    /// failure came after the tab was added.
    /// </summary>
    private async Task DemarrerSessionDepuisResultatAsync(ConnectResult resultat, string id)
    {
        try
        {
            // All three are needed later: Turn builds the session, and SessionId tags the tab and
            // every message sent to the hub.
            if (!resultat.Success || resultat.Turn is null || resultat.SessionId is null)
            {
                TxtStatut.Text = "";
                SignalerAnomalie($"Échec de connexion : {resultat.Error ?? "raison inconnue"}");
                return;
            }

            // Null when the machine is not in the account list, e.g. after a fresh add before
            // refresh; the badge then stays hidden because only true shows it.
            var posteEstEnAns = _postesCompte.FirstOrDefault(p => p.PersistentId == id)?.EstEnAns;
            var session = new WebRtcSession(resultat.Turn, _partageEcranMutualise);
            var onglet = new SessionOnglet(resultat.SessionId, id, session)
            {
                PosteEstEnAns = posteEstEnAns,
                Libelle = _postesCompte.FirstOrDefault(p => p.PersistentId == id)?.Affiche ?? id
            };
            _onglets.Add(onglet);
            DefinirOngletActif(onglet);

            // Locally gathered ICE candidates are forwarded with null mid and line index; only the
            // candidate string is sent.
            session.CandidatIceGenere += candidat => _signalisation!.EnvoyerCandidatIceAsync(
                new IceCandidateMessage(resultat.SessionId, candidat, null, null));
            // BeginInvoke queues the draw and returns at once instead of waiting for the UI
            // thread, unlike the other session events below, which use Invoke.
            session.ImageRecue += (largeur, hauteur, bgra) => Dispatcher.BeginInvoke(new Action(() => AfficherImage(onglet, largeur, hauteur, bgra)));
            // On connection the machine list and its auto-refresh stop, the remote area turns
            // black, and the side panel switches to session controls. The clipboard timer for this
            // tab is created here, so clipboard sync only exists for connected tabs, and it starts
            // only if this tab is still the active one.
            session.Connecte += () => Dispatcher.Invoke(() =>
            {
                TxtStatut.Text = "";
                AfficherListePostes(false);
                ArreterRafraichissementListeAuto();
                BordureEcranDistant.Background = Brushes.Black;
                // Only the first connected tab switches the window to the maximised session
                // layout; later tabs reuse it.
                if (_onglets.Count == 1)
                {
                    VueIdentification.Visibility = Visibility.Collapsed;
                    ResizeMode = ResizeMode.CanResizeWithGrip;
                    WindowState = WindowState.Maximized;
                    // On prend la main sur l'affichage complet : on cache explicitement
                    // toutes les vues (+ la marque en haut) ; l'affichage se fera ensuite
                    // uniquement via AfficherControleLateralPourSession().
                    VueGroupes.Visibility = Visibility.Collapsed;
                    VueAffiliationClient.Visibility = Visibility.Collapsed;
                    VueTransferts.Visibility = Visibility.Collapsed;
                    VueChat.Visibility = Visibility.Collapsed;
                    VueAffichageEcran.Visibility = Visibility.Collapsed;
                    TxtTitreBandeauGauche.Visibility = Visibility.Collapsed;
                    LogoBandeauGauche.Visibility = Visibility.Visible;
                }
                AfficherControleLateralPourSession();
                RafraichirAffichageOngletActif();
                // Pushes the current state of the definition-adjustment checkbox so the new peer
                // matches the setting the user already sees.
                session.EnvoyerAjustementDefinition(ChkAjusterDefinition.IsChecked == true);
                // Resetting the last known text means the first tick sends whatever text is on the
                // local clipboard to the newly connected machine.
                onglet.DernierPressePapierConnu = null;
                onglet.MinuteurPressePapier = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                onglet.MinuteurPressePapier.Tick += (_, _) => VerifierPressePapierLocal();
                if (ReferenceEquals(_ongletActif, onglet))
                {
                    onglet.MinuteurPressePapier.Start();
                }
            });
            // Not marshalled: DernierEtat is only stored here and read later by the one-second
            // diagnostic timer.
            session.EtatChange += etat => onglet.DernierEtat = etat;
            session.Diagnostic += msg => Dispatcher.Invoke(() => SignalerDiagnostic(msg));
            session.MessageRecu += msg => Dispatcher.Invoke(() => TraiterMessageRecu(onglet, msg));
            session.TransfertDemarre += nom => Dispatcher.Invoke(() => GererTransfertDemarre(onglet, nom));
            session.ProgressionTransfert += (recus, total) => Dispatcher.Invoke(() => GererProgressionTransfert(onglet, recus, total));
            session.TransfertRecu += chemin => Dispatcher.Invoke(() => GererTransfertRecu(onglet, chemin));
            session.ErreurTransfert += msg => Dispatcher.Invoke(() => GererErreurTransfert(onglet, msg));
            session.MessageChatRecu += texte => Dispatcher.Invoke(() => GererMessageChatRecu(onglet, texte));

            // The offer is created after every subscription so that events raised during
            // negotiation already have handlers.
            var sdpOffre = await session.CreerOffreAsync();
            await _signalisation!.EnvoyerSdpAsync(new SdpMessage(resultat.SessionId, "offer", sdpOffre));
        }
        catch (Exception ex)
        {
            TxtStatut.Text = "";
            SignalerAnomalie($"Erreur de connexion : {ex.Message}");
        }
    }

    /// <summary>
    /// Frames for a tab that is not active are dropped, not stored, so switching back shows that
    /// tab's last drawn bitmap until the next frame arrives. The buffer is written as Bgr24, 3
    /// bytes per pixel: a 1920x1080 frame needs at least 6,220,800 bytes, and a shorter buffer is
    /// reported and skipped. The bitmap is recreated and rebound only when the size changes.
    /// </summary>
    private void AfficherImage(SessionOnglet onglet, int largeur, int hauteur, byte[] bgr)
    {
        if (!ReferenceEquals(_ongletActif, onglet))
        {
            // L'utilisateur peut pendant ce temps avoir changé d'onglet.
            return;
        }

        if (bgr.Length < largeur * hauteur * 3)
        {
            SignalerAnomalie($"Image ignorée (tampon incohérent : {bgr.Length} octets pour {largeur}x{hauteur}).");
            return;
        }

        if (onglet.Bitmap is null || onglet.Bitmap.PixelWidth != largeur || onglet.Bitmap.PixelHeight != hauteur)
        {
            onglet.Bitmap = new WriteableBitmap(largeur, hauteur, 96, 96, PixelFormats.Bgr24, null);
            ImgEcranDistant.Source = onglet.Bitmap;
        }

        onglet.Bitmap.Lock();
        // Stride is the row width in bytes, width times 3, matching the Bgr24 layout checked
        // above.
        onglet.Bitmap.WritePixels(new Int32Rect(0, 0, largeur, hauteur), bgr, largeur * 3, 0);
        onglet.Bitmap.Unlock();
    }

    /// <summary>
    /// Switches which tab drives the shared views; null shows no session. The previous tab's
    /// clipboard timer stops so only the visible tab is polled, each tab's Actif flag is rewritten,
    /// and the new tab's unread flag is cleared. Its timer starts only if it already exists, which
    /// it does only after connection.
    /// </summary>
    private void DefinirOngletActif(SessionOnglet? onglet)
    {
        if (_ongletActif is not null && !ReferenceEquals(_ongletActif, onglet))
        {
            // Le presse-papiers local ne doit être surveillé que pour l'onglet affiché à l'écran
            _ongletActif.MinuteurPressePapier?.Stop();
        }

        _ongletActif = onglet;
        foreach (var o in _onglets)
        {
            o.Actif = ReferenceEquals(o, onglet);
        }

        if (onglet is not null)
        {
            // L'utilisateur regarde cet onglet : la notification "non lu" côté barre d'onglets disparaît.
            onglet.NotificationEnAttente = false;
        }

        onglet?.MinuteurPressePapier?.Start();
        RafraichirAffichageOngletActif();
    }

    /// <summary>
    /// Rebinds image, transfers and chat to the active tab and refreshes the badges and the two
    /// option panels; with no tab every binding becomes null and the disconnect button is disabled.
    /// </summary>
    private void RafraichirAffichageOngletActif()
    {
        ImgEcranDistant.Source = _ongletActif?.Bitmap;
        ListeTransferts.ItemsSource = _ongletActif?.Transferts;
        ListeChat.ItemsSource = _ongletActif?.MessagesChat;
        BtnDeconnecter.IsEnabled = _ongletActif is not null;
        DefinirVoyant(BadgeConnexion, _ongletActif is not null);
        DefinirVoyant(BadgeNonSurveille, _ongletActif?.PosteEstEnAns == true);
        // This refresh also clears the input-lock veil, so switching tabs always removes a pending
        // Ans lock from the screen.
        RafraichirVueAccesNonSurveille();
        RafraichirVuePartageEcran();
    }

    /// <summary>
    /// Teardown runs before removal so the tab still exists while its session is disposed. If it
    /// was active, the last remaining tab takes over; when none remain, the window returns to the
    /// administration view.
    /// </summary>
    private void FermerEtRetirerOnglet(SessionOnglet onglet)
    {
        FermerOnglet(onglet);
        _onglets.Remove(onglet);
        if (ReferenceEquals(_ongletActif, onglet))
        {
            DefinirOngletActif(_onglets.LastOrDefault());
        }
        if (_onglets.Count == 0)
        {
            RetournerMondeAdministration();
        }
    }

    /// <summary>
    /// Unknown ids are ignored, so a server end notice for a tab already closed locally does
    /// nothing.
    /// </summary>
    private void TerminerSessionParId(string sessionId)
    {
        var onglet = _onglets.FirstOrDefault(o => o.SessionId == sessionId);
        if (onglet is null) return;
        FermerEtRetirerOnglet(onglet);
    }

    /// <summary>
    /// Releases everything a tab holds without removing it from the collection. It closes the tab's
    /// screen-share bar and restores the window, leaves full screen, disposes the session, and
    /// stops the clipboard timer. If this tab is showing, the status line keeps
    /// StatutFinalPersistant, so an Ans result stays visible after the session ends.
    /// </summary>
    private void FermerOnglet(SessionOnglet onglet)
    {
        if (onglet.BarrePartageEcran is not null)
        {
            onglet.BarrePartageEcran.Close();
            onglet.BarrePartageEcran = null;
            WindowState = WindowState.Normal;
        }

        // Full screen belongs to the window, not the tab, so closing any tab, even a background
        // one, leaves it.
        if (_pleinEcranActif)
        {
            DesactiverPleinEcran();
        }

        onglet.Session.Dispose();
        if (ReferenceEquals(onglet, _ongletActif))
        {
            TxtStatut.Text = onglet.StatutFinalPersistant ?? "Session terminée.";
        }
        onglet.MinuteurPressePapier?.Stop();
        onglet.MinuteurPressePapier = null;
        onglet.DernierPressePapierConnu = null;
        onglet.Bitmap = null;
        onglet.EntreeVerrouilleePendantAns = false;
    }

    /// <summary>
    /// Landing view once no session remains. A logged-in account gets its machine list back with an
    /// immediate refresh and the five-second timer; otherwise the login view reappears. Either way
    /// the left panel folds back to its menu.
    /// </summary>
    private void RetournerMondeAdministration()
    {
        BordureEcranDistant.Background = (Brush)FindResource("BleuClairFondBrush");
        if (_compteConnecte)
        {
            // Compte connecté : on revient à la vraie liste de vos propres postes.
            AfficherListePostes(true);
            _ = RafraichirListePostesCompteAsync();
            DemarrerRafraichissementListeAuto();
        }
        else
        {
            VueIdentification.Visibility = Visibility.Visible;
        }
        BtnDeconnecter.IsEnabled = false;
        TxtTitreBandeauGauche.Visibility = Visibility.Visible;
        LogoBandeauGauche.Visibility = Visibility.Collapsed;
        FermerPanneauLateralGauche();
    }

    /// <summary>
    /// Hides every left-panel view except the menu, folds the column to its narrow width and points
    /// the toggle arrow to expand again.
    /// </summary>
    private void FermerPanneauLateralGauche()
    {
        VueControleLateral.Visibility = Visibility.Collapsed;
        VueTransferts.Visibility = Visibility.Collapsed;
        VueChat.Visibility = Visibility.Collapsed;
        VueAffichageEcran.Visibility = Visibility.Collapsed;
        VueGroupes.Visibility = Visibility.Collapsed;
        VueAffiliationClient.Visibility = Visibility.Collapsed;
        VueMarqueCompte.Visibility = Visibility.Collapsed;
        VueMonCompte.Visibility = Visibility.Collapsed;
        VueMenuGauche.Visibility = Visibility.Visible;
        ColGauche.Width = new GridLength(LargeurPanneauReplie);
        ContenuPanneauGauche.Visibility = Visibility.Collapsed;
        IconBasculerGauche.Data = Geometry.Parse("M7,1 L1,7 L7,13");
    }

    /// <summary>
    /// Hides both right-panel detail views and folds that column; the edited ids are not cleared
    /// here.
    /// </summary>
    private void FermerPanneauLateralDroit()
    {
        VuePosteDetails.Visibility = Visibility.Collapsed;
        VueGroupeDetails.Visibility = Visibility.Collapsed;
        ContenuPanneauDroite.Visibility = Visibility.Collapsed;
        ColDroite.Width = new GridLength(LargeurPanneauReplie);
    }

    /// <summary>
    /// Shows the badge only while the condition holds; Collapsed also frees its layout space.
    /// </summary>
    private static void DefinirVoyant(System.Windows.Controls.Border badge, bool actif)
    {
        badge.Visibility = actif ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sends the Ans activation over the session's control channel; the call returns false when
    /// that channel is not open yet. On success the input veil goes up until the remote reply,
    /// handled in TraiterMessageRecu, refreshes the view and clears it. On failure the refresh puts
    /// the radio buttons back to the tab's real state.
    /// </summary>
    private void DeclencherActivationAns()
    {
        if (_ongletActif is null)
        {
            return;
        }

        if (_ongletActif.Session.EnvoyerActivationNonSurveillee())
        {
            TxtStatut.Text = "Demande d'activation envoyée - en attente d'acceptation sur le poste distant...";
            EntreeVerrouilleePendantAns = true;
        }
        else
        {
            SignalerAnomalie("Échec de l'envoi (activation) : le canal de contrôle n'est pas encore ouvert.");
            RafraichirVueAccesNonSurveille();
        }
    }

    /// <summary>
    /// Mirror of DeclencherActivationAns for deactivation, with the same veil and the same reset on
    /// a failed send.
    /// </summary>
    private void DeclencherDesactivationAns()
    {
        if (_ongletActif is null)
        {
            return;
        }

        if (_ongletActif.Session.EnvoyerDesactivationNonSurveillee())
        {
            TxtStatut.Text = "Demande de désactivation envoyée - en attente d'acceptation sur le poste distant...";
            EntreeVerrouilleePendantAns = true;
        }
        else
        {
            SignalerAnomalie("Échec de l'envoi (désactivation) : le canal de contrôle n'est pas encore ouvert.");
            RafraichirVueAccesNonSurveille();
        }
    }

    /// <summary>
    /// Decodes a text message from the remote control channel. A message starting with "C " carries
    /// clipboard text, and everything after those two characters is kept verbatim, spaces included.
    /// Any other message is split on spaces: the first token picks the case, and cases with a
    /// token-count guard ignore messages of the wrong length. Unknown commands are dropped
    /// silently.
    /// </summary>
    private void TraiterMessageRecu(SessionOnglet onglet, string message)
    {
        if (message.StartsWith("C ", StringComparison.Ordinal))
        {
            AppliquerPressePapierRecu(onglet, message[2..]);
            return;
        }

        var parties = message.Split(' ');
        switch (parties[0])
        {
            // e.g. "ENROLE id secret" splits into exactly three tokens. The secret is remembered
            // per machine so BtnConnecterPoste_Click can later re-attach without asking, and the
            // tab's Ans flag changes only if the id is this tab's machine.
            case "ENROLE" when parties.Length == 3:
                ConnectionHistoryStore.EnregistrerSecret(parties[1], parties[2]);
                if (parties[1] == onglet.PosteId) onglet.PosteEstEnAns = true;
                onglet.StatutFinalPersistant = $"Accès non surveillé activé sur ce poste (identifiant : {parties[1]}).";
                TxtStatut.Text = onglet.StatutFinalPersistant;
                DefinirVoyant(BadgeNonSurveille, true);
                RafraichirVueAccesNonSurveille();
                break;

            case "ECHEC_ACTIVATION":
                // Only the second token is read as the reason, so "ECHEC_ACTIVATION
                // QuotaAnsAtteint" maps to the license-quota message, while an unlisted reason is
                // shown raw.
                var motif = parties.Length > 1 ? parties[1] : "raison inconnue";
                var messageEchec = motif switch
                {
                    "QuotaAnsAtteint" => "Votre licence ne permet plus d'activer l'accès non surveillé sur un poste supplémentaire.",
                    "PosteNonRattache" => "Rattachez d'abord ce poste à votre compte avant d'activer l'accès non surveillé.",
                    _ => $"Échec de l'activation : {motif}"
                };
                SignalerAnomalie(messageEchec);
                RafraichirVueAccesNonSurveille();
                break;

            // Exactly two tokens, "DESACTIVE id"; the remembered secret for that id is erased, so
            // later silent re-attachment from the list is no longer possible.
            case "DESACTIVE" when parties.Length == 2:
                ConnectionHistoryStore.EffacerSecret(parties[1]);
                if (parties[1] == onglet.PosteId) onglet.PosteEstEnAns = false;
                onglet.StatutFinalPersistant = $"Accès non surveillé désactivé sur ce poste (identifiant : {parties[1]}).";
                TxtStatut.Text = onglet.StatutFinalPersistant;
                DefinirVoyant(BadgeNonSurveille, false);
                RafraichirVueAccesNonSurveille();
                break;

            case "ECHEC_DESACTIVATION":
                var motifDesactivation = parties.Length > 1 ? parties[1] : "raison inconnue";
                SignalerAnomalie($"Échec de la désactivation : {motifDesactivation}");
                RafraichirVueAccesNonSurveille();
                break;
        }
    }

    /// <summary>
    /// Tells the server the session ends, then cleans up locally even if that call fails, so the
    /// user can always close a tab.
    /// </summary>
    private async void BtnDeconnecter_Click(object sender, RoutedEventArgs e)
    {
        if (_ongletActif is null)
        {
            return;
        }

        var onglet = _ongletActif;
        if (_signalisation is not null)
        {
            try
            {
                await _signalisation.EnvoyerFinSessionAsync(onglet.SessionId);
            }
            catch
            {
                // Signalisation injoignable : on nettoie quand même localement.
            }
        }

        FermerEtRetirerOnglet(onglet);
    }

    /// <summary>
    /// Shows or hides the machine list and styles its tab header: white with a two-pixel bottom
    /// border in the accent resource brush when selected, the panel background otherwise.
    /// </summary>
    private void AfficherListePostes(bool afficher)
    {
        VueListePostes.Visibility = afficher ? Visibility.Visible : Visibility.Collapsed;
        OngletPostes.Background = afficher ? Brushes.White : (Brush)FindResource("PanelLightBrush");
        OngletPostes.BorderBrush = afficher ? (Brush)FindResource("AccentRedBrush") : Brushes.Transparent;
        OngletPostes.BorderThickness = afficher ? new Thickness(0, 0, 0, 2) : new Thickness(0);
    }

    /// <summary>
    /// The clicked element's DataContext is the tab's SessionOnglet; clicks elsewhere are ignored.
    /// </summary>
    private void Onglet_Click(object sender, MouseButtonEventArgs e)
    {
        var onglet = (sender as FrameworkElement)?.DataContext as SessionOnglet;
        if (onglet is null) return;
        AfficherListePostes(false);
        AfficherControleLateralPourSession();
        DefinirOngletActif(onglet);
    }

    /// <summary>
    /// Switches the left column to the session-controls view, expanded to full width, hiding every
    /// account and sub-view.
    /// </summary>
    private void AfficherControleLateralPourSession()
    {
        VueMenuGauche.Visibility = Visibility.Collapsed;
        VueGroupes.Visibility = Visibility.Collapsed;
        VueAffiliationClient.Visibility = Visibility.Collapsed;
        VueMarqueCompte.Visibility = Visibility.Collapsed;
        VueMonCompte.Visibility = Visibility.Collapsed;
        VueTransferts.Visibility = Visibility.Collapsed;
        VueChat.Visibility = Visibility.Collapsed;
        VueAffichageEcran.Visibility = Visibility.Collapsed;
        VueControleLateral.Visibility = Visibility.Visible;
        ColGauche.Width = new GridLength(LargeurPanneauLateral);
        ContenuPanneauGauche.Visibility = Visibility.Visible;
        IconBasculerGauche.Data = Geometry.Parse("M1,1 L7,7 L1,13");
    }

    /// <summary>
    /// Handled is set before the first await, while the routed event is still travelling; after the
    /// await it would be too late to stop parent elements' mouse handlers from running too.
    /// </summary>
    private async void FermerOnglet_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is not SessionOnglet onglet) return;

        if (_signalisation is not null)
        {
            try
            {
                await _signalisation.EnvoyerFinSessionAsync(onglet.SessionId);
            }
            catch
            {
            }
        }

        FermerEtRetirerOnglet(onglet);
    }

    /// <summary>
    /// Going back to the machine list deactivates the current tab without closing it, so its
    /// session keeps running in the background.
    /// </summary>
    private void OngletPostes_Click(object sender, MouseButtonEventArgs e)
    {
        AfficherListePostes(true);
        _ = RafraichirListePostesCompteAsync();
        FermerPanneauLateralGauche();
        DefinirOngletActif(null);
    }

    /// <summary>
    /// The diagnostic line is written only when logs are shown, and it mentions the failure case
    /// when the control channel was closed.
    /// </summary>
    private void BtnCtrlAltSuppr_Click(object sender, MouseButtonEventArgs e)
    {
        if (_ongletActif is null) return;
        var ok = _ongletActif.Session.EnvoyerCtrlAltSuppr();
        SignalerDiagnostic($"[diag] Ctrl+Alt+Suppr envoyé au poste piloté {(ok ? "" : "- ÉCHEC (canal contrôle fermé)")}");
    }

    private void MenuTransferts_Click(object sender, MouseButtonEventArgs e)
    {
        VueControleLateral.Visibility = Visibility.Collapsed;
        VueTransferts.Visibility = Visibility.Visible;
    }

    private void MenuTransfertsRetour_Click(object sender, MouseButtonEventArgs e)
    {
        VueTransferts.Visibility = Visibility.Collapsed;
        VueControleLateral.Visibility = Visibility.Visible;
    }

    private void MenuChat_Click(object sender, MouseButtonEventArgs e)
    {
        VueControleLateral.Visibility = Visibility.Collapsed;
        VueChat.Visibility = Visibility.Visible;
        // Opening chat counts as reading it, so the tab's unread flag clears.
        if (_ongletActif is not null) _ongletActif.NotificationEnAttente = false;
    }

    private void MenuChatRetour_Click(object sender, MouseButtonEventArgs e)
    {
        VueChat.Visibility = Visibility.Collapsed;
        VueControleLateral.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Empty or whitespace-only text is not sent. The message is added to the local history right
    /// after the send call, whatever that call does.
    /// </summary>
    private void BtnEnvoyerChat_Click(object sender, RoutedEventArgs e)
    {
        if (_ongletActif is null) return;
        var texte = TxtMessageChat.Text.Trim();
        if (texte == "") return;
        _ongletActif.Session.EnvoyerMessageChat(texte);
        _ongletActif.MessagesChat.Add(new ChatMessageViewModel { Texte = texte, DeMoi = true });
        TxtMessageChat.Text = "";
    }

    private void TxtMessageChat_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            BtnEnvoyerChat_Click(sender, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Each selected file is queued separately, so they go out one after another on this tab.
    /// </summary>
    private void BtnEnvoyerFichier_Click(object sender, RoutedEventArgs e)
    {
        if (_ongletActif is null) return;

        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Title = "Choisir un ou plusieurs fichiers à envoyer"
        };
        if (dlg.ShowDialog(this) == true)
        {
            foreach (var chemin in dlg.FileNames)
            {
                EnfilerTransfertSortant(_ongletActif, chemin);
            }
        }
    }

    private void BtnEnvoyerDossier_Click(object sender, RoutedEventArgs e)
    {
        if (_ongletActif is null) return;

        var dlg = new OpenFolderDialog { Title = "Choisir un dossier à envoyer" };
        if (dlg.ShowDialog(this) == true)
        {
            EnfilerTransfertSortant(_ongletActif, dlg.FolderName);
        }
    }

    /// <summary>
    /// Dropped paths may be files or folders; each is queued like a picked one.
    /// </summary>
    private void ImgEcranDistant_Drop(object sender, DragEventArgs e)
    {
        if (_ongletActif is null) return;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] chemins) return;

        foreach (var chemin in chemins)
        {
            EnfilerTransfertSortant(_ongletActif, chemin);
        }
    }

    /// <summary>
    /// Annuler is set only for transfers that can be stopped, so rows without it do nothing.
    /// </summary>
    private void BtnAnnulerTransfertLigne_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TransfertViewModel vm)
        {
            vm.Annuler?.Invoke();
        }
    }

    /// <summary>
    /// Queues the path and kicks the sender; if the sender is already running for this tab, the
    /// kick returns at once and the running loop picks the new path up.
    /// </summary>
    private void EnfilerTransfertSortant(SessionOnglet onglet, string chemin)
    {
        onglet.FilesTransfertsEnAttente.Enqueue(chemin);
        _ = TraiterFileTransfertsSortantsAsync(onglet);
    }

    /// <summary>
    /// Drains the tab's queue one transfer at a time, including paths added while a send is
    /// awaited; EnvoiEnCours ensures only one loop runs per tab. A path dequeued while this tab is
    /// not the active one is marked failed with the "session terminée" status and not sent. Each
    /// row's final state is set in the finally, so a cancel or error never leaves it marked active.
    /// </summary>
    private async Task TraiterFileTransfertsSortantsAsync(SessionOnglet onglet)
    {
        if (onglet.EnvoiEnCours) return;
        onglet.EnvoiEnCours = true;
        try
        {
            while (onglet.FilesTransfertsEnAttente.Count > 0)
            {
                var chemin = onglet.FilesTransfertsEnAttente.Dequeue();
                // Trailing separators are trimmed first so a folder path such as C:\data\photos\
                // yields "photos" instead of an empty name.
                var nom = Path.GetFileName(chemin.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                var vm = new TransfertViewModel { Nom = nom, Sens = "↑", Statut = "Envoi en cours..." };
                onglet.Transferts.Insert(0, vm);

                if (!ReferenceEquals(_ongletActif, onglet))
                {
                    vm.Statut = "Échec : session terminée.";
                    vm.Actif = false;
                    continue;
                }

                vm.Annuler = () => onglet.Session.DemanderArretEnvoi();
                try
                {
                    await onglet.Session.EnvoyerFichierAsync(chemin, (recus, total) => Dispatcher.Invoke(() =>
                    {
                        // A zero total gives 0 percent instead of the NaN that 0 * 100.0 / 0 would
                        // produce.
                        vm.Pourcentage = total > 0 ? recus * 100.0 / total : 0;
                        vm.Statut = FormaterProgressionTransfert(recus, total);
                    }));
                    vm.Pourcentage = 100;
                    vm.Statut = "Terminé.";
                }
                catch (OperationCanceledException)
                {
                    vm.Statut = "Annulé.";
                }
                catch (Exception ex)
                {
                    vm.Statut = $"Échec : {ex.Message}";
                    SignalerAnomalie($"Transfert de \"{nom}\" : {ex.Message}");
                }
                finally
                {
                    vm.Actif = false;
                }
            }
        }
        finally
        {
            onglet.EnvoiEnCours = false;
        }
    }

    /// <summary>
    /// Decimal megabytes with one digit in the current culture: 2,500,000 of 10,000,000 bytes gives
    /// "2.5 / 10.0 Mo", or with a comma in French. A total of zero or less prints only the received
    /// amount.
    /// </summary>
    private static string FormaterProgressionTransfert(long recus, long total)
    {
        if (total <= 0)
        {
            return $"{recus / 1e6:F1} Mo";
        }
        return $"{recus / 1e6:F1} / {total / 1e6:F1} Mo";
    }

    /// <summary>
    /// Opens a download row for an incoming transfer. The tab holds one current incoming row, so a
    /// new start replaces the reference and later progress updates the newest row.
    /// </summary>
    private void GererTransfertDemarre(SessionOnglet onglet, string nomRacine)
    {
        onglet.ReceptionViewModelCourant = new TransfertViewModel
        {
            Nom = nomRacine,
            Sens = "↓",
            Statut = "Réception en cours..."
        };
        onglet.ReceptionViewModelCourant.Annuler = () => onglet.Session.DemanderArretReception();
        onglet.Transferts.Insert(0, onglet.ReceptionViewModelCourant);
    }

    /// <summary>
    /// Progress that arrives with no current incoming row is ignored.
    /// </summary>
    private void GererProgressionTransfert(SessionOnglet onglet, long recus, long total)
    {
        if (onglet.ReceptionViewModelCourant is null) return;
        onglet.ReceptionViewModelCourant.Pourcentage = total > 0 ? recus * 100.0 / total : 0;
        onglet.ReceptionViewModelCourant.Statut = FormaterProgressionTransfert(recus, total);
    }

    /// <summary>
    /// Closes the current incoming row with the saved path and releases it; a background tab is
    /// flagged unread so the tab strip shows the news.
    /// </summary>
    private void GererTransfertRecu(SessionOnglet onglet, string cheminLocal)
    {
        if (onglet.ReceptionViewModelCourant is not null)
        {
            onglet.ReceptionViewModelCourant.Pourcentage = 100;
            onglet.ReceptionViewModelCourant.Statut = $"Terminé — {cheminLocal}";
            onglet.ReceptionViewModelCourant.Actif = false;
            onglet.ReceptionViewModelCourant = null;
        }
        if (!ReferenceEquals(onglet, _ongletActif))
        {
            onglet.NotificationEnAttente = true;
        }
    }

    /// <summary>
    /// Same closing as a completed reception, but with the error text, and an anomaly is raised in
    /// every case.
    /// </summary>
    private void GererErreurTransfert(SessionOnglet onglet, string message)
    {
        if (onglet.ReceptionViewModelCourant is not null)
        {
            onglet.ReceptionViewModelCourant.Statut = $"Échec : {message}";
            onglet.ReceptionViewModelCourant.Actif = false;
            onglet.ReceptionViewModelCourant = null;
        }
        if (!ReferenceEquals(onglet, _ongletActif))
        {
            onglet.NotificationEnAttente = true;
        }
        SignalerAnomalie($"Transfert reçu : {message}");
    }

    private void GererMessageChatRecu(SessionOnglet onglet, string texte)
    {
        onglet.MessagesChat.Add(new ChatMessageViewModel { Texte = texte, DeMoi = false });
        if (!ReferenceEquals(onglet, _ongletActif))
        {
            onglet.NotificationEnAttente = true;
        }
    }

    /// <summary>
    /// Folds or unfolds the left column; any width at or below the folded width counts as folded,
    /// which also covers the zero width used in full screen.
    /// </summary>
    private void BtnBasculerGauche_Click(object sender, RoutedEventArgs e)
    {
        if (VueIdentification.Visibility == Visibility.Visible)
        {
            // Pendant l'écran de connexion : rien à replier, ce n'est toujours pas sélectionnable.
            return;
        }

        var estReplie = ColGauche.Width.Value <= LargeurPanneauReplie;
        ColGauche.Width = new GridLength(estReplie ? LargeurPanneauLateral : LargeurPanneauReplie);
        ContenuPanneauGauche.Visibility = estReplie ? Visibility.Visible : Visibility.Collapsed;
        IconBasculerGauche.Data = Geometry.Parse(estReplie ? "M1,1 L7,7 L1,13" : "M7,1 L1,7 L7,13");
    }

    /// <summary>
    /// Re-derives the Ans panel from the active tab: options enabled only with a tab, and the radio
    /// buttons mirror PosteEstEnAns. It always lowers the input veil, which is how a remote reply
    /// ends the lock raised by an activation request.
    /// </summary>
    private void RafraichirVueAccesNonSurveille()
    {
        EntreeVerrouilleePendantAns = false;
        var connecte = _ongletActif is not null;
        var actif = connecte && _ongletActif!.PosteEstEnAns == true;

        TxtEtatAccesNonSurveille.Text = connecte
            ? (actif ? "L'accès non surveillé est actif sur ce poste." : "L'accès non surveillé n'est pas actif sur ce poste.")
            : "Connectez-vous d'abord à un poste.";

        OptionActiverAns.IsEnabled = connecte;
        OptionDesactiverAns.IsEnabled = connecte;
        // The guard must wrap both IsChecked writes; without it, each write would fire a Checked
        // handler and send a real activation or deactivation request.
        _ansRadioEnCoursInitialisation = true;
        OptionActiverAns.IsChecked = actif;
        OptionDesactiverAns.IsChecked = !actif;
        _ansRadioEnCoursInitialisation = false;
    }

    /// <summary>
    /// Same pattern for screen sharing: the radios mirror the session's PartageEcranActif under
    /// their guard flag.
    /// </summary>
    private void RafraichirVuePartageEcran()
    {
        var connecte = _ongletActif is not null;
        var actif = connecte && _ongletActif!.Session.PartageEcranActif;

        TxtEtatPartageEcran.Text = connecte
            ? (actif ? "Le poste piloté voit actuellement votre écran." : "Montrez votre écran au poste piloté.")
            : "Connectez-vous d'abord à un poste.";

        OptionActiverPartageEcran.IsEnabled = connecte;
        OptionDesactiverPartageEcran.IsEnabled = connecte;
        _partageEcranRadioEnCoursInitialisation = true;
        OptionActiverPartageEcran.IsChecked = actif;
        OptionDesactiverPartageEcran.IsChecked = !actif;
        _partageEcranRadioEnCoursInitialisation = false;
    }

    private void MenuRetour_Click(object sender, MouseButtonEventArgs e)
    {
        VueAffiliationClient.Visibility = Visibility.Collapsed;
        VueGroupes.Visibility = Visibility.Collapsed;
        VueMarqueCompte.Visibility = Visibility.Collapsed;
        VueMonCompte.Visibility = Visibility.Collapsed;
        VueMenuGauche.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The email box is locked only when "remember" is checked and an email is already filled in,
    /// so a remembered account is kept while an empty box can still be typed into.
    /// </summary>
    private void ChkMemoriserCompte_Changed(object sender, RoutedEventArgs e)
    {
        TxtEmailIdentification.IsEnabled = ChkMemoriserCompte.IsChecked != true || TxtEmailIdentification.Text.Length == 0;
    }

    /// <summary>
    /// Starts from built-in help HTML and replaces it with the server's non-empty "valeur" string
    /// when the request answers within five seconds; any failure keeps the default. An open help
    /// window is reused with the new content rather than opened twice.
    /// </summary>
    private async void BtnAideIdentification_Click(object sender, MouseButtonEventArgs e)
    {
        var texteAide = "<p>Compte : l'email de votre compte, toujours le même.</p>" +
            "<p>Identifiant : selon ce que vous tapez ici, vous accédez à l'un ou l'autre écran :</p>" +
            "<ul>" +
            "<li>le MÊME email que dans « Compte » → Administration (gérer vos identifiants)</li>" +
            "<li>un identifiant distinct (ex. « jean ») → Connexion directe pour piloter un poste</li>" +
            "</ul>" +
            "<p>Mot de passe : celui du compte pour l'Administration, ou celui de l'identifiant pour la Connexion.</p>";

        try
        {
            using var gestionnaire = new HttpClientHandler { CheckCertificateRevocationList = false };
            using var client = new HttpClient(gestionnaire) { Timeout = TimeSpan.FromSeconds(5) };
            var json = await client.GetStringAsync(UrlService + "/parametre/aide-connexion");
            using var document = System.Text.Json.JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("valeur", out var valeurElement) &&
                valeurElement.GetString() is { Length: > 0 } valeurTrouvee)
            {
                texteAide = valeurTrouvee;
            }
        }
        catch
        {
            // serveur injoignable : l'aide par défaut s'affiche
        }

        if (_fenetreAide is not null)
        {
            _fenetreAide.VisualiseurContenu.Document = HtmlVersFlowDocument.Convertir(texteAide);
            _fenetreAide.Activate();
            return;
        }

        _fenetreAide = new AideConnexionWindow(texteAide)
        {
            Owner = this
        };
        _fenetreAide.Closed += (_, _) => _fenetreAide = null;
        _fenetreAide.Show();
    }

    /// <summary>
    /// Runs after the signaling start on Loaded, then redraws the login view, which may start
    /// automatic fingerprint login.
    /// </summary>
    private async Task InitialiserEmpreinteDisponibiliteAsync()
    {
        _empreinteDisponible = await VerificateurEmpreinte.EstDisponibleAsync();
        await MettreAJourEcranIdentificationAsync();
    }

    /// <summary>
    /// Fingerprint mode needs the reader, at least one stored entry and no manual request. The link
    /// back to fingerprint shows only when fingerprint is possible but manual mode is on. It does
    /// nothing before the window has loaded.
    /// </summary>
    private async Task MettreAJourEcranIdentificationAsync()
    {
        if (!IsLoaded) return;

        var entrees = EmpreinteStore.Lister();
        var modeEmpreinte = _empreinteDisponible && entrees.Count > 0 && !_modeManuelDemande;

        PanelEmpreinteAutomatique.Visibility = modeEmpreinte ? Visibility.Visible : Visibility.Collapsed;
        PanelSaisieManuelle.Visibility = modeEmpreinte ? Visibility.Collapsed : Visibility.Visible;
        if (modeEmpreinte)
        {
            TxtStatutEmpreinteAuto.Text = "🔒 Vérification de votre identité par empreinte digitale…";
        }
        LienUtiliserEmpreinte.Visibility = _empreinteDisponible && entrees.Count > 0 && !modeEmpreinte ? Visibility.Visible : Visibility.Collapsed;

        if (modeEmpreinte)
        {
            await TenterConnexionAutoParEmpreinteAsync(entrees);
        }
    }

    /// <summary>
    /// With one stored entry it is used directly; with several, a chooser decides. After each modal
    /// or await it re-reads _modeManuelDemande and stops if the user switched to manual meanwhile.
    /// Each failure sets manual mode and redraws, and that redraw shows the manual panel without
    /// re-entering this method, so the recursion ends.
    /// </summary>
    private async Task TenterConnexionAutoParEmpreinteAsync(List<EmpreinteEntry> entrees)
    {
        var choisie = entrees[0];

        if (entrees.Count > 1)
        {
            var fenetreChoix = new ChoisirEmpreinteWindow(entrees)
            {
                Owner = this
            };
            var choix = fenetreChoix.ShowDialog();
            if (_modeManuelDemande) return;

            if (choix != true || fenetreChoix.Choix is null)
            {
                _modeManuelDemande = true;
                await MettreAJourEcranIdentificationAsync();
                return;
            }
            choisie = fenetreChoix.Choix;
        }

        TxtStatutEmpreinteAuto.Text = $"🔒 Identifié comme {choisie.Compte} — {choisie.Identifiant}. Confirmez avec votre empreinte digitale…";
        var verifie = await VerificateurEmpreinte.DemanderVerificationAsync(
            "CymeDor Remote Control - confirmez votre identité pour vous connecter.");

        if (_modeManuelDemande) return;

        if (!verifie)
        {
            _modeManuelDemande = true;
            TxtStatutIdentification.Text = "Connexion par empreinte annulée. Identifiez-vous manuellement.";
            await MettreAJourEcranIdentificationAsync();
            return;
        }

        // Null when the stored password cannot be decrypted on this machine; the flow then falls
        // back to manual entry.
        var motDePasse = EmpreinteStore.TrouverMotDePasse(choisie.Compte, choisie.Identifiant);
        if (motDePasse is null)
        {
            _modeManuelDemande = true;
            TxtStatutIdentification.Text = "Le mot de passe mémorisé n'a pas pu être déchiffré sur ce poste. Identifiez-vous manuellement.";
            await MettreAJourEcranIdentificationAsync();
            return;
        }

        TxtEmailIdentification.Text = choisie.Compte;
        TxtIdentifiantIdentification.Text = choisie.Identifiant;
        // The fields are filled first so that, after a failed login, the manual form already shows
        // which account was tried.
        await TenterConnexionAsync(choisie.Compte, choisie.Identifiant, motDePasse);
    }

    private void LienConnexionManuelle_Click(object sender, MouseButtonEventArgs e)
    {
        _modeManuelDemande = true;
        _ = MettreAJourEcranIdentificationAsync();
    }

    private void LienUtiliserEmpreinte_Click(object sender, MouseButtonEventArgs e)
    {
        _modeManuelDemande = false;
        _ = MettreAJourEcranIdentificationAsync();
    }

    /// <summary>
    /// All three fields are required before anything is sent; the email and identifier are trimmed,
    /// the password is used as typed.
    /// </summary>
    private async void BtnIdentification_Click(object sender, RoutedEventArgs e)
    {
        var email = TxtEmailIdentification.Text.Trim();
        var identifiant = TxtIdentifiantIdentification.Text.Trim();
        var motDePasse = TxtMotDePasseIdentification.Password;

        if (email == "" || identifiant == "" || motDePasse == "")
        {
            MessageBox.Show(this, "Renseignez le compte, l'identifiant et le mot de passe.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await TenterConnexionAsync(email, identifiant, motDePasse);
    }

    /// <summary>
    /// Logs the account in and reshapes the window. It remembers or forgets the account according
    /// to the checkbox, then may offer to store the password for fingerprint login. After that it
    /// sets the account flags and badge, widens and maximises the window, and opens enterprise
    /// identifier management or the machine list depending on the account type. The login button is
    /// disabled for the whole attempt and re-enabled in finally.
    /// </summary>
    private async Task TenterConnexionAsync(string email, string identifiant, string motDePasse)
    {
        BtnIdentification.IsEnabled = false;
        TxtStatutIdentification.Text = "Connexion en cours...";
        try
        {
            var resultat = await _signalisation!.ConnexionCompteAsync(email, identifiant, motDePasse);
            if (!resultat.Succes)
            {
                TxtStatutIdentification.Text = resultat.Erreur ?? "Échec de connexion.";
                return;
            }

            if (ChkMemoriserCompte.IsChecked == true)
            {
                CompteMemoriseStore.Enregistrer(email, identifiant);
            }
            else
            {
                CompteMemoriseStore.Effacer();
            }

            // The offer appears only when a reader exists, the user has not opted out, and this
            // exact account, identifier and password is not stored yet. The opt-out is saved
            // whatever the answer, and the password is stored only after a successful fingerprint
            // check.
            if (_empreinteDisponible
                && !PreferenceNePlusDemanderEmpreinteStore.EstActive()
                && !EmpreinteStore.EstDejaMemorise(email, identifiant, motDePasse))
            {
                var fenetreProposition = new ProposerEmpreinteWindow { Owner = this };
                var accepte = fenetreProposition.ShowDialog();
                if (fenetreProposition.NePlusDemander)
                {
                    PreferenceNePlusDemanderEmpreinteStore.Activer();
                }
                if (accepte == true)
                {
                    var verifie = await VerificateurEmpreinte.DemanderVerificationAsync(
                        "CymeDor Remote Control - confirmez votre identité pour mémoriser cet accès.");
                    if (verifie)
                    {
                        EmpreinteStore.Enregistrer(email, identifiant, motDePasse);
                    }
                }
            }

            _autoriseParCompte = true;
            DefinirBadgeLicence(true, "Compte actif");
            _compteConnecte = true;
            _typeCompteConnecte = resultat.Type;
            VueIdentification.Visibility = Visibility.Collapsed;
            MinWidth = 900;
            MinHeight = 500;
            Width = 1220;
            Height = 720;
            ColGauche.Width = new GridLength(LargeurPanneauReplie);
            ColDroite.Width = new GridLength(LargeurPanneauReplie);
            ResizeMode = ResizeMode.CanResizeWithGrip;
            WindowState = WindowState.Maximized;
            TxtStatut.Text = "";

            // Enterprise accounts get the identifier management view and no machine list, tab
            // strip or auto-refresh.
            if (resultat.Type == TypeCompte.Entreprise)
            {
                VueGestionEntreprise.Visibility = Visibility.Visible;
                await RafraichirListeIdentifiantsAsync();
            }
            else
            {
                // The expiration is printed day/month/year as received, without converting from
                // UTC.
                TxtCompteConnecteComme.Text = resultat.ExpirationUtc is { } expiration
                    ? $"Connecté comme {identifiant} (valide jusqu'au {expiration:dd/MM/yyyy})"
                    : $"Connecté comme {identifiant}";
                BandeOnglets.Visibility = Visibility.Visible;
                AfficherListePostes(true);
                await RafraichirListePostesCompteAsync();
                DemarrerRafraichissementListeAuto();
            }
        }
        catch (Exception ex)
        {
            TxtStatutIdentification.Text = $"Erreur : {ex.Message}";
        }
        finally
        {
            BtnIdentification.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opening the account view clears both password boxes and the last status, so no earlier entry
    /// remains.
    /// </summary>
    private void MenuMonCompte_Click(object sender, MouseButtonEventArgs e)
    {
        VueMenuGauche.Visibility = Visibility.Collapsed;
        VueMonCompte.Visibility = Visibility.Visible;
        TxtStatutChangerMotDePasse.Text = "";
        TxtAncienMotDePasse.Password = "";
        TxtNouveauMotDePasse.Password = "";
    }

    private void MenuDeconnecterCompte_Click(object sender, MouseButtonEventArgs e)
    {
        RevenirEcranConnexion();
    }

    /// <summary>
    /// Both boxes are required; the boxes are cleared only on success, so a refused change can be
    /// corrected and resent.
    /// </summary>
    private async void BtnChangerMotDePasse_Click(object sender, RoutedEventArgs e)
    {
        var ancien = TxtAncienMotDePasse.Password;
        var nouveau = TxtNouveauMotDePasse.Password;
        if (ancien == "" || nouveau == "")
        {
            TxtStatutChangerMotDePasse.Text = "Renseignez l'ancien et le nouveau mot de passe.";
            return;
        }

        BtnChangerMotDePasse.IsEnabled = false;
        try
        {
            var resultat = await _signalisation!.ChangerMotDePasseAsync(ancien, nouveau);
            TxtStatutChangerMotDePasse.Text = resultat.Succes ? "Mot de passe changé." : (resultat.Erreur ?? "Échec.");
            if (resultat.Succes)
            {
                TxtAncienMotDePasse.Password = "";
                TxtNouveauMotDePasse.Password = "";
            }
        }
        catch (Exception ex)
        {
            TxtStatutChangerMotDePasse.Text = $"Erreur : {ex.Message}";
        }
        finally
        {
            BtnChangerMotDePasse.IsEnabled = true;
        }
    }

    private void MenuMotDePasseEntreprise_Click(object sender, MouseButtonEventArgs e)
    {
        VueGestionEntreprise.Visibility = Visibility.Collapsed;
        VueMotDePasseEntreprise.Visibility = Visibility.Visible;
        TxtStatutMotDePasseEntreprise.Text = "";
        TxtAncienMotDePasseEntreprise.Password = "";
        TxtNouveauMotDePasseEntreprise.Password = "";
    }

    private void BtnFermerMotDePasseEntreprise_Click(object sender, MouseButtonEventArgs e)
    {
        VueMotDePasseEntreprise.Visibility = Visibility.Collapsed;
        VueGestionEntreprise.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Same flow as the personal password change, bound to the enterprise view's own controls.
    /// </summary>
    private async void BtnChangerMotDePasseEntreprise_Click(object sender, RoutedEventArgs e)
    {
        var ancien = TxtAncienMotDePasseEntreprise.Password;
        var nouveau = TxtNouveauMotDePasseEntreprise.Password;
        if (ancien == "" || nouveau == "")
        {
            TxtStatutMotDePasseEntreprise.Text = "Renseignez l'ancien et le nouveau mot de passe.";
            return;
        }

        BtnChangerMotDePasseEntreprise.IsEnabled = false;
        try
        {
            var resultat = await _signalisation!.ChangerMotDePasseAsync(ancien, nouveau);
            TxtStatutMotDePasseEntreprise.Text = resultat.Succes ? "Mot de passe changé." : (resultat.Erreur ?? "Échec.");
            if (resultat.Succes)
            {
                TxtAncienMotDePasseEntreprise.Password = "";
                TxtNouveauMotDePasseEntreprise.Password = "";
            }
        }
        catch (Exception ex)
        {
            TxtStatutMotDePasseEntreprise.Text = $"Erreur : {ex.Message}";
        }
        finally
        {
            BtnChangerMotDePasseEntreprise.IsEnabled = true;
        }
    }

    private void BtnDeconnecterEntreprise_Click(object sender, MouseButtonEventArgs e)
    {
        RevenirEcranConnexion();
    }

    /// <summary>
    /// Logs out and resets to the login screen. The server is told about each session one after
    /// another, with errors ignored, and every tab is then torn down locally. Iterating over copies
    /// matters because the awaits let hub events remove tabs from _onglets mid-loop. It finally
    /// restores the remembered account, resets manual mode and redraws the login view, which may
    /// start fingerprint login again.
    /// </summary>
    private async void RevenirEcranConnexion()
    {
        BordureEcranDistant.Background = (Brush)FindResource("BleuClairFondBrush");
        FermerPanneauLateralGauche();
        FermerPanneauLateralDroit();

        foreach (var onglet in _onglets.ToList())
        {
            if (_signalisation is not null)
            {
                try
                {
                    await _signalisation.EnvoyerFinSessionAsync(onglet.SessionId);
                }
                catch
                {
                }
            }
        }

        foreach (var onglet in _onglets.ToList())
        {
            FermerOnglet(onglet);
        }
        _onglets.Clear();
        _ongletActif = null;

        VueGestionEntreprise.Visibility = Visibility.Collapsed;
        VueIdentifiantDetails.Visibility = Visibility.Collapsed;
        VueMotDePasseEntreprise.Visibility = Visibility.Collapsed;
        VueMonCompte.Visibility = Visibility.Collapsed;
        VueMenuGauche.Visibility = Visibility.Visible;
        AfficherListePostes(false);
        BandeOnglets.Visibility = Visibility.Collapsed;
        _identifiants.Clear();
        _compteConnecte = false;

        // The badge is hidden only if the account had set it, so a badge that came from elsewhere
        // stays.
        if (_autoriseParCompte)
        {
            _autoriseParCompte = false;
            BadgeLicence.Visibility = Visibility.Collapsed;
        }

        var compteMemorise = CompteMemoriseStore.Charger();
        TxtEmailIdentification.Text = compteMemorise?.Email ?? "";
        TxtIdentifiantIdentification.Text = compteMemorise?.Identifiant ?? "";
        ChkMemoriserCompte_Changed(this, new RoutedEventArgs());
        TxtMotDePasseIdentification.Password = "";
        TxtStatutIdentification.Text = "";
        VueIdentification.Visibility = Visibility.Visible;
        WindowState = WindowState.Normal;
        _modeManuelDemande = false;
        _ = MettreAJourEcranIdentificationAsync();
    }

    /// <summary>
    /// Reloads identifiers sorted by alias; the list is cleared only after the call succeeds, so a
    /// failure keeps the old list and shows the error under the creation form.
    /// </summary>
    private async Task RafraichirListeIdentifiantsAsync()
    {
        try
        {
            var liste = await _signalisation!.ListerIdentifiantsAsync();
            _identifiants.Clear();
            foreach (var id in liste.OrderBy(i => i.Alias))
            {
                _identifiants.Add(id);
            }
        }
        catch (Exception ex)
        {
            TxtStatutCreationIdentifiant.Text = $"Erreur : {ex.Message}";
        }
    }

    /// <summary>
    /// Both fields are required; on success the form is emptied and the list reloaded from the
    /// server rather than patched locally.
    /// </summary>
    private async void BtnCreerIdentifiant_Click(object sender, RoutedEventArgs e)
    {
        var alias = TxtNouvelIdentifiantAlias.Text.Trim();
        var motDePasse = TxtNouvelIdentifiantMotDePasse.Password;
        if (alias == "" || motDePasse == "")
        {
            TxtStatutCreationIdentifiant.Text = "Renseignez un identifiant et un mot de passe.";
            return;
        }

        BtnCreerIdentifiant.IsEnabled = false;
        try
        {
            var resultat = await _signalisation!.CreerIdentifiantAsync(alias, motDePasse);
            if (!resultat.Succes)
            {
                TxtStatutCreationIdentifiant.Text = resultat.Erreur ?? "Échec de la création.";
                return;
            }
            TxtStatutCreationIdentifiant.Text = "";
            TxtNouvelIdentifiantAlias.Text = "";
            TxtNouvelIdentifiantMotDePasse.Password = "";
            await RafraichirListeIdentifiantsAsync();
        }
        catch (Exception ex)
        {
            TxtStatutCreationIdentifiant.Text = $"Erreur : {ex.Message}";
        }
        finally
        {
            BtnCreerIdentifiant.IsEnabled = true;
        }
    }

    /// <summary>
    /// The clicked row carries its IdentifiantInfo in Tag; the password box starts empty so saving
    /// without typing leaves the password unchanged.
    /// </summary>
    private void Identifiant_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var identifiant = (sender as FrameworkElement)?.Tag as IdentifiantInfo;
        if (identifiant is null) return;

        _identifiantEnEdition = identifiant;
        TxtIdentifiantDetailsAlias.Text = identifiant.Alias;
        TxtIdentifiantDetailsMotDePasse.Password = "";
        TxtStatutDetailsIdentifiant.Text = "";
        VueGestionEntreprise.Visibility = Visibility.Collapsed;
        VueIdentifiantDetails.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closing the details always reloads the list, picking up any change made on the server.
    /// </summary>
    private async void BtnFermerDetailsIdentifiant_Click(object sender, MouseButtonEventArgs e)
    {
        VueIdentifiantDetails.Visibility = Visibility.Collapsed;
        VueGestionEntreprise.Visibility = Visibility.Visible;
        await RafraichirListeIdentifiantsAsync();
    }

    /// <summary>
    /// Sends only what changed: an alias equal to the current one becomes null, and an empty
    /// password becomes null. If both are null, nothing is sent and the user is asked to change
    /// something first.
    /// </summary>
    private async void BtnEnregistrerIdentifiant_Click(object sender, RoutedEventArgs e)
    {
        if (_identifiantEnEdition is null) return;

        var nouvelAlias = TxtIdentifiantDetailsAlias.Text.Trim();
        if (nouvelAlias == _identifiantEnEdition.Alias) nouvelAlias = null;

        var nouveauMotDePasse = TxtIdentifiantDetailsMotDePasse.Password;
        if (nouveauMotDePasse == "") nouveauMotDePasse = null;

        if (nouvelAlias is null && nouveauMotDePasse is null)
        {
            TxtStatutDetailsIdentifiant.Text = "Modifiez l'identifiant et/ou le mot de passe avant d'enregistrer.";
            return;
        }

        BtnEnregistrerIdentifiant.IsEnabled = false;
        try
        {
            var resultat = await _signalisation!.RenommerIdentifiantAsync(_identifiantEnEdition.Id, nouvelAlias, nouveauMotDePasse);
            if (!resultat.Succes)
            {
                TxtStatutDetailsIdentifiant.Text = resultat.Erreur ?? "Échec.";
                return;
            }
            VueIdentifiantDetails.Visibility = Visibility.Collapsed;
            VueGestionEntreprise.Visibility = Visibility.Visible;
            await RafraichirListeIdentifiantsAsync();
        }
        catch (Exception ex)
        {
            TxtStatutDetailsIdentifiant.Text = $"Erreur : {ex.Message}";
        }
        finally
        {
            BtnEnregistrerIdentifiant.IsEnabled = true;
        }
    }

    /// <summary>
    /// The warning is modal, so the logout runs after the user dismisses it.
    /// </summary>
    private void TraiterCompteRevoque()
    {
        MessageBox.Show(this, "Votre accès à ce compte a été révoqué ou modifié par votre gestionnaire.", "Accès révoqué", MessageBoxButton.OK, MessageBoxImage.Warning);
        RevenirEcranConnexion();
    }

    /// <summary>
    /// Rebuilds the machine list from the server: machines and groups are fetched, checked boxes
    /// are remembered by id, and the list is refilled online first, then by label or id. A failure
    /// in either call, or duplicate group ids breaking ToDictionary, is reported and leaves the
    /// current list untouched, because clearing happens only after both calls.
    /// </summary>
    private async Task RafraichirListePostesCompteAsync()
    {
        try
        {
            var postes = await _signalisation!.ListerPostesCompteAsync();
            var groupes = await _signalisation!.ListerGroupesCompteAsync();
            var nomsGroupes = groupes.ToDictionary(g => g.Id, g => g.Nom);

            // On retient les cases cochées avant de vider la liste, pour ne pas perdre
            // la sélection faite ailleurs sur un poste simplement rafraîchi depuis le serveur.
            var idsCoches = new HashSet<string>(_postesCompte.Where(p => p.EstCoche).Select(p => p.PersistentId));

            _postesCompte.Clear();
            foreach (var poste in postes
                .OrderByDescending(p => p.EnLigne)
                .ThenBy(p => p.Libelle ?? p.PersistentId))
            {
                var aUnLibelle = !string.IsNullOrWhiteSpace(poste.Libelle);
                // A machine without a label shows its id as the main text and an empty sub-label;
                // with a label, the id moves to the sub-label.
                var affiche = aUnLibelle ? poste.Libelle! : poste.PersistentId;
                var sousEtiquette = aUnLibelle ? poste.PersistentId : "";
                // A group id that no longer matches any group falls into the "Aucun groupe"
                // header, like a machine with no group.
                var groupeAffiche = poste.GroupId is not null && nomsGroupes.TryGetValue(poste.GroupId, out var nomGroupe)
                    ? nomGroupe
                    : "Aucun groupe";
                _postesCompte.Add(new PosteCompteViewModel(
                    poste.PersistentId,
                    affiche,
                    sousEtiquette,
                    poste.EnLigne,
                    poste.EnLigne ? "En ligne" : "Hors ligne",
                    poste.Libelle,
                    poste.GroupId,
                    groupeAffiche,
                    poste.EstEnAns) { EstCoche = idsCoches.Contains(poste.PersistentId) });
            }
            // Refreshing the view re-applies grouping after the collection was rebuilt.
            CollectionViewSource.GetDefaultView(_postesCompte).Refresh();
        }
        catch (Exception ex)
        {
            SignalerAnomalie($"Impossible de charger la liste des postes du compte : {ex.Message}");
        }
    }

    /// <summary>
    /// Adds a machine to the account by id and hashed password. Spaces are removed from the id, so
    /// "123 456 789" becomes "123456789", and the password is trimmed. If the id is the one waiting
    /// for reconnection, a successful add goes straight on to connecting and opening a tab.
    /// </summary>
    private async void BtnAjouterPoste_Click(object sender, RoutedEventArgs e)
    {
        var id = TxtIdAjout.Text.Replace(" ", "").Trim();
        var motDePasse = TxtMotDePasseAjout.Password.Trim();
        if (id == "" || motDePasse == "")
        {
            MessageBox.Show(this, "Renseignez l'identifiant et le mot de passe du poste à ajouter.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Si le mot de passe a été demandé pour reconnecter ce poste depuis la liste,
        // on enchaîne directement la connexion après l'ajout.
        var reconnexionEnCours = _reconnexionEnAttentePosteId == id;

        BtnAjouterPoste.IsEnabled = false;
        TxtStatutAjoutPoste.Text = "Ajout en cours...";
        try
        {
            var resultat = await _signalisation!.RattacherPosteAsync(id, Hacher(motDePasse), libelle: null);
            if (resultat.Succes)
            {
                TxtIdAjout.Text = "";
                TxtMotDePasseAjout.Password = "";
                await RafraichirListePostesCompteAsync();

                if (reconnexionEnCours)
                {
                    _reconnexionEnAttentePosteId = null;
                    TxtStatutAjoutPoste.Text = "";
                    TxtStatut.Text = "Connexion en cours...";
                    var connexion = await _signalisation!.ConnecterPosteCompteAsync(id);
                    await DemarrerSessionDepuisResultatAsync(connexion, id);
                }
                else
                {
                    TxtStatutAjoutPoste.Text = "Poste ajouté.";
                }
            }
            else
            {
                TxtStatutAjoutPoste.Text = resultat.Erreur ?? "Échec de l'ajout.";
            }
        }
        catch (Exception ex)
        {
            TxtStatutAjoutPoste.Text = "";
            SignalerAnomalie($"Erreur lors de l'ajout du poste : {ex.Message}");
        }
        finally
        {
            BtnAjouterPoste.IsEnabled = true;
        }
    }

    /// <summary>
    /// Connects to a listed machine; offline machines are ignored. When the server answers with the
    /// exact "no longer reachable directly" message, a secret remembered from an earlier ENROLE is
    /// tried first to re-attach silently. If there is none, or it is refused, the add form is
    /// prefilled and the id remembered so entering the password reconnects.
    /// </summary>
    private async void BtnConnecterPoste_Click(object sender, MouseButtonEventArgs e)
    {
        var poste = (sender as FrameworkElement)?.DataContext as PosteCompteViewModel;
        if (poste is null)
        {
            return;
        }

        if (!poste.EnLigne)
        {
            return;
        }

        TxtStatut.Text = "Connexion en cours...";
        try
        {
            var resultat = await _signalisation!.ConnecterPosteCompteAsync(poste.PersistentId);
            if (!resultat.Success
                && resultat.Error == "Ce poste n'est plus joignable directement depuis la liste - reconnectez-vous avec son mot de passe actuel.")
            {
                // Si le secret de ce poste est mémorisé sur cet ordi, on le rattache à nouveau sans rien demander.
                var secretMemorise = ConnectionHistoryStore.ObtenirSecret(poste.PersistentId);
                if (secretMemorise is not null)
                {
                    var reponseRattachement = await _signalisation!.RattacherPosteAsync(poste.PersistentId, Hacher(secretMemorise), libelle: null);
                    if (reponseRattachement.Succes)
                    {
                        var connexionApres = await _signalisation!.ConnecterPosteCompteAsync(poste.PersistentId);
                        await DemarrerSessionDepuisResultatAsync(connexionApres, poste.PersistentId);
                        return;
                    }
                }

                _reconnexionEnAttentePosteId = poste.PersistentId;
                TxtIdAjout.Text = poste.PersistentId;
                TxtMotDePasseAjout.Password = "";
                TxtStatutAjoutPoste.Text = "Mot de passe requis pour reconnecter ce poste - saisissez-le puis validez.";
                TxtMotDePasseAjout.Focus();
                TxtStatut.Text = "";
                return;
            }

            await DemarrerSessionDepuisResultatAsync(resultat, poste.PersistentId);
        }
        catch (Exception ex)
        {
            TxtStatut.Text = "";
            SignalerAnomalie($"Erreur de connexion depuis la liste : {ex.Message}");
        }
    }

    /// <summary>
    /// Clicking the name opens the right-hand details rather than connecting.
    /// </summary>
    private void NomPoste_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var poste = (sender as FrameworkElement)?.DataContext as PosteCompteViewModel;
        if (poste is null) return;
        OuvrirDetailsPoste(poste);
    }

    /// <summary>
    /// Keeps the view model's EstCoche in step with the checkbox; bulk delete and group assignment
    /// read that flag.
    /// </summary>
    private void ChkPoste_Toggled(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox chk && chk.DataContext is PosteCompteViewModel poste)
        {
            poste.EstCoche = chk.IsChecked == true;
        }
    }

    /// <summary>
    /// Opens the right-hand details for a machine and fills the group combo. A first entry with an
    /// empty id stands for "no group", and the machine's current group, or that entry, is
    /// preselected while the guard flag keeps the selection change from being sent to the server.
    /// </summary>
    private async void OuvrirDetailsPoste(PosteCompteViewModel poste)
    {
        _posteEnEditionId = poste.PersistentId;
        TxtIdPosteDetails.Text = poste.PersistentId;
        TxtNomPosteDetails.Text = poste.Libelle ?? "";
        TxtStatutDetailsPoste.Text = "";

        ColDroite.Width = new GridLength(LargeurPanneauLateral);
        ContenuPanneauDroite.Visibility = Visibility.Visible;
        VueGroupeDetails.Visibility = Visibility.Collapsed;
        VuePosteDetails.Visibility = Visibility.Visible;

        try
        {
            var groupes = await _signalisation!.ListerGroupesCompteAsync();
            _comboGroupeEnCoursInitialisation = true;
            var options = new List<AccountGroupInfo> { new("", "Aucun groupe") };
            options.AddRange(groupes.OrderBy(g => g.Nom));
            CmbGroupePosteDetails.ItemsSource = options;
            CmbGroupePosteDetails.SelectedItem = options.FirstOrDefault(g => g.Id == (poste.GroupId ?? "")) ?? options[0];
            _comboGroupeEnCoursInitialisation = false;
        }
        catch (Exception ex)
        {
            SignalerAnomalie($"Impossible de charger les groupes pour ce poste : {ex.Message}");
        }
    }

    /// <summary>
    /// The empty-id entry is sent as null to remove the group. On success both the machine list and
    /// the group tree are reloaded, because both show group membership.
    /// </summary>
    private async void CmbGroupePosteDetails_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_comboGroupeEnCoursInitialisation || _posteEnEditionId is null) return;
        if (CmbGroupePosteDetails.SelectedItem is not AccountGroupInfo choix) return;

        try
        {
            var resultat = await _signalisation!.AssignerGroupePosteAsync(_posteEnEditionId, choix.Id == "" ? null : choix.Id);
            TxtStatutDetailsPoste.Text = resultat.Succes ? "Groupe mis à jour." : (resultat.Erreur ?? "Échec.");
            if (resultat.Succes)
            {
                await RafraichirListePostesCompteAsync();
                await RafraichirListeGroupesAsync();
            }
        }
        catch (Exception ex)
        {
            SignalerAnomalie($"Impossible de changer le groupe du poste : {ex.Message}");
        }
    }

    /// <summary>
    /// An empty name is sent as null, clearing the label so the machine shows by id again.
    /// </summary>
    private async void BtnEnregistrerNomPoste_Click(object sender, RoutedEventArgs e)
    {
        if (_posteEnEditionId is null) return;

        var nouvelAlias = TxtNomPosteDetails.Text.Trim();
        BtnEnregistrerNomPoste.IsEnabled = false;
        try
        {
            var resultat = await _signalisation!.RenommerPosteAsync(_posteEnEditionId, nouvelAlias == "" ? null : nouvelAlias);
            TxtStatutDetailsPoste.Text = resultat.Succes ? "Enregistré." : (resultat.Erreur ?? "Échec.");
            if (resultat.Succes)
            {
                await RafraichirListePostesCompteAsync();
                await RafraichirListeGroupesAsync();
            }
        }
        catch (Exception ex)
        {
            TxtStatutDetailsPoste.Text = "";
            SignalerAnomalie($"Impossible d'enregistrer le nom du poste : {ex.Message}");
        }
        finally
        {
            BtnEnregistrerNomPoste.IsEnabled = true;
        }
    }

    private void BtnFermerDetailsPoste_Click(object sender, MouseButtonEventArgs e)
    {
        _posteEnEditionId = null;
        VuePosteDetails.Visibility = Visibility.Collapsed;
        ContenuPanneauDroite.Visibility = Visibility.Collapsed;
        ColDroite.Width = new GridLength(LargeurPanneauReplie);
    }

    /// <summary>
    /// Deletes every checked machine after a Yes confirmation. Deletions run one by one, and a
    /// failure is reported without stopping the rest; both lists are reloaded once at the end.
    /// </summary>
    private async void BtnSupprimerPostesCoches_Click(object sender, MouseButtonEventArgs e)
    {
        var postesCoches = _postesCompte.Where(p => p.EstCoche).ToList();
        if (postesCoches.Count == 0)
        {
            MessageBox.Show(this, "Cochez au moins un poste dans la liste avant de supprimer.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var libelles = string.Join(", ", postesCoches.Select(p => p.Affiche));
        var confirmation = MessageBox.Show(this,
            $"Supprimer {postesCoches.Count} poste(s) de la liste ({libelles}) ?\n\nCeci retire uniquement le poste de votre compte. L'accès non surveillé éventuellement actif sur ces postes n'est PAS coupé par cette action.",
            "Supprimer", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes) return;

        foreach (var poste in postesCoches)
        {
            try
            {
                await _signalisation!.SupprimerPosteCompteAsync(poste.PersistentId);
            }
            catch (Exception ex)
            {
                SignalerAnomalie($"Suppression de {poste.Affiche} : {ex.Message}");
            }
        }

        await RafraichirListePostesCompteAsync();
        await RafraichirListeGroupesAsync();
    }

    /// <summary>
    /// Opening the groups view always reloads the tree from the server.
    /// </summary>
    private void MenuGroupes_Click(object sender, MouseButtonEventArgs e)
    {
        VueMenuGauche.Visibility = Visibility.Collapsed;
        VueGroupes.Visibility = Visibility.Visible;
        TxtStatutGroupes.Text = "";
        _ = RafraichirListeGroupesAsync();
    }

    /// <summary>
    /// Builds the group tree: a first "Aucun groupe" node for ungrouped machines, then groups
    /// sorted by name, each listing machine labels or ids. It fetches groups and machines
    /// separately, so a failure in either leaves the current tree in place and reports it.
    /// </summary>
    private async Task RafraichirListeGroupesAsync()
    {
        try
        {
            var groupes = await _signalisation!.ListerGroupesCompteAsync();
            var postes = await _signalisation!.ListerPostesCompteAsync();

            var arborescence = new List<GroupeArborescenceViewModel>
            {
                new(null, "Aucun groupe", postes.Where(p => p.GroupId is null)
                    .Select(p => string.IsNullOrWhiteSpace(p.Libelle) ? p.PersistentId : p.Libelle!).ToList())
            };
            arborescence.AddRange(groupes.OrderBy(g => g.Nom).Select(g => new GroupeArborescenceViewModel(
                g.Id,
                g.Nom,
                postes.Where(p => p.GroupId == g.Id)
                    .Select(p => string.IsNullOrWhiteSpace(p.Libelle) ? p.PersistentId : p.Libelle!)
                    .ToList())));

            ListeGroupes.ItemsSource = arborescence;
        }
        catch (Exception ex)
        {
            SignalerAnomalie($"Impossible de charger la liste des groupes : {ex.Message}");
        }
    }

    /// <summary>
    /// A click on a group node has two meanings. With any machine checked, it assigns the checked
    /// machines to that group; otherwise it opens the group's details. The "Aucun groupe" node has
    /// no id and does nothing.
    /// </summary>
    private void NomGroupe_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var vm = (sender as FrameworkElement)?.DataContext as GroupeArborescenceViewModel;
        if (vm is null) return;
        if (vm.GroupId is null) return; // "Aucun groupe" : pas un vrai groupe, rien à éditer ici

        if (_postesCompte.Any(p => p.EstCoche))
        {
            _ = AffecterPostesCochesAuGroupeAsync(vm.GroupId, vm.Nom);
            return;
        }

        OuvrirDetailsGroupe(vm.GroupId, vm.Nom);
    }

    /// <summary>
    /// Same two meanings for a header in the grouped machine list. The header only knows the group
    /// name, so the id comes from the first listed machine shown under that name. Two groups with
    /// the same name resolve to whichever appears first.
    /// </summary>
    private void NomGroupeListe_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var groupe = (sender as FrameworkElement)?.DataContext as System.Windows.Data.CollectionViewGroup;
        if (groupe is null) return;

        var nom = groupe.Name?.ToString() ?? "";
        if (nom == "" || nom == "Aucun groupe") return; // "Aucun groupe" n'est pas un vrai groupe (pas d'Id chez le serveur)

        var groupId = _postesCompte.FirstOrDefault(p => p.GroupeAffiche == nom)?.GroupId;
        if (groupId is null) return;

        // Dans les deux cas (édition ou rangement), l'événement ne doit pas
        // remonter jusqu'au clic sur la ligne du poste en dessous (ouverture de ses détails).
        e.Handled = true;

        if (_postesCompte.Any(p => p.EstCoche))
        {
            _ = AffecterPostesCochesAuGroupeAsync(groupId, nom);
            return;
        }

        OuvrirDetailsGroupe(groupId, nom);
    }

    /// <summary>
    /// Assigns the checked machines one at a time, reporting each failure without stopping, then
    /// reloads both lists; the checks survive the reload because the list refresh keeps them by id.
    /// </summary>
    private async Task AffecterPostesCochesAuGroupeAsync(string groupId, string nomGroupe)
    {
        var postesCoches = _postesCompte.Where(p => p.EstCoche).ToList();
        foreach (var poste in postesCoches)
        {
            try
            {
                await _signalisation!.AssignerGroupePosteAsync(poste.PersistentId, groupId);
            }
            catch (Exception ex)
            {
                SignalerAnomalie($"Affectation de {poste.Affiche} à {nomGroupe} : {ex.Message}");
            }
        }
        await RafraichirListePostesCompteAsync();
        await RafraichirListeGroupesAsync();
    }

    /// <summary>
    /// Shows the group details in the right column and hides machine details, since both share that
    /// panel.
    /// </summary>
    private void OuvrirDetailsGroupe(string groupId, string nom)
    {
        _groupeEnEditionId = groupId;
        TxtNomGroupeDetails.Text = nom;
        TxtStatutDetailsGroupe.Text = "";
        ColDroite.Width = new GridLength(LargeurPanneauLateral);
        ContenuPanneauDroite.Visibility = Visibility.Visible;
        VuePosteDetails.Visibility = Visibility.Collapsed;
        VueGroupeDetails.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// An empty name is refused locally. After a rename only the machine list is reloaded, which
    /// updates its group headers.
    /// </summary>
    private async void BtnEnregistrerNomGroupe_Click(object sender, RoutedEventArgs e)
    {
        if (_groupeEnEditionId is null) return;
        var nouveauNom = TxtNomGroupeDetails.Text.Trim();
        if (nouveauNom == "")
        {
            MessageBox.Show(this, "Le nom du groupe ne peut pas être vide.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BtnEnregistrerNomGroupe.IsEnabled = false;
        try
        {
            var resultat = await _signalisation!.RenommerGroupeAsync(_groupeEnEditionId, nouveauNom);
            TxtStatutDetailsGroupe.Text = resultat.Succes ? "Enregistré." : (resultat.Erreur ?? "Échec.");
            if (resultat.Succes)
            {
                await RafraichirListePostesCompteAsync();
            }
        }
        catch (Exception ex)
        {
            TxtStatutDetailsGroupe.Text = "";
            SignalerAnomalie($"Impossible de renommer le groupe : {ex.Message}");
        }
        finally
        {
            BtnEnregistrerNomGroupe.IsEnabled = true;
        }
    }

    private void BtnFermerDetailsGroupe_Click(object sender, MouseButtonEventArgs e)
    {
        _groupeEnEditionId = null;
        VueGroupeDetails.Visibility = Visibility.Collapsed;
        ContenuPanneauDroite.Visibility = Visibility.Collapsed;
        ColDroite.Width = new GridLength(LargeurPanneauReplie);
    }

    /// <summary>
    /// A null creation result counts as failure. The name box is cleared either way, and the tree
    /// is reloaded.
    /// </summary>
    private async void BtnCreerGroupe_Click(object sender, RoutedEventArgs e)
    {
        var nom = TxtNouveauGroupe.Text.Trim();
        if (nom == "")
        {
            MessageBox.Show(this, "Saisissez un nom de groupe.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BtnCreerGroupe.IsEnabled = false;
        try
        {
            var creation = await _signalisation!.CreerGroupeAsync(nom);
            TxtStatutGroupes.Text = creation is not null ? $"Groupe « {creation.Nom} » prêt." : "Échec de la création.";
            TxtNouveauGroupe.Text = "";
            await RafraichirListeGroupesAsync();
        }
        catch (Exception ex)
        {
            TxtStatutGroupes.Text = "";
            SignalerAnomalie($"Impossible de créer le groupe : {ex.Message}");
        }
        finally
        {
            BtnCreerGroupe.IsEnabled = true;
        }
    }

    private void MenuAffiliationClient_Click(object sender, MouseButtonEventArgs e)
    {
        VueMenuGauche.Visibility = Visibility.Collapsed;
        VueAffiliationClient.Visibility = Visibility.Visible;
        TxtStatutAffiliation.Text = "";
    }

    /// <summary>
    /// The only local check is a non-empty address containing "@"; everything else is left to the
    /// server.
    /// </summary>
    private async void BtnEnvoyerLienAffiliation_Click(object sender, RoutedEventArgs e)
    {
        var email = TxtEmailAffiliation.Text.Trim();
        if (email == "" || !email.Contains('@'))
        {
            MessageBox.Show(this, "Saisissez une adresse email valide.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BtnEnvoyerLienAffiliation.IsEnabled = false;
        TxtStatutAffiliation.Text = "Envoi en cours...";
        try
        {
            var resultat = await _signalisation!.EnvoyerLienAffiliationAsync(email);
            if (resultat.Succes)
            {
                TxtStatutAffiliation.Text = $"Lien envoyé à {email}.";
            }
            else
            {
                TxtStatutAffiliation.Text = "";
                SignalerAnomalie($"Échec de l'envoi du lien d'affiliation : {resultat.Erreur ?? "raison inconnue"}");
            }
        }
        catch (Exception ex)
        {
            TxtStatutAffiliation.Text = "";
            SignalerAnomalie($"Erreur d'envoi du lien d'affiliation : {ex.Message}");
        }
        finally
        {
            BtnEnvoyerLienAffiliation.IsEnabled = true;
        }
    }

    private void MenuMarqueCompte_Click(object sender, MouseButtonEventArgs e)
    {
        VueMenuGauche.Visibility = Visibility.Collapsed;
        VueMarqueCompte.Visibility = Visibility.Visible;
        TxtStatutMarque.Text = "";
    }

    /// <summary>
    /// Chosen logo path; the upload refuses to run until one is set, and it stays set after a
    /// successful upload.
    /// </summary>
    private string? _cheminLogoMarqueChoisi;

    private void BtnChoisirLogoMarque_Click(object sender, RoutedEventArgs e)
    {
        var dialogue = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp",
            Title = "Choisir le logo du cabinet"
        };
        if (dialogue.ShowDialog(this) != true)
        {
            return;
        }
        _cheminLogoMarqueChoisi = dialogue.FileName;
        TxtFichierLogoMarque.Text = System.IO.Path.GetFileName(dialogue.FileName);
    }

    /// <summary>
    /// Uploads the logo as multipart form data with its own credential fields, not through the
    /// signaling session. HTTP 401 means wrong credentials, and any other failure status shows the
    /// response body. The whole file is read into memory before sending, with a 30-second timeout.
    /// </summary>
    private async void BtnEnvoyerLogoMarque_Click(object sender, RoutedEventArgs e)
    {
        var email = TxtEmailMarque.Text.Trim();
        var identifiant = TxtIdentifiantMarque.Text.Trim();
        var motDePasse = TxtMotDePasseMarque.Password;
        if (email == "" || identifiant == "" || motDePasse == "")
        {
            MessageBox.Show(this, "Renseignez le compte, l'identifiant et le mot de passe.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_cheminLogoMarqueChoisi is null)
        {
            MessageBox.Show(this, "Choisissez d'abord un fichier logo.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BtnEnvoyerLogoMarque.IsEnabled = false;
        TxtStatutMarque.Text = "Envoi en cours...";
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var contenu = new MultipartFormDataContent();
            contenu.Add(new StringContent(email), "email");
            contenu.Add(new StringContent(identifiant), "identifiant");
            contenu.Add(new StringContent(motDePasse), "motDePasse");
            var octets = await File.ReadAllBytesAsync(_cheminLogoMarqueChoisi);
            var fichier = new ByteArrayContent(octets);
            contenu.Add(fichier, "fichier", System.IO.Path.GetFileName(_cheminLogoMarqueChoisi));

            var reponse = await client.PostAsync(UrlService + "/compte/logo", contenu);
            if (reponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                TxtStatutMarque.Text = "Email ou mot de passe incorrect.";
                return;
            }
            if (!reponse.IsSuccessStatusCode)
            {
                TxtStatutMarque.Text = $"Échec : {await reponse.Content.ReadAsStringAsync()}";
                return;
            }

            TxtStatutMarque.Text = "Logo enregistré — visible sur vos postes dès leur prochain démarrage.";
        }
        catch (Exception ex)
        {
            TxtStatutMarque.Text = "";
            SignalerAnomalie($"Erreur d'envoi du logo de marque : {ex.Message}");
        }
        finally
        {
            BtnEnvoyerLogoMarque.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reacts only to user clicks; programmatic checks made during a view refresh are skipped by
    /// the guard.
    /// </summary>
    private void OptionActiverAns_Checked(object sender, RoutedEventArgs e)
    {
        if (_ansRadioEnCoursInitialisation) return;
        DeclencherActivationAns();
    }

    private void OptionDesactiverAns_Checked(object sender, RoutedEventArgs e)
    {
        if (_ansRadioEnCoursInitialisation) return;
        DeclencherDesactivationAns();
    }

    /// <summary>
    /// Starts sharing the local screen with the active tab's machine, shows a floating bar whose
    /// button stops sharing, and minimises this window. Any previous bar for the tab is closed
    /// first, and the bar clears the tab's reference itself when it closes.
    /// </summary>
    private void OptionActiverPartageEcran_Checked(object sender, RoutedEventArgs e)
    {
        if (_partageEcranRadioEnCoursInitialisation || _ongletActif is null) return;
        var onglet = _ongletActif;
        onglet.Session.DemarrerPartageEcran();
        RafraichirVuePartageEcran();

        onglet.BarrePartageEcran?.Close();
        onglet.BarrePartageEcran = new BarreFlottanteAction("Vous partagez votre écran", "Arrêter le partage");
        onglet.BarrePartageEcran.ActionDemandee += ArreterPartageEtRestaurerFenetre;
        onglet.BarrePartageEcran.Closed += (_, _) => onglet.BarrePartageEcran = null;
        onglet.BarrePartageEcran.Show();

        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Stops sharing from the radio button; unlike the floating bar's action, the window state is
    /// left as it is.
    /// </summary>
    private void OptionDesactiverPartageEcran_Checked(object sender, RoutedEventArgs e)
    {
        if (_partageEcranRadioEnCoursInitialisation || _ongletActif is null) return;
        _ongletActif.Session.ArreterPartageEcran();
        RafraichirVuePartageEcran();
        FermerBarrePartageEcran();
    }

    /// <summary>
    /// Floating bar action: stops sharing, removes the bar and brings this window back from
    /// minimised.
    /// </summary>
    private void ArreterPartageEtRestaurerFenetre()
    {
        _ongletActif?.Session.ArreterPartageEcran();
        RafraichirVuePartageEcran();
        FermerBarrePartageEcran();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Acts on the active tab only; a bar belonging to another tab is left open.
    /// </summary>
    private void FermerBarrePartageEcran()
    {
        if (_ongletActif is null) return;
        _ongletActif.BarrePartageEcran?.Close();
        _ongletActif.BarrePartageEcran = null;
    }

    private void MenuAffichageEcran_Click(object sender, MouseButtonEventArgs e)
    {
        VueControleLateral.Visibility = Visibility.Collapsed;
        VueAffichageEcran.Visibility = Visibility.Visible;
    }

    private void MenuAffichageEcranRetour_Click(object sender, MouseButtonEventArgs e)
    {
        VueAffichageEcran.Visibility = Visibility.Collapsed;
        VueControleLateral.Visibility = Visibility.Visible;
    }

    private void BtnPleinEcran_Click(object sender, RoutedEventArgs e)
    {
        ActiverPleinEcran();
    }

    private void ChkAjusterDefinition_Changed(object sender, RoutedEventArgs e)
    {
        // Sent immediately to the active session; other tabs receive the current setting only when
        // they next connect.
        _ongletActif?.Session.EnvoyerAjustementDefinition(ChkAjusterDefinition.IsChecked == true);
    }

    private bool _pleinEcranActif;
    private BarreFlottanteAction? _barrePleinEcran;
    /// <summary>
    /// Margin saved on entering full screen and restored on leaving it.
    /// </summary>
    private Thickness _margeEcranDistantNormale;

    /// <summary>
    /// Collapses every chrome row and both side columns, removes the remote view's margin and
    /// border, and makes the window borderless and maximised. A floating bar is the only way back,
    /// and a second call while active does nothing.
    /// </summary>
    private void ActiverPleinEcran()
    {
        if (_pleinEcranActif) return;
        _pleinEcranActif = true;

        RangeeBandeauTitre.Height = new GridLength(0);
        RangeeOnglets.Height = new GridLength(0);
        RangeeMiseAJour.Height = new GridLength(0);
        RangeeStatut.Height = new GridLength(0);
        RangeeAnomalies.Height = new GridLength(0);
        RangeeDiagnostic.Height = new GridLength(0);
        _margeEcranDistantNormale = BordureEcranDistant.Margin;
        BordureEcranDistant.Margin = new Thickness(0);
        BordureEcranDistant.BorderThickness = new Thickness(0);
        ColGauche.Width = new GridLength(0);
        ColDroite.Width = new GridLength(0);
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;

        _barrePleinEcran?.Close();
        _barrePleinEcran = new BarreFlottanteAction("Mode plein écran", "Quitter le plein écran");
        _barrePleinEcran.ActionDemandee += DesactiverPleinEcran;
        _barrePleinEcran.Closed += (_, _) => _barrePleinEcran = null;
        _barrePleinEcran.Show();
    }

    /// <summary>
    /// Restores the rows, with the title row back at a fixed 60, and the saved margin with a
    /// one-pixel border. The left column comes back expanded and the right one folded, and the
    /// window stays maximised with a normal border.
    /// </summary>
    private void DesactiverPleinEcran()
    {
        if (!_pleinEcranActif) return;
        _pleinEcranActif = false;

        RangeeBandeauTitre.Height = new GridLength(60);
        RangeeOnglets.Height = GridLength.Auto;
        RangeeMiseAJour.Height = GridLength.Auto;
        RangeeStatut.Height = GridLength.Auto;
        RangeeAnomalies.Height = GridLength.Auto;
        RangeeDiagnostic.Height = GridLength.Auto;
        BordureEcranDistant.Margin = _margeEcranDistantNormale;
        BordureEcranDistant.BorderThickness = new Thickness(1);
        ColGauche.Width = new GridLength(LargeurPanneauLateral);
        ColDroite.Width = new GridLength(LargeurPanneauReplie);
        WindowStyle = WindowStyle.SingleBorderWindow;
        WindowState = WindowState.Maximized;

        _barrePleinEcran?.Close();
        _barrePleinEcran = null;
    }

    /// <summary>
    /// Per-tab lock shown as a veil over the remote view while an Ans request waits for its reply.
    /// Reading without an active tab gives false; writing without one still shows or hides the
    /// veil.
    /// </summary>
    private bool EntreeVerrouilleePendantAns
    {
        get => _ongletActif?.EntreeVerrouilleePendantAns ?? false;
        set
        {
            if (_ongletActif is not null) _ongletActif.EntreeVerrouilleePendantAns = value;
            VoileVerrouAns.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private bool ImageAffichee => _ongletActif?.ImageAffichee ?? false;

    /// <summary>
    /// Maps a point on the image control to 0..1 coordinates on the remote screen, allowing for the
    /// letterboxing of a uniformly scaled image. e.g. a 1000x500 control showing a 1920x1080 frame
    /// is wider than the frame, so the image is 500 high and about 888.9 wide with a 55.6 left
    /// margin. A click at (500, 250) gives (0.5, 0.5), and a click at x 30 falls in the bar and
    /// returns null.
    /// </summary>
    private (double X, double Y)? CoordonneesNormalisees(Point position)
    {
        var bitmap = _ongletActif?.Bitmap;
        if (bitmap is null || ImgEcranDistant.ActualWidth <= 0 || ImgEcranDistant.ActualHeight <= 0)
        {
            return null;
        }

        var rapportImage = (double)bitmap.PixelWidth / bitmap.PixelHeight;
        double largeurAffichee, hauteurAffichee, decalageX, decalageY;
        if (ImgEcranDistant.ActualWidth / ImgEcranDistant.ActualHeight > rapportImage)
        {
            hauteurAffichee = ImgEcranDistant.ActualHeight;
            largeurAffichee = hauteurAffichee * rapportImage;
            decalageX = (ImgEcranDistant.ActualWidth - largeurAffichee) / 2;
            decalageY = 0;
        }
        else
        {
            largeurAffichee = ImgEcranDistant.ActualWidth;
            hauteurAffichee = largeurAffichee / rapportImage;
            decalageX = 0;
            decalageY = (ImgEcranDistant.ActualHeight - hauteurAffichee) / 2;
        }

        var x = (position.X - decalageX) / largeurAffichee;
        var y = (position.Y - decalageY) / hauteurAffichee;
        // Points in the bars around the image give values outside 0..1 and are not sent.
        if (x < 0 || x > 1 || y < 0 || y > 1)
        {
            return null;
        }
        return (x, y);
    }

    /// <summary>
    /// Moves are sent only while a frame is displayed and the pointer is over the image itself.
    /// </summary>
    private void ImgEcranDistant_MouseMove(object sender, MouseEventArgs e)
    {
        if (_ongletActif is null || !ImageAffichee) return;
        var coords = CoordonneesNormalisees(e.GetPosition(ImgEcranDistant));
        if (coords is null) return;
        _ongletActif.Session.EnvoyerDeplacementSouris(coords.Value.X, coords.Value.Y);
    }

    /// <summary>
    /// Focusing the image makes it receive key events for the remote session. Any button other than
    /// the left one is sent as not-left, so middle and right buttons both act as the right one.
    /// </summary>
    private void ImgEcranDistant_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!ImageAffichee) return;
        ImgEcranDistant.Focus();
        _ongletActif?.Session.EnvoyerClicSouris(e.ChangedButton == MouseButton.Left, true);
    }

    private void ImgEcranDistant_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!ImageAffichee) return;
        _ongletActif?.Session.EnvoyerClicSouris(e.ChangedButton == MouseButton.Left, false);
    }

    /// <summary>
    /// The raw WPF wheel delta is forwarded unchanged, positive away from the user.
    /// </summary>
    private void ImgEcranDistant_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_ongletActif is null || !ImageAffichee) return;
        _ongletActif.Session.EnvoyerMolette(e.Delta);
    }

    /// <summary>
    /// Polled every 500 ms for the active tab only. Text that differs from the last known value is
    /// sent, and that value is updated before sending, so a failed send is not retried until the
    /// text changes. Clipboard access can throw when another process holds it; that is reported
    /// instead of crashing the timer.
    /// </summary>
    private void VerifierPressePapierLocal()
    {
        if (_ongletActif is null) return;
        try
        {
            if (!Clipboard.ContainsText()) return;
            var texte = Clipboard.GetText();
            if (texte == _ongletActif.DernierPressePapierConnu) return;
            _ongletActif.DernierPressePapierConnu = texte;
            var ok = _ongletActif.Session.EnvoyerPressePapier(texte);
            SignalerDiagnostic($"[diag] Presse-papiers local modifie ({texte.Length} caracteres), envoi {(ok ? "reussi" : "ECHOUE (canal controle ferme)")}.");
        }
        catch (Exception ex)
        {
            SignalerAnomalie($"Presse-papiers (envoi) : {ex.Message}");
        }
    }

    /// <summary>
    /// The last known value is updated before SetText, so the next poll sees the same text and does
    /// not send it straight back to the machine it came from.
    /// </summary>
    private void AppliquerPressePapierRecu(SessionOnglet onglet, string texte)
    {
        try
        {
            onglet.DernierPressePapierConnu = texte; // évite un renvoi immédiat vers le distant
            Clipboard.SetText(texte);
        }
        catch (Exception ex)
        {
            SignalerAnomalie($"Presse-papiers (réception) : {ex.Message}");
        }
    }

    /// <summary>
    /// Any running timer is stopped and replaced, so repeated calls never leave two refresh loops
    /// running.
    /// </summary>
    private void DemarrerRafraichissementListeAuto()
    {
        _minuteurRafraichissementListe?.Stop();
        _minuteurRafraichissementListe = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _minuteurRafraichissementListe.Tick += async (_, _) => await RafraichirListePostesCompteAsync();
        _minuteurRafraichissementListe.Start();
    }

    private void ArreterRafraichissementListeAuto()
    {
        _minuteurRafraichissementListe?.Stop();
        _minuteurRafraichissementListe = null;
    }

    /// <summary>
    /// Marked handled so WPF does not also act on the key locally, such as moving focus with Tab or
    /// arrows.
    /// </summary>
    private void ImgEcranDistant_KeyDown(object sender, KeyEventArgs e)
    {
        if (!ImageAffichee) return;
        EnvoyerTouche(e, true);
        e.Handled = true;
    }

    private void ImgEcranDistant_KeyUp(object sender, KeyEventArgs e)
    {
        if (!ImageAffichee) return;
        EnvoyerTouche(e, false);
        e.Handled = true;
    }

    /// <summary>
    /// Alt combinations arrive as Key.System with the real key in SystemKey, so that key is used
    /// instead. A virtual-key code of 0 means no mapping exists, and the key is dropped.
    /// </summary>
    private void EnvoyerTouche(KeyEventArgs e, bool appuye)
    {
        var cle = e.Key == Key.System ? e.SystemKey : e.Key;
        var virtualKey = KeyInterop.VirtualKeyFromKey(cle);
        if (virtualKey == 0) return;

        _ongletActif?.Session.EnvoyerTouche((ushort)virtualKey, appuye);
    }

    /// <summary>
    /// On close every session is disposed, all screen sharing stops and the signaling client is
    /// released, whether or not sessions were ended on the server first.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        foreach (var onglet in _onglets.ToList())
        {
            onglet.Session.Dispose();
        }
        _partageEcranMutualise.ArreterTout();
        _signalisation?.DisposeAsync();
        base.OnClosed(e);
    }
}
