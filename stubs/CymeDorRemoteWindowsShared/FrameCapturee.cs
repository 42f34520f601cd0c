// Remplacant de la bibliotheque CymeDorRemoteWindowsShared, introuvable ici : un cliche d'ecran.
namespace CymeDorRemoteWindowsShared;

/// <summary>Cliche d'ecran : pixels BGRA, 4 octets par pixel, ligne apres ligne.</summary>
public record FrameCapturee(int Largeur, int Hauteur, byte[] DonneesBgra);
