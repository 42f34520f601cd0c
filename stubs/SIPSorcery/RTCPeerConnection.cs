// Remplacant simple de SIPSorcery.Net (SIPSorcery n'est pas servi ici), sans reseau ni codec : deux
// RTCPeerConnection d'un meme processus se relient par leurs SDP, qui portent le nom de chaque connexion.
using System.Collections.Concurrent;
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public class RTCPeerConnection
{
    // Connexions ayant produit une offre ou une reponse, par nom.
    private static readonly ConcurrentDictionary<string, RTCPeerConnection> Connexions = new();

    private readonly string _nom = Guid.NewGuid().ToString("N");
    private readonly List<RTCDataChannel> _canaux = new();
    private RTCPeerConnection? _distant;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public List<VideoStream> VideoStreamList { get; } = new();

    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<int, IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceivedByIndex;

    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
    }

    public void addTrack(MediaStreamTrack track) =>
        VideoStreamList.Add(new VideoStream(this, VideoStreamList.Count, track));

    public Task<RTCDataChannel> createDataChannel(string label)
    {
        var canal = new RTCDataChannel(label);
        _canaux.Add(canal);
        return Task.FromResult(canal);
    }

    public RTCSessionDescriptionInit createOffer() => CreerDescription(RTCSdpType.offer);

    public RTCSessionDescriptionInit createAnswer()
    {
        if (_distant is null)
        {
            throw new InvalidOperationException("Aucune offre distante : appeler setRemoteDescription avant createAnswer.");
        }
        return CreerDescription(RTCSdpType.answer);
    }

    private RTCSessionDescriptionInit CreerDescription(RTCSdpType type)
    {
        Connexions[_nom] = this;
        return new RTCSessionDescriptionInit
        {
            type = type,
            sdp = $"v=0\r\no=- {_nom} 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n"
        };
    }

    /// <summary>Retourne une tache terminee, puis annonce un candidat hote.</summary>
    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        _ = Task.Run(() => onicecandidate?.Invoke(
            new RTCIceCandidate($"candidate:{_nom} 1 udp 2130706431 127.0.0.1 9 typ host")));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns nothing and throws on an unknown SDP; the real method returns a
    /// SetDescriptionResultEnum that reports a failed description.
    /// </summary>
    public void setRemoteDescription(RTCSessionDescriptionInit description)
    {
        string nomDistant = description.sdp.Split("\r\n")
            .FirstOrDefault(l => l.StartsWith("o=", StringComparison.Ordinal))?.Split(' ').ElementAtOrDefault(1) ?? "";
        if (!Connexions.TryGetValue(nomDistant, out RTCPeerConnection? distant))
        {
            throw new InvalidOperationException("SDP distant inconnu : aucune connexion de ce processus ne porte ce nom.");
        }

        _distant = distant;
        if (description.type == RTCSdpType.answer)
        {
            Apparier(distant);
        }
    }

    /// <summary>Sans reseau, un candidat n'a rien a joindre : il est accepte tel quel.</summary>
    public void addIceCandidate(RTCIceCandidateInit candidat)
    {
    }

    // Cote offrant : chaque canal cree ici recoit un jumeau du meme libelle chez le repondant.
    private void Apparier(RTCPeerConnection repondant)
    {
        repondant._distant = this;
        foreach (RTCDataChannel canal in _canaux)
        {
            var jumeau = new RTCDataChannel(canal.label) { Jumeau = canal, readyState = RTCDataChannelState.open };
            repondant._canaux.Add(jumeau);
            canal.Jumeau = jumeau;
            canal.readyState = RTCDataChannelState.open;
            repondant.ondatachannel?.Invoke(jumeau);
        }
        ChangerEtat(RTCPeerConnectionState.connected);
        repondant.ChangerEtat(RTCPeerConnectionState.connected);
    }

    private void ChangerEtat(RTCPeerConnectionState etat)
    {
        connectionState = etat;
        if (etat != RTCPeerConnectionState.connected)
        {
            _canaux.ForEach(canal => canal.readyState = RTCDataChannelState.closed);
        }
        onconnectionstatechange?.Invoke(etat);
    }

    public void close()
    {
        if (connectionState == RTCPeerConnectionState.closed)
        {
            return;
        }
        Connexions.TryRemove(_nom, out _);
        ChangerEtat(RTCPeerConnectionState.closed);
        if (_distant?.connectionState == RTCPeerConnectionState.connected)
        {
            _distant.ChangerEtat(RTCPeerConnectionState.disconnected);
        }
    }

    /// <summary>
    /// The endpoint is always loopback port 9; the real event passes the endpoint the frame came
    /// from.
    /// </summary>
    internal void RecevoirVideo(int index, uint horodatage, byte[] trame, VideoFormat format) =>
        OnVideoFrameReceivedByIndex?.Invoke(index, new IPEndPoint(IPAddress.Loopback, 9), horodatage, trame, format);

    /// <summary>Flux video d'une piste : ce qui y est envoye arrive chez la connexion distante, au meme index.</summary>
    public class VideoStream
    {
        private readonly RTCPeerConnection _connexion;
        private readonly int _index;
        private readonly VideoFormat _format;
        private uint _horodatage;

        internal VideoStream(RTCPeerConnection connexion, int index, MediaStreamTrack piste)
        {
            _connexion = connexion;
            _index = index;
            _format = piste.Formats[0];
        }

        public void SendVideo(uint duree, byte[] trame)
        {
            RTCPeerConnection? distant = _connexion._distant;
            if (_connexion.connectionState != RTCPeerConnectionState.connected || distant is null)
            {
                return;
            }
            _horodatage += duree;
            distant.RecevoirVideo(_index, _horodatage, trame, _format);
        }
    }
}
