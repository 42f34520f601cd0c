/*
 * Keeps a single remembered email account, with an optional identifier, as a JSON file in the
 * user's local application data folder. Charger reads it back, Enregistrer replaces it and Effacer
 * deletes it. Reading and deleting swallow every exception, but writing lets them reach the
 * caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GalmeVio.Data;

/// <summary>Compte email sauvegardé ("Me rappeler de moi"), JSON en AppData\Local\CymeDor\RemoteControl.</summary>
public record CompteMemorise(string Email, string Identifiant = "");

public static class CompteMemoriseStore
{
    /// <summary>
    /// Resolved once, when the type is first used, and shared by all three methods.
    /// </summary>
    private static readonly string CheminFichier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CymeDor", "RemoteControl", "compte_memorise.json");

    public static CompteMemorise? Charger()
    {
        try
        {
            if (!File.Exists(CheminFichier))
            {
                return null;
            }

            string json = File.ReadAllText(CheminFichier);
            // A file holding the JSON literal null also yields null, the same result as a missing
            // or unreadable file.
            return JsonSerializer.Deserialize<CompteMemorise>(json);
        }
        catch
        {
            return null;
        }
    }

    public static void Enregistrer(string email, string identifiant)
    {
        // CreateDirectory does nothing when the folder already exists, and it is needed before the
        // first write.
        Directory.CreateDirectory(Path.GetDirectoryName(CheminFichier)!);
        var entree = new CompteMemorise(email, identifiant);
        // The whole file is overwritten, so only one account is ever kept.
        File.WriteAllText(CheminFichier, JsonSerializer.Serialize(entree));
    }

    /// <summary>
    /// Any failure is ignored, so the file may still exist afterwards.
    /// </summary>
    public static void Effacer()
    {
        try
        {
            if (File.Exists(CheminFichier))
            {
                File.Delete(CheminFichier);
            }
        }
        catch
        {
        }
    }
}
