// Remplacant de la bibliotheque CymeDorRemoteWindowsShared, introuvable ici : icone personnalisee de l'application.
namespace CymeDorRemoteWindowsShared;

public static class IconePersonnaliseeStore
{
    private const string NomFichierIcone = "icone_personnalisee.ico";

    /// <summary>Chemin de l'icone personnalisee du dossier de l'application, ou null s'il n'y en a pas.</summary>
    public static string? ResoudreCheminIcone(string dossierApplication)
    {
        string chemin = Path.Combine(dossierApplication, NomFichierIcone);
        return File.Exists(chemin) ? chemin : null;
    }
}
