using System.Text;
using BraneRo;
using GalmeVio.Core;
using GalmeVio.Networking;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace Tests;

/// <summary>
/// Le cote poste d'une session : une seconde RTCPeerConnection reliee a un WebRtcSession construit
/// comme MainWindow le construit.
/// </summary>
internal sealed class PosteSimule : IDisposable
{
    private readonly Dictionary<string, RTCDataChannel> _canaux = new();

    public RTCPeerConnection Connexion { get; } = new();
    public PartageEcranMutualiseService Partage { get; } = new();
    public WebRtcSession Pilote { get; }
    public List<string> TextesControle { get; } = new();

    public RTCDataChannel Controle => _canaux["controle"];
    public RTCDataChannel Fichiers => _canaux["fichiers"];

    private PosteSimule()
    {
        Pilote = new WebRtcSession(new TurnCredentials(["stun:turn.test", "turn:turn.test"], "u", "p"), Partage);
        var formats = new List<VideoFormat> { new(96, "VP8", 90000) };
        // One send-only and one receive-only track give VideoStreamList two streams. Tests send on
        // index 0 and index 1.
        Connexion.addTrack(new MediaStreamTrack(formats, MediaStreamStatusEnum.SendOnly));
        Connexion.addTrack(new MediaStreamTrack(formats, MediaStreamStatusEnum.RecvOnly));
        // The pilot opens the channels and they arrive here by label. Only texts on 'controle' are
        // recorded, so tests can compare exact sequences.
        Connexion.ondatachannel += canal =>
        {
            _canaux[canal.label] = canal;
            if (canal.label == "controle")
            {
                canal.onmessage += (_, _, donnees) => TextesControle.Add(Encoding.UTF8.GetString(donnees));
            }
        };
    }

    public static async Task<PosteSimule> ConnecterAsync()
    {
        var poste = new PosteSimule();
        var connecte = false;
        // The assert after RecevoirReponse needs Connecte to have fired by then. The handler must
        // therefore be attached before the exchange starts.
        poste.Pilote.Connecte += () => connecte = true;

        string offre = await poste.Pilote.CreerOffreAsync();
        poste.Connexion.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offre });
        var reponse = poste.Connexion.createAnswer();
        await poste.Connexion.setLocalDescription(reponse);
        // The answer goes back only after it is set locally on this side.
        poste.Pilote.RecevoirReponse(reponse.sdp);

        Assert.True(connecte);
        return poste;
    }

    /// <summary>Un recepteur de transfert branche sur le canal de fichiers du poste.</summary>
    public TransfertRecepteur RecevoirFichiers(string destination)
    {
        var recepteur = new TransfertRecepteur(destination);
        // Only WebRTC_Binary frames are flagged as binary. Every other protocol reaches the
        // receiver as text.
        Fichiers.onmessage += (_, protocole, donnees) =>
            recepteur.TraiterMessage(protocole == DataChannelPayloadProtocols.WebRTC_Binary, donnees);
        return recepteur;
    }

    public void Dispose() => Pilote.Dispose();

    /// <summary>Le canal de fichiers du poste, vu par un <see cref="TransfertEmetteur"/>.</summary>
    public sealed class CanalPoste(RTCDataChannel canal) : ICanalTransfert
    {
        public ulong BufferedAmount => canal.bufferedAmount;
        public void EnvoyerTexte(string texte) => canal.send(texte);
        public void EnvoyerBinaire(byte[] donnees, int decalage, int compte) => canal.send(donnees, decalage, compte);
    }
}
