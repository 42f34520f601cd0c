// Remplacant de la bibliotheque CymeDorRemoteWindowsShared, introuvable ici : resolution de l'ecran principal (user32).
using System.Runtime.InteropServices;

namespace CymeDorRemoteWindowsShared;

public static class ResolutionHelper
{
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>Largeur et hauteur, en pixels, de l'ecran principal.</summary>
    public static (int, int) ObtenirResolutionEcranPrincipal() =>
        (GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
}
