using System;
using System.IO;

namespace GalmeVio.Data;

/// <summary>
/// Préférence « ne plus demander la confirmation de mémorisation du mot de passe »
/// Non chiffrée : ce n'est pas un secret, un simple fichier marqueur
/// dans AppData\Local\CymeDor\RemoteControl\.
/// </summary>
public static class PreferenceNePlusDemanderEmpreinteStore
{
    private static readonly string CheminFichier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CymeDor", "RemoteControl", "ne_plus_demander_empreinte.marqueur");

    /// <summary>
    /// Indique si la préférence est active (présence du fichier marqueur).
    /// </summary>
    public static bool EstActive()
    {
        try
        {
            // Only the file's existence matters, not its content.
            return File.Exists(CheminFichier);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Active la préférence en créant le fichier marqueur.
    /// </summary>
    public static void Activer()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CheminFichier)!);
            // Failures are swallowed, so a later EstActive may still return false.
            File.WriteAllText(CheminFichier, "1");
        }
        catch
        {
        }
    }
}
