using System.Runtime.CompilerServices;

namespace Tests;

internal static class Initialisation
{
    /// <summary>Profil temporaire : rien n'est ecrit dans le vrai dossier de l'utilisateur.</summary>
    [ModuleInitializer]
    internal static void PointerHomeVersDossierTemporaire()
    {
        string home = Path.Combine(Path.GetTempPath(), "tests-galmevio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }
}
