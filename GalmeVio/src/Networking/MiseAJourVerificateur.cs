using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace GalmeVio.Networking;

/// <summary>
/// Resultat de la verification : Erreur est renseigne quand la verification a echoue.
/// </summary>
public record ResultatMiseAJour(string? Erreur, bool DisponibleNouvelleVersion, string? UrlTelechargement, string? VersionServeur);

/// <summary>
/// Demande au service la derniere version d'une application ({"version": "...", "url": "..."}) et
/// telecharge son installeur.
/// </summary>
public static class MiseAJourVerificateur
{
    private static readonly string UrlService = (Environment.GetEnvironmentVariable("GALMEVIO_SERVICE") ?? "https://service.example") + "/mise-a-jour/";

    /// <summary>Ne leve jamais : un echec est rapporte dans <see cref="ResultatMiseAJour.Erreur"/>.</summary>
    public static async Task<ResultatMiseAJour> VerifierAsync(string application, Version versionLocale)
    {
        try
        {
            using var gestionnaire = new HttpClientHandler { CheckCertificateRevocationList = false };
            using var client = new HttpClient(gestionnaire) { Timeout = TimeSpan.FromSeconds(5) };
            var json = await client.GetStringAsync(UrlService + Uri.EscapeDataString(application));
            using var document = JsonDocument.Parse(json);
            var versionServeur = document.RootElement.GetProperty("version").GetString() ?? "";
            var url = document.RootElement.TryGetProperty("url", out var urlElement) ? urlElement.GetString() : null;
            return new ResultatMiseAJour(null, Version.Parse(versionServeur) > versionLocale, url, versionServeur);
        }
        catch (Exception ex)
        {
            return new ResultatMiseAJour(ex.Message, false, null, null);
        }
    }

    /// <summary>Telecharge dans le dossier temporaire sous ce nom et retourne le chemin ; un echec leve.</summary>
    public static async Task<string> TelechargerAsync(string url, string nomFichier)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var chemin = Path.Combine(Path.GetTempPath(), nomFichier);
        await using (var flux = await client.GetStreamAsync(url))
        await using (var fichier = File.Create(chemin))
        {
            await flux.CopyToAsync(fichier);
        }
        return chemin;
    }
}
