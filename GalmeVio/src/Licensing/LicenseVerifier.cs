using System;
using System.Security.Cryptography;
using System.Text;

namespace GalmeVio.Licensing;

/// <summary>Vérifie signature + identité machine + expiration (lot 8b).</summary>
public static class LicenseVerifier
{
    // Clé publique RSA 2048 bits embarquée (signature RSA sur la forme canonique du fichier licence).
    private const string ModulusHex = "E1AB69B55753971074CFA8B0614C573230ECC8C8397B0AC446889C4380718C7C881E80E3375DC8CA59390E5BD29A9646476BC48662E666D1C3DCAAE3E1B552A2141F2451B9E4891643EF3D7A6D75CF9F67EF9DA977FE4D881A4D3578F7C550F1F16CF4B2CDAAC52B28FE25A53354025CC6FFB384EE49C175CB241E788F86DF70D7DA4EB81055DAF6747307B9ED03A7EDF3BB41D29B05AE0B6FFE088AA3C23AA51CF368E6A378273B070820F68D1056491E731C9344AC23EBE861B3C2845D6511A720B007BB900A742F70A17980801DFCB2B54D12495BC7304B193A6024D5C37EB5914E0477C4CD0D9F48BF6B1B036887914211E787F37974AE705F9CF9DFABD1";
    private const string ExposantHex = "010001"; // 65537

    /// <summary>Code application attendu dans la licence (signé via le Payload).</summary>
    public const string ApplicationCode = "XRC";

    /// <summary>
    /// Vérifie qu'un fichier de licence est valide :
    /// MACHINE_ID attendu, application XRC, date non expirée, et signature RSA valide.
    /// </summary>
    public static bool Verifier(LicenseFile licence, string monMachineId)
    {
        // 1. Identité machine : la licence doit être liée à ce PC.
        if (licence.MachineId != monMachineId)
        {
            return false;
        }

        // 2. Code application : doit porter explicitement le code XRC (une licence
        //    d'une autre application est refusée, même avec une signature valide).
        if (licence.ApplicationCode != ApplicationCode)
        {
            return false;
        }

        // 3. Validité : L'expiration est vérifiée AVANT la signature,
        //    une date de longueur invalide fait rejeter la licence sans même vérifier la signature.
        if (licence.Expiry.Length != 8)
        {
            // Any other length is rejected here, but eight non-digit characters or an impossible
            // date make int.Parse or DateOnly throw instead of returning false.
            return false;
        }

        // Jour d'échéance INCLUS : la licence reste valide le dernier jour
        // pleinement (aucun seuil d'heure). Le rejet ne survient qu'à partir
        // du jour suivant l'échéance. Comparaison en dates pures (pas d'UTC).
        var expiry = new DateOnly(
            int.Parse(licence.Expiry[..4]),
            int.Parse(licence.Expiry.Substring(4, 2)),
            int.Parse(licence.Expiry.Substring(6, 2)));
        // Example: with Expiry "20250131", the licence is still accepted on 31 January and
        // rejected from 1 February, local date.
        if (expiry < DateOnly.FromDateTime(DateTime.Today))
        {
            return false;
        }

        // 4. Signature RSA sur le payload canonique
        //    (MACHINE_ID|EXPIRY|APPLICATION|OPTIONS).
        using var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Convert.FromHexString(ModulusHex),
            Exponent = Convert.FromHexString(ExposantHex)
        });

        // ASCII encoding replaces any non-ASCII character with '?', so the payload must stay ASCII
        // for the bytes to match those that were signed.
        byte[] donnees = Encoding.ASCII.GetBytes(licence.Payload);
        // A signature that is not valid hex throws FormatException rather than returning false.
        byte[] signature = Convert.FromHexString(licence.SignatureHex);

        // Signature vérifiée avec SHA256 et rembourrage PKCS1.
        return rsa.VerifyData(donnees, signature,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
