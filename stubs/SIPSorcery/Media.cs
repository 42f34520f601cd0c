// Remplacant simple de SIPSorceryMedia.Abstractions (SIPSorcery n'est pas servi ici) : les types video appeles.
namespace SIPSorceryMedia.Abstractions;

public enum VideoPixelFormatsEnum
{
    Bgra,
    Bgr
}

public enum VideoCodecsEnum
{
    VP8
}

public class VideoFormat
{
    public int FormatID { get; }
    public string FormatName { get; }
    public int ClockRate { get; }

    public VideoFormat(int formatId, string formatName, int clockRate)
    {
        FormatID = formatId;
        FormatName = formatName;
        ClockRate = clockRate;
    }
}

/// <summary>Image decodee : pixels BGR, 3 octets par pixel.</summary>
public record VideoSample(uint Width, uint Height, byte[] Sample);
