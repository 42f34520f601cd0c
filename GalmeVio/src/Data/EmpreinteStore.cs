using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalmeVio.Data;

/// <summary>
/// Mot de passe mémorisé pour un identifiant, associé à un compte. Le
/// mot de passe est protégé via ProtectedData (DPAPI, CurrentUser).
/// </summary>
public record EmpreinteEntry(string Compte, string Identifiant, string MotDePasseProtege);

/// <summary>
/// Stockage local des empreintes de connexion, via JSON en AppData\Local\CymeDor\RemoteControl.
/// </summary>
public static class EmpreinteStore
{
    private static readonly string CheminFichier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CymeDor", "RemoteControl", "empreintes.json");

    /// <summary>
    /// A null argument throws here, before any file access.
    /// </summary>
    private static string Normaliser(string valeur) => valeur.Trim().ToLowerInvariant();

    /// <summary>
    /// Returns the entries with their passwords still protected.
    /// </summary>
    public static List<EmpreinteEntry> Lister() => Charger();

    private static List<EmpreinteEntry> Charger()
    {
        try
        {
            if (!File.Exists(CheminFichier))
            {
                return [];
            }

            string json = File.ReadAllText(CheminFichier);
            // A file holding the JSON literal null gives an empty list.
            return JsonSerializer.Deserialize<List<EmpreinteEntry>>(json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static void Sauvegarder(List<EmpreinteEntry> entrees)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CheminFichier)!);
        File.WriteAllText(CheminFichier, JsonSerializer.Serialize(entrees));
    }

    public static void Enregistrer(string compte, string identifiant, string motDePasseClair)
    {
        string compteNorm = Normaliser(compte);
        string identifiantNorm = Normaliser(identifiant);

        // Encryption happens before loading, so a failing Protect call leaves the file untouched.
        string protege = Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(motDePasseClair), null, DataProtectionScope.CurrentUser));

        var entrees = Charger();
        // Removes every entry with the same normalized key, even several, then appends the new one
        // at the end, so list order reflects insertion, not lookup.
        entrees.RemoveAll(e => Normaliser(e.Compte) == compteNorm && Normaliser(e.Identifiant) == identifiantNorm);
        entrees.Add(new EmpreinteEntry(compte, identifiant, protege));
        Sauvegarder(entrees);
    }

    /// <summary>
    /// Clé (compte, identifiant) comparée après normalisation Trim/ToLowerInvariant.
    /// Retourne null si aucune empreinte enregistrée, ou si le déchiffrement DPAPI échoue
    /// (empreinte ignorée sans erreur).
    /// </summary>
    public static string? TrouverMotDePasse(string compte, string identifiant)
    {
        string compteNorm = Normaliser(compte);
        string identifiantNorm = Normaliser(identifiant);

        // Takes the first match; Enregistrer normally leaves at most one per key.
        var entree = Charger().FirstOrDefault(e => Normaliser(e.Compte) == compteNorm && Normaliser(e.Identifiant) == identifiantNorm);
        if (entree == null)
        {
            return null;
        }

        try
        {
            byte[] clair = ProtectedData.Unprotect(
                Convert.FromBase64String(entree.MotDePasseProtege), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clair);
        }
        catch
        {
            return null;
        }
    }

    public static bool EstDejaMemorise(string compte, string identifiant, string motDePasse)
    {
        string? actuel = TrouverMotDePasse(compte, identifiant);
        // The comparison is ordinal and case-sensitive, and a password that cannot be decrypted
        // counts as not remembered.
        return actuel != null && actuel == motDePasse;
    }

    public static void Oublier(string compte, string identifiant)
    {
        string compteNorm = Normaliser(compte);
        string identifiantNorm = Normaliser(identifiant);

        var entrees = Charger();
        entrees.RemoveAll(e => Normaliser(e.Compte) == compteNorm && Normaliser(e.Identifiant) == identifiantNorm);
        // Saves even when nothing matched, which creates the file if it was absent.
        Sauvegarder(entrees);
    }
}
