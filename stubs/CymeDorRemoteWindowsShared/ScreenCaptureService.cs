// Remplacant de la bibliotheque CymeDorRemoteWindowsShared, introuvable ici : capture periodique d'un ecran
// (Graphics.CopyFromScreen). Hors Windows, la capture echoue et le signale par ErreurCapture.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CymeDorRemoteWindowsShared;

public sealed class ScreenCaptureService : IDisposable
{
    // Environ dix cliches par seconde.
    private static readonly TimeSpan Intervalle = TimeSpan.FromMilliseconds(100);

    private readonly int _indexEcran;
    private readonly CancellationTokenSource _arret = new();

    public event Action<FrameCapturee>? FrameDisponible;
    public event Action<Exception>? ErreurCapture;
    public event Action<string>? Diagnostic;

    /// <param name="indexEcran">0 = ecran principal (le seul pris en charge).</param>
    public ScreenCaptureService(int indexEcran)
    {
        _indexEcran = indexEcran;
    }

    /// <summary>Demarre la boucle de capture en arriere-plan.</summary>
    public void Demarrer()
    {
        CancellationToken ct = _arret.Token;
        Task.Run(async () =>
        {
            try
            {
                if (_indexEcran != 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(_indexEcran), _indexEcran, "Seul l'ecran principal (0) est capture.");
                }
                var (largeur, hauteur) = ResolutionHelper.ObtenirResolutionEcranPrincipal();
                Diagnostic?.Invoke($"[capture] Ecran {_indexEcran} : {largeur}x{hauteur}.");
                using var image = new Bitmap(largeur, hauteur, PixelFormat.Format32bppArgb);
                using var graphique = Graphics.FromImage(image);
                while (!ct.IsCancellationRequested)
                {
                    graphique.CopyFromScreen(0, 0, 0, 0, new Size(largeur, hauteur));
                    FrameDisponible?.Invoke(new FrameCapturee(largeur, hauteur, LirePixels(image)));
                    await Task.Delay(Intervalle, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                ErreurCapture?.Invoke(ex);
            }
        });
    }

    // En memoire, Format32bppArgb range chaque pixel en B, G, R, A.
    private static byte[] LirePixels(Bitmap image)
    {
        var zone = new Rectangle(0, 0, image.Width, image.Height);
        BitmapData donnees = image.LockBits(zone, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int octetsParLigne = image.Width * 4;
            var pixels = new byte[octetsParLigne * image.Height];
            for (int ligne = 0; ligne < image.Height; ligne++)
            {
                Marshal.Copy(donnees.Scan0 + ligne * donnees.Stride, pixels, ligne * octetsParLigne, octetsParLigne);
            }
            return pixels;
        }
        finally
        {
            image.UnlockBits(donnees);
        }
    }

    public void Dispose()
    {
        _arret.Cancel();
    }
}
