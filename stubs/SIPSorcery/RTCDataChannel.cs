// Remplacant simple de SIPSorcery.Net (SIPSorcery n'est pas servi ici) : un canal de donnees livre chaque envoi,
// dans l'ordre, a son jumeau de l'autre connexion.
using System.Text;

namespace SIPSorcery.Net;

public class RTCDataChannel
{
    public string label { get; }
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;

    /// <summary>Rien n'attend dans un tampon : chaque envoi est livre aussitot.</summary>
    public ulong bufferedAmount => 0;

    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    internal RTCDataChannel? Jumeau { get; set; }

    internal RTCDataChannel(string label)
    {
        this.label = label;
    }

    public void send(string message) =>
        Livrer(DataChannelPayloadProtocols.WebRTC_String, Encoding.UTF8.GetBytes(message));

    public void send(byte[] donnees) => send(donnees, 0, donnees.Length);

    public void send(byte[] donnees, int decalage, int compte) =>
        Livrer(DataChannelPayloadProtocols.WebRTC_Binary, donnees.AsSpan(decalage, compte).ToArray());

    private void Livrer(DataChannelPayloadProtocols protocole, byte[] donnees)
    {
        RTCDataChannel? jumeau = Jumeau;
        if (readyState != RTCDataChannelState.open || jumeau is null)
        {
            throw new InvalidOperationException($"Le canal '{label}' n'est pas ouvert.");
        }
        jumeau.onmessage?.Invoke(jumeau, protocole, donnees);
    }
}
