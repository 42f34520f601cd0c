using System.Runtime.CompilerServices;

namespace Tests;

internal static class Initialisation
{
    /// <summary>Profil temporaire : rien n'est ecrit dans le vrai dossier de l'utilisateur.</summary>
    [ModuleInitializer]
    internal static void PointerHomeVersDossierTemporaire()
    {
        string home = Path.Combine(Path.GetTempPath(), "tests-galmevio-" + Guid.NewGuid().ToString("N"));
        // LocalApplicationData n'est rendu que s'il existe deja, comme dans un vrai profil.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }
}
