// Remplacant simple de SIPSorceryMedia.Encoders (SIPSorcery n'est pas servi ici) : aucun VP8, une trame porte
// la largeur et la hauteur (4 octets chacune) puis les pixels BGR de l'image.
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

public sealed class VpxVideoEncoder : IDisposable
{
    private const int TailleEnTete = 8;

    /// <summary>Empaquette une image BGRA en trame (largeur, hauteur, BGR).</summary>
    public byte[] EncodeVideo(int largeur, int hauteur, byte[] bgra, VideoPixelFormatsEnum format, VideoCodecsEnum codec)
    {
        if (format != VideoPixelFormatsEnum.Bgra || bgra.Length < largeur * hauteur * 4)
        {
            throw new ArgumentException("Image BGRA attendue.", nameof(bgra));
        }

        var trame = new byte[TailleEnTete + largeur * hauteur * 3];
        BitConverter.TryWriteBytes(trame.AsSpan(0, 4), largeur);
        BitConverter.TryWriteBytes(trame.AsSpan(4, 4), hauteur);
        for (int pixel = 0, destination = TailleEnTete; pixel < largeur * hauteur; pixel++, destination += 3)
        {
            Buffer.BlockCopy(bgra, pixel * 4, trame, destination, 3);
        }
        return trame;
    }

    /// <summary>Relit une trame de <see cref="EncodeVideo"/> ; leve une exception sur des octets illisibles.</summary>
    public IEnumerable<VideoSample> DecodeVideo(byte[] trame, VideoPixelFormatsEnum format, VideoCodecsEnum codec)
    {
        if (trame.Length < TailleEnTete)
        {
            throw new InvalidDataException("Trame video trop courte.");
        }

        int largeur = BitConverter.ToInt32(trame, 0);
        int hauteur = BitConverter.ToInt32(trame, 4);
        if (largeur <= 0 || hauteur <= 0 || trame.Length - TailleEnTete != (long)largeur * hauteur * 3)
        {
            throw new InvalidDataException("Trame video illisible.");
        }

        return [new VideoSample((uint)largeur, (uint)hauteur, trame[TailleEnTete..])];
    }

    /// <summary>Sans codec il n'y a pas d'image cle a forcer.</summary>
    public void ForceKeyFrame()
    {
    }

    public void Dispose()
    {
    }
}
