// Remplacant simple de SIPSorcery.Net (SIPSorcery n'est pas servi ici) : configuration, descriptions et etats.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
}

public class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = new();
}

/// <summary>
/// Only offer and answer exist here; the real SIPSorcery enum also has pranswer and rollback.
/// </summary>
public enum RTCSdpType
{
    offer,
    answer
}

public class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public class RTCIceCandidate
{
    public string candidate { get; }

    public RTCIceCandidate(string candidate)
    {
        this.candidate = candidate;
    }
}

public class RTCIceCandidateInit
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public enum RTCPeerConnectionState
{
    @new,
    connecting,
    connected,
    disconnected,
    failed,
    closed
}

public enum RTCDataChannelState
{
    connecting,
    open,
    closing,
    closed
}

public enum DataChannelPayloadProtocols
{
    WebRTC_String,
    WebRTC_Binary
}

public enum MediaStreamStatusEnum
{
    SendRecv,
    SendOnly,
    RecvOnly,
    Inactive
}

public class MediaStreamTrack
{
    public List<VideoFormat> Formats { get; }
    public MediaStreamStatusEnum StreamStatus { get; }

    public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum streamStatus)
    {
        Formats = formats;
        StreamStatus = streamStatus;
    }
}
