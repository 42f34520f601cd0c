using System.Security.Cryptography;

namespace BraneRo.Data;

/// <summary>
/// Genere l'ID persistant unique d'un poste : 9 chiffres decimaux
/// (valeur 0..999 999 999, completee par des zeros a gauche), affiche en
/// trois groupes de 3 ("001 004 567").
/// Utilise RandomNumberGenerator (CSPRNG) pour ne pas etre previsible.
/// </summary>
public static class PersistentIdGenerator
{
    public static string Generer()
    {
        Span<byte> octets = stackalloc byte[4];
        RandomNumberGenerator.Fill(octets);
        // A uint spans 0..4 294 967 295; the remainder keeps 0..999 999 999, so "D9" always gives
        // exactly 9 digits, e.g. 4 567 becomes "000004567".
        uint valeur = BitConverter.ToUInt32(octets) % 1_000_000_000u;
        return valeur.ToString("D9");
    }

    /// <summary>
    /// Expects at least 9 characters, otherwise the range slicing throws; "001004567" becomes "001
    /// 004 567".
    /// </summary>
    public static string FormatAffichage(string id) =>
        $"{id[..3]} {id[3..6]} {id[6..9]}";
}
