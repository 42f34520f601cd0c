using System;
using System.IO;
using System.Linq;

namespace GalmeVio.Licensing;

/// <summary>
/// Modèle + lecture du fichier licence (lot 8b).
/// Format : en-tête "TELVOMEX-LICENCE-V1" puis lignes "CLE=VALEUR".
/// La signature RSA couvre : MACHINE_ID|EXPIRY|APPLICATION|OPTIONS.
/// </summary>
public record LicenseFile(
    string MachineId,
    string Expiry,            // "AAAAMMJJ"
    string ApplicationCode,   // ici : XRC (CymeDor Remote Control)
    string Options,           // ex : "STANDARD" ou "STANDARD,UNITE=PT"
    string SignatureHex)      // RSA, hex
{
    /// <summary>Lit un fichier licence ; retourne null si absent/illisible/en-tête invalide.</summary>
    public static LicenseFile? Lire(string cheminFichier)
    {
        if (!File.Exists(cheminFichier))
        {
            return null;
        }

        string[] lignes;
        try
        {
            lignes = File.ReadAllLines(cheminFichier);
        }
        catch
        {
            return null;
        }

        // Only the first line is checked as the header; surrounding spaces are tolerated, but case
        // and spelling must match exactly.
        if (lignes.Length == 0 || lignes[0].Trim() != EnTeteAttendu)
        {
            return null;
        }

        string machine = "", expiry = "", application = "", options = "", signature = "";

        // Lines without '=' are skipped; a repeated key keeps its last value, and unknown keys are
        // ignored.
        foreach (string ligne in lignes.Skip(1))
        {
            int egal = ligne.IndexOf('=');
            if (egal < 0)
            {
                continue;
            }

            string cle = ligne.Substring(0, egal);
            // Only the first '=' splits the line, so a value may itself contain '='.
            string valeur = ligne[(egal + 1)..];
            switch (cle)
            {
                case "MACHINE_ID":
                    machine = valeur;
                    break;
                case "EXPIRY":
                    expiry = valeur;
                    break;
                case "APPLICATION":
                    application = valeur;
                    break;
                case "OPTIONS":
                    options = valeur;
                    break;
                case "SIGNATURE":
                    signature = valeur;
                    break;
            }
        }

        // APPLICATION and OPTIONS may be missing and stay empty; the verifier then rejects an
        // empty application code.
        if (machine == "" || expiry == "" || signature == "")
        {
            return null;
        }

        return new LicenseFile(machine, expiry, application, options, signature);
    }

    /// <summary>Contenu signé : MACHINE_ID|EXPIRY|APPLICATION|OPTIONS</summary>
    public string Payload => $"{MachineId}|{Expiry}|{ApplicationCode}|{Options}";

    // Format exact attendu en en-tête, sensible à la casse.
    private const string EnTeteAttendu = "TELVOMEX-LICENCE-V1";
}
