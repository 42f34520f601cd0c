/*
 * Keeps a most-recent-first list of at most ten connection identifiers, each with its last
 * connection time and an optional secret. The secret is encrypted with DPAPI for the current
 * Windows user and stored in Base64. Every public method reloads the JSON file through Charger,
 * edits the list and rewrites it whole through Sauvegarder, so no state stays in memory between
 * calls. Because Charger falls back to an empty list, an unreadable file is replaced by the next
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalmeVio.Data;

public record ConnectionHistoryEntry(string Id, DateTime DerniereConnexion, string? SecretProtege = null);

public static class ConnectionHistoryStore
{
    /// <summary>
    /// The cap is applied after insertion at the front, so the oldest entries go. With 10 entries
    /// and a new id, the count becomes 11 and RemoveRange(10, 1) drops the last one.
    /// </summary>
    private const int MaxEntrees = 10;

    private static readonly string CheminFichier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CymeDor", "RemoteControl", "historique.json");

    public static List<ConnectionHistoryEntry> Charger()
    {
        try
        {
            if (!File.Exists(CheminFichier))
            {
                return [];
            }

            string json = File.ReadAllText(CheminFichier);
            // Des membres absents des JSON existants (ex : SecretProtege) restent à leur
            // valeur par défaut après désérialisation — juste un champ null, pas une erreur.
            return JsonSerializer.Deserialize<List<ConnectionHistoryEntry>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public static List<ConnectionHistoryEntry> Enregistrer(string id)
    {
        var historique = Charger();

        // The secret is read before the entry is removed, so reconnecting to a known id keeps its
        // stored secret.
        string? secretExistant = historique.FirstOrDefault(e => e.Id == id)?.SecretProtege;
        historique.RemoveAll(e => e.Id == id);
        historique.Insert(0, new ConnectionHistoryEntry(id, DateTime.Now, secretExistant));

        if (historique.Count > MaxEntrees)
        {
            historique.RemoveRange(MaxEntrees, historique.Count - MaxEntrees);
        }

        Sauvegarder(historique);
        return historique;
    }

    public static List<ConnectionHistoryEntry> EnregistrerSecret(string id, string secretClair)
    {
        var historique = Charger();
        var existante = historique.FirstOrDefault(e => e.Id == id);
        // The null entropy and CurrentUser scope mean only the same Windows user can decrypt it.
        // Base64 lets the bytes fit in a JSON string.
        string chiffre = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(secretClair), null, DataProtectionScope.CurrentUser));

        historique.RemoveAll(e => e.Id == id);
        // The previous connection time is kept if the id existed; in every case the entry moves to
        // the front.
        historique.Insert(0, new ConnectionHistoryEntry(id, existante?.DerniereConnexion ?? DateTime.Now, chiffre));

        if (historique.Count > MaxEntrees)
        {
            historique.RemoveRange(MaxEntrees, historique.Count - MaxEntrees);
        }

        Sauvegarder(historique);
        return historique;
    }

    public static List<ConnectionHistoryEntry> EffacerSecret(string id)
    {
        var historique = Charger();
        var existante = historique.FirstOrDefault(e => e.Id == id);
        // For an unknown id nothing is written, and the loaded list is returned unchanged.
        if (existante is not null)
        {
            historique.RemoveAll(e => e.Id == id);
            historique.Insert(0, existante with { SecretProtege = null });
            Sauvegarder(historique);
        }

        return historique;
    }

    public static string? ObtenirSecret(string id)
    {
        var entree = Charger().FirstOrDefault(e => e.Id == id);
        // Covers both an unknown id and an entry with no secret.
        if (entree?.SecretProtege is null)
        {
            return null;
        }

        try
        {
            byte[] clair = ProtectedData.Unprotect(
                Convert.FromBase64String(entree.SecretProtege), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clair);
        }
        catch
        {
            // Bad Base64, or data protected by another user or machine, gives null; the entry
            // stays in the file.
            return null;
        }
    }

    private static void Sauvegarder(List<ConnectionHistoryEntry> historique)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CheminFichier)!);
        // Unlike Charger, I/O errors propagate here to every caller that writes.
        File.WriteAllText(CheminFichier, JsonSerializer.Serialize(historique));
    }

    /// <summary>Supprime du disque les connexions récentes sans secret enregistré.</summary>
    public static void PurgerConnexionsRecentes()
    {
        var historique = Charger();
        // Only entries with a secret survive, and the file is rewritten even when nothing was
        // removed.
        historique.RemoveAll(e => e.SecretProtege is null);
        Sauvegarder(historique);
    }
}
