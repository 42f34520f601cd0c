using System;
using System.Threading.Tasks;
using Windows.Security.Credentials.UI;

namespace GalmeVio.Core;

/// <summary>Vérification Windows Hello de l'utilisateur en cours (Windows uniquement).</summary>
public static class VerificateurEmpreinte
{
    public static async Task<bool> EstDisponibleAsync()
    {
        try
        {
            // Any failure, including the API being unavailable on this system, is reported as "not
            // available" instead of propagating.
            var dispo = await UserConsentVerifier.CheckAvailabilityAsync();
            return dispo == UserConsentVerifierAvailability.Available;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Affiche l'invite Windows Hello (empreinte/PIN/visage) et retourne <see langword="true"/> si l'identité est vérifiée.</summary>
    public static async Task<bool> DemanderVerificationAsync(string message)
    {
        try
        {
            var resultat = await UserConsentVerifier.RequestVerificationAsync(message);
            // Every result other than Verified, including cancellation or a busy device, counts as
            // a failed verification.
            return resultat == UserConsentVerificationResult.Verified;
        }
        catch
        {
            return false;
        }
    }
}
