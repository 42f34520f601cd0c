/*
 * Runs the controlling side of a WebRTC session. It builds one peer connection with two VP8 video
 * tracks: index 0 receives the remote screen, which is decoded to BGRA and raised through
 * ImageRecue, and index 1 sends the local screen when sharing is on. The "controle" data channel
 * carries text commands both ways: input, chat, clipboard, transfer stop and screen-share start
 * and end. The "fichiers" channel carries file transfers through the transfer sender and receiver.
 * Signaling takes this order: CreerOffreAsync, send the offer, RecevoirReponse, then
 * AjouterCandidatIce for each remote candidate, while CandidatIceGenere supplies local candidates
 * to forward. While PartageEcranActif is true, incoming video is dropped and the mouse, key and
 * wheel methods send nothing.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;
using GalmeVio.Core;
using BraneRo;
using CymeDorRemoteWindowsShared;
using FrameCapturee = CymeDorRemoteWindowsShared.FrameCapturee;

namespace GalmeVio.Networking;

/// <summary>
/// Noyau WebRTC cote pilote : PeerConnection avec flux video + data channels.
/// </summary>
public class WebRtcSession : IDisposable
{
    /// <summary>
    /// Single peer connection, closed in Dispose; every track and channel below belongs to it.
    /// </summary>
    private readonly RTCPeerConnection _pc;
    /// <summary>
    /// Created synchronously in the constructor, so it exists before any offer is made;
    /// EnvoyerTexte still checks that it is open before sending.
    /// </summary>
    private RTCDataChannel? _canalControle;
    private RTCDataChannel? _canalFichiers;
    private readonly TransfertRecepteur _recepteurFichiers;
    private readonly PartageEcranMutualiseService _partageEcranMutualise;
    /// <summary>
    /// Every 10 seconds, forces a key frame on the screen-share encoder so the receiver can resync
    /// after losses; exceptions are swallowed so the timer thread keeps running.
    /// </summary>
    private readonly System.Threading.Timer _minuteurKeyFrameEcranControl;
    /// <summary>
    /// Token source of the only file send that DemanderArretEnvoi can cancel; a new send replaces
    /// it.
    /// </summary>
    private CancellationTokenSource? _annulationEnvoiCourant;
    /// <summary>
    /// Makes the first-frame diagnostic in OnFramePropreEcranCapturee fire once per session,
    /// whichever branch sets it first.
    /// </summary>
    private bool _premierEnvoiPartageEcranSignale;

    public event Action<string>? TransfertDemarre;
    public event Action<long, long>? ProgressionTransfert;
    public event Action<string>? TransfertRecu;
    public event Action<string>? ErreurTransfert;
    public event Action<string>? CandidatIceGenere;
    public event Action<int, int, byte[]>? ImageRecue;
    public event Action? Connecte;
    public event Action<string>? MessageRecu;
    public event Action<string>? MessageChatRecu;
    public event Action<string>? EtatChange;

    /// <summary>Diagnostic : nombre de frames video brutes recues (tous index confondus avant filtre/decodage).</summary>
    public int ImagesRecuesBrutes { get; private set; }

    /// <summary>Diagnostic : nombre de frames video effectivement decodees avec succes.</summary>
    public int ImagesDecodeesAvecSucces { get; private set; }

    /// <summary>Diagnostic : journal brut de ce qui se passe dans le pipeline (frames recues, index, decodage).</summary>
    public event Action<string>? Diagnostic;

    public bool PartageEcranActif { get; private set; }

    /// <summary>
    /// Used only to decode incoming frames; screen-share encoding has its own instance so the codec
    /// states stay separate.
    /// </summary>
    private readonly VpxVideoEncoder _decodeurEcranPilote = new VpxVideoEncoder();
    /// <summary>
    /// Remembers which stream indices have produced a frame, so each index is logged only on its
    /// first frame.
    /// </summary>
    private readonly HashSet<int> _indicesVideoVus = new HashSet<int>();
    private readonly VpxVideoEncoder _encodeurEcranControl = new VpxVideoEncoder();

    public WebRtcSession(TurnCredentials turn, PartageEcranMutualiseService partageEcranMutualise)
    {
        _partageEcranMutualise = partageEcranMutualise;
        _partageEcranMutualise.ArretDemande += OnArretPartageEcranMutualiseDemande;
        // turn.Urls needs at least one entry or indexing throws. The first URL is added without
        // credentials and the second with them. With a single URL, that URL appears twice, once
        // with the TURN username and password.
        var config = new RTCConfiguration
        {
            iceServers = new List<RTCIceServer>
            {
                new() { urls = turn.Urls[0] },
                new()
                {
                    urls = turn.Urls.Length > 1 ? turn.Urls[1] : turn.Urls[0],
                    username = turn.Username,
                    credential = turn.Password
                }
            }
        };
        _pc = new RTCPeerConnection(config);

        // The add order fixes the stream indices used below: this receive-only track is index 0
        // (decoded) and the send-only one is index 1 (VideoStreamList[1] in
        // OnFramePropreEcranCapturee).
        var trackVideo = new MediaStreamTrack(FormatsVideo, MediaStreamStatusEnum.RecvOnly);
        _pc.addTrack(trackVideo);
        var trackEcranCible = new MediaStreamTrack(FormatsVideo, MediaStreamStatusEnum.SendOnly);
        _pc.addTrack(trackEcranCible);

        _pc.OnVideoFrameReceivedByIndex += (index, endpoint, timestamp, frame, format) =>
        {
            if (_indicesVideoVus.Add(index))
            {
                Diagnostic?.Invoke($"[diag] Premiere frame video reçue sur l'index {index} ({frame.Length} octets).");
            }
            // Frames on any other index are only logged above, never decoded.
            if (index != 0)
            {
                return;
            }

            // Incoming remote video is skipped and not counted while the local screen is being
            // shared.
            if (PartageEcranActif)
            {
                return;
            }

            ImagesRecuesBrutes++;
            try
            {
                // One encoded frame may yield zero or several samples; each one counts as decoded
                // and raises ImageRecue with its width, its height and its raw BGRA bytes.
                var samples = _decodeurEcranPilote.DecodeVideo(frame, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);
                foreach (var s in samples)
                {
                    ImagesDecodeesAvecSucces++;
                    ImageRecue?.Invoke((int)s.Width, (int)s.Height, s.Sample);
                }
            }
            catch (Exception ex)
            {
                // Decode errors are reported through EtatChange instead of escaping the callback,
                // so later frames are still processed.
                EtatChange?.Invoke("Erreur decodage : " + ex.Message);
            }
        };

        // A null candidate marks the end of gathering and is not forwarded; only the candidate
        // string is passed on, without sdpMid or line index.
        _pc.onicecandidate += candidat =>
        {
            if (candidat is not null)
            {
                CandidatIceGenere?.Invoke(candidat.candidate);
            }
        };

        _pc.onconnectionstatechange += etat =>
        {
            EtatChange?.Invoke(etat.ToString());
            if (etat == RTCPeerConnectionState.connected)
            {
                Connecte?.Invoke();
            }
        };

        // Blocks until the channel exists; both channels are created here, before CreerOffreAsync
        // can run, so the offer includes them.
        _canalControle = _pc.createDataChannel("controle").GetAwaiter().GetResult();
        _canalControle.onmessage += (dc, protocole, donnees) =>
        {
            // Messages are read as UTF-8 text. "ARRET_TRANSFERT" cancels the local file send. "T "
            // marks chat, and "T bonjour" raises MessageChatRecu with "bonjour". Anything else
            // goes to MessageRecu unchanged.
            var texte = Encoding.UTF8.GetString(donnees);
            if (texte == "ARRET_TRANSFERT")
            {
                DemanderArretEnvoi();
            }
            else if (texte.StartsWith("T ", StringComparison.Ordinal))
            {
                MessageChatRecu?.Invoke(texte[2..]);
            }
            else
            {
                MessageRecu?.Invoke(texte);
            }
        };

        // Received files go to a fixed subfolder of Downloads in the user profile.
        var dossierTelechargements = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "CYMEDOR REMOTE");
        _recepteurFichiers = new TransfertRecepteur(dossierTelechargements);
        _recepteurFichiers.TransfertDemarre += nom => TransfertDemarre?.Invoke(nom);
        _recepteurFichiers.Progression += (recus, total) => ProgressionTransfert?.Invoke(recus, total);
        _recepteurFichiers.TransfertTermine += chemin => TransfertRecu?.Invoke(chemin);
        _recepteurFichiers.Erreur += msg => ErreurTransfert?.Invoke(msg);

        _canalFichiers = _pc.createDataChannel("fichiers").GetAwaiter().GetResult();
        // Tells the receiver whether the payload is binary (file data) or text, based on the data
        // channel protocol.
        _canalFichiers.onmessage += (dc, protocole, donnees) =>
            _recepteurFichiers.TraiterMessage(protocole == DataChannelPayloadProtocols.WebRTC_Binary, donnees);

        _minuteurKeyFrameEcranControl = new System.Threading.Timer(
            _ => { try { _encodeurEcranControl.ForceKeyFrame(); } catch { } },
            null,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(10));
    }

    public async Task EnvoyerFichierAsync(string chemin, Action<long, long>? progression = null)
    {
        if (_canalFichiers is null)
        {
            throw new InvalidOperationException("Canal de transfert non initialise.");
        }
        // The previous token source is disposed and replaced, so DemanderArretEnvoi only reaches
        // this latest send.
        _annulationEnvoiCourant?.Dispose();
        var cts = new CancellationTokenSource();
        _annulationEnvoiCourant = cts;
        try
        {
            await new TransfertEmetteur().EnvoyerAsync(new AdaptateurCanalTransfert(_canalFichiers), chemin, progression, cts.Token);
        }
        finally
        {
            // Clears the field only if no later call has replaced it, so a newer send stays
            // cancellable when an older one finishes.
            if (_annulationEnvoiCourant == cts)
            {
                _annulationEnvoiCourant = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>Demande l'arret de l'envoi de fichier en cours depuis ce poste (tuer/pause cote envoi).</summary>
    public void DemanderArretEnvoi()
    {
        // Does nothing when no send is in progress; cancellation reaches the sender through its
        // token.
        _annulationEnvoiCourant?.Cancel();
    }

    /// <summary>Demande a la cible d'arreter l'envoi de fichier en cours (tuer/pause cote reception).</summary>
    public void DemanderArretReception()
    {
        // The target handles this text; the same word received here triggers DemanderArretEnvoi in
        // the control handler.
        EnvoyerTexte("ARRET_TRANSFERT");
    }

    /// <summary>
    /// Demande a la cible d'injecter Ctrl+Alt+Suppr.
    /// </summary>
    public bool EnvoyerCtrlAltSuppr() => EnvoyerTexte("CTRL_ALT_SUPPR");

    /// <summary>
    /// Active le partage d'ecran : souscrit a la capture mutualisee de l'ecran local ;
    /// chaque frame recue de ce service est encodee et envoyee sur le flux video d'index 1.
    /// </summary>
    public void DemarrerPartageEcran()
    {
        // Repeated calls are ignored, so the capture callback is subscribed only once.
        if (PartageEcranActif)
        {
            return;
        }
        PartageEcranActif = true;
        _partageEcranMutualise.SAbonner(OnFramePropreEcranCapturee);
        // The false result is only logged: sharing stays active locally even when the peer was not
        // told.
        var okEnvoi = EnvoyerTexte("PARTAGE_ECRAN_DEBUT");
        Diagnostic?.Invoke("[diag] Partage ecran demarre localement, capture (mutualisee) demandee, message PARTAGE_ECRAN_DEBUT " + (okEnvoi ? "envoye" : "NON envoye (canal controle ferme)") + ".");
    }

    /// <summary>Arrete immediatement le partage d'ecran bidirectionnel depuis le bouton local.</summary>
    public void ArreterPartageEcran()
    {
        if (!PartageEcranActif)
        {
            return;
        }
        // Cleared before unsubscribing, so frame and input checks see the stopped state at once.
        PartageEcranActif = false;
        _partageEcranMutualise.SeDesabonner(OnFramePropreEcranCapturee);
        EnvoyerTexte("PARTAGE_ECRAN_FIN");
    }

    /// <summary>
    /// A stop requested by the shared capture service goes through the same path, so the peer also
    /// receives PARTAGE_ECRAN_FIN.
    /// </summary>
    private void OnArretPartageEcranMutualiseDemande()
    {
        if (PartageEcranActif)
        {
            ArreterPartageEcran();
        }
    }

    private void OnFramePropreEcranCapturee(FrameCapturee frame)
    {
        // Captured frames are dropped until the connection is "connected"; the diagnostic fires
        // once.
        if (_pc.connectionState != RTCPeerConnectionState.connected)
        {
            if (!_premierEnvoiPartageEcranSignale)
            {
                _premierEnvoiPartageEcranSignale = true;
                Diagnostic?.Invoke($"[diag] Frame de partage capturee mais connexion pas encore 'connected' (etat actuel : {_pc.connectionState}) - abandonnee.");
            }
            return;
        }
        try
        {
            // Each dimension is cut down to a multiple of 16 before encoding. For example,
            // 1366x768 becomes 1360x768. Each row is then copied as 1360*4 = 5440 bytes from
            // source offset row*1366*4, dropping the right-hand columns and any bottom rows. This
            // assumes the source rows are tightly packed at width*4 bytes.
            int largeurEncode = frame.Largeur - (frame.Largeur % 16);
            int hauteurEncode = frame.Hauteur - (frame.Hauteur % 16);
            byte[] donneesEncode = frame.DonneesBgra;
            if (largeurEncode != frame.Largeur || hauteurEncode != frame.Hauteur)
            {
                donneesEncode = new byte[largeurEncode * hauteurEncode * 4];
                for (int ligne = 0; ligne < hauteurEncode; ligne++)
                {
                    Buffer.BlockCopy(frame.DonneesBgra, ligne * frame.Largeur * 4, donneesEncode, ligne * largeurEncode * 4, largeurEncode * 4);
                }
            }

            var encodee = _encodeurEcranControl.EncodeVideo(largeurEncode, hauteurEncode, donneesEncode, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);
            int nombreFlux = _pc.VideoStreamList.Count;
            if (!_premierEnvoiPartageEcranSignale)
            {
                _premierEnvoiPartageEcranSignale = true;
                Diagnostic?.Invoke($"[diag] Premier envoi de partage ecran : {nombreFlux} flux video dans VideoStreamList, encodee={encodee.Length} octets.");
            }
            // Sending needs the send-only track at index 1; with fewer streams the frame is
            // dropped and logged.
            if (nombreFlux >= 2)
            {
                // Duration 3000 in the 90000 Hz RTP clock of FormatsVideo is 1/30 s per frame.
                _pc.VideoStreamList[1].SendVideo(3000, encodee);
            }
            else
            {
                Diagnostic?.Invoke($"[diag] ERREUR : VideoStreamList n'a que {nombreFlux} flux, index 1 introuvable - envoi abandonne.");
            }
        }
        catch (Exception ex)
        {
            // Errors are reported, not thrown, so the capture service keeps delivering frames.
            EtatChange?.Invoke("Erreur encodage/envoi partage ecran : " + ex.Message);
            Diagnostic?.Invoke("[diag] Erreur encodage/envoi partage ecran : " + ex.GetType().Name + " - " + ex.Message);
        }
    }

    /// <summary>Cote pilote : cree l'offre SDP et la retourne apres setLocalDescription.</summary>
    public async Task<string> CreerOffreAsync()
    {
        var offre = _pc.createOffer();
        // The local description is set before the SDP text is returned to the caller for
        // signaling.
        await _pc.setLocalDescription(offre);
        return offre.sdp;
    }

    /// <summary>Cote pilote : applique la reponse SDP venant de la cible.</summary>
    public void RecevoirReponse(string sdpReponse)
    {
        // Must follow CreerOffreAsync; the text is applied as an answer to that offer.
        _pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdpReponse });
    }

    public void AjouterCandidatIce(string candidat, string? sdpMid, int? sdpMLineIndex)
    {
        // A missing line index is sent as 0.
        _pc.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidat,
            sdpMid = sdpMid,
            sdpMLineIndex = (ushort)(sdpMLineIndex ?? 0)
        });
    }

    public void EnvoyerDeplacementSouris(double xNormalise, double yNormalise)
    {
        if (PartageEcranActif)
        {
            return;
        }
        // Coordinates use four decimals and a dot in every culture, e.g. 0.5 and 0.25 give "M
        // 0.5000 0.2500".
        EnvoyerTexte($"M {xNormalise.ToString("F4", CultureInfo.InvariantCulture)} {yNormalise.ToString("F4", CultureInfo.InvariantCulture)}");
    }

    public void EnvoyerClicSouris(bool boutonGauche, bool appuye)
    {
        if (PartageEcranActif)
        {
            return;
        }
        // Press or release, then button: a left press gives "D gauche", a right release gives "U
        // droit".
        EnvoyerTexte($"{(appuye ? "D" : "U")} {(boutonGauche ? "gauche" : "droit")}");
    }

    public void EnvoyerTouche(ushort codeVirtuel, bool appuye)
    {
        if (PartageEcranActif)
        {
            return;
        }
        // Virtual key code then 1 for down, 0 for up, e.g. "K 65 1".
        EnvoyerTexte($"K {codeVirtuel} {(appuye ? 1 : 0)}");
    }

    public void EnvoyerMolette(int delta)
    {
        if (PartageEcranActif)
        {
            return;
        }
        EnvoyerTexte($"W {delta}");
    }

    /// <summary>
    /// Unlike the input methods, clipboard text is sent even while sharing; returns whether the
    /// channel was open.
    /// </summary>
    public bool EnvoyerPressePapier(string texte) => EnvoyerTexte($"C {texte}");

    public void EnvoyerMessageChat(string texte)
    {
        // Same "T " prefix that the control handler strips from incoming chat.
        EnvoyerTexte($"T {texte}");
    }

    /// <summary>Envoie a la cible la resolution de l'ecran principal local ;
    /// avec actif=false, envoie OFF.</summary>
    public void EnvoyerAjustementDefinition(bool actif)
    {
        if (actif)
        {
            // Sends the local primary screen size, e.g. "RESOLUTION_CIBLE 1920 1080".
            var (largeur, hauteur) = ResolutionHelper.ObtenirResolutionEcranPrincipal();
            EnvoyerTexte($"RESOLUTION_CIBLE {largeur} {hauteur}");
        }
        else
        {
            EnvoyerTexte("RESOLUTION_CIBLE OFF");
        }
    }

    /// <summary>Active le mode non surveille sur la cible (mot de passe defini + auto-approbation des sessions).</summary>
    public bool EnvoyerActivationNonSurveillee() => EnvoyerTexte("ACTIVER");

    /// <summary>Desactive le mode non surveille.</summary>
    public bool EnvoyerDesactivationNonSurveillee() => EnvoyerTexte("DESACTIVER");

    /// <summary>
    /// Every control message goes through here; when the channel is missing or not open, the text
    /// is dropped and false is returned.
    /// </summary>
    private bool EnvoyerTexte(string texte)
    {
        if (_canalControle?.readyState == RTCDataChannelState.open)
        {
            _canalControle.send(texte);
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        // The timer is stopped first so it cannot force a key frame on the encoder disposed below.
        _minuteurKeyFrameEcranControl.Dispose();
        if (PartageEcranActif)
        {
            // Stopping the share before close lets PARTAGE_ECRAN_FIN go out while the channel may
            // still be open, and detaches the capture callback.
            ArreterPartageEcran();
        }
        _partageEcranMutualise.ArretDemande -= OnArretPartageEcranMutualiseDemande;
        _pc.close();
        // Codecs are disposed last, after close, so no decode or encode callback is still expected
        // to use them.
        _decodeurEcranPilote.Dispose();
        _encodeurEcranControl.Dispose();
    }

    /// <summary>
    /// Dynamic payload type 96 for VP8 with the standard 90 kHz video clock; shared by both tracks.
    /// </summary>
    private static readonly List<VideoFormat> FormatsVideo = new()
    {
        new VideoFormat(96, "VP8", 90000)
    };

    /// <summary>
    /// Lets the transfer sender write text and binary chunks to the data channel and read its
    /// queued byte count.
    /// </summary>
    private sealed class AdaptateurCanalTransfert : ICanalTransfert
    {
        private readonly RTCDataChannel _canal;

        public AdaptateurCanalTransfert(RTCDataChannel canal)
        {
            _canal = canal;
        }

        public ulong BufferedAmount => _canal.bufferedAmount;

        public void EnvoyerTexte(string texte) => _canal.send(texte);

        public void EnvoyerBinaire(byte[] donnees, int decalage, int compte) => _canal.send(donnees, decalage, compte);
    }
}
