/*
 * Sends a file or a folder over an ICanalTransfert as a single file; a folder is first zipped into
 * a temporary archive that is deleted afterwards. The channel receives a TRANSFERT header, then a
 * FICHIER header, then 16 KiB binary blocks paced by the channel's buffered amount, and finally
 * FIN, or ANNULE on cancellation.
 */
using System.IO.Compression;
using System.Text.Json;

namespace BraneRo;

/// <summary>
/// Envoie un fichier ou un dossier au cote receveur au travers du canal de donnees.
/// </summary>
public class TransfertEmetteur
{
    // Taille des blocs binaires.
    private const int TailleBloc = 16 * 1024;

    // Tant que le buffer local du canal depasse ce seuil on attend avant d'envoyer
    // le bloc suivant.
    private const ulong SeuilBufferMax = 1_000_000;

    public async Task EnvoyerAsync(
        ICanalTransfert canal,
        string cheminRacine,
        Action<long, long>? progression = null,
        CancellationToken ct = default)
    {
        // A path that is neither a folder nor a file throws before anything is sent.
        bool estUnDossier = Directory.Exists(cheminRacine);
        if (!estUnDossier && !File.Exists(cheminRacine))
        {
            throw new FileNotFoundException("Fichier ou dossier introuvable.", cheminRacine);
        }

        // Trailing separators are trimmed so GetFileName returns the last folder name, for example
        // "photos" for "C:\data\photos\" instead of an empty string.
        string cheminNormalise = cheminRacine.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string nomRacine = Path.GetFileName(cheminNormalise);
        string transfertId = Guid.NewGuid().ToString("N");

        // Pour un dossier, on le zippe d'abord en un seul fichier temporaire.
        if (estUnDossier)
        {
            string cheminZipTemp = Path.Combine(Path.GetTempPath(),
                "CymeDorRemote_" + transfertId + "_envoi.zip");
            try
            {
                ZipFile.CreateFromDirectory(cheminNormalise, cheminZipTemp,
                    CompressionLevel.Optimal, includeBaseDirectory: false);
                await EnvoyerFichierUniqueAsync(canal, transfertId, nomRacine, cheminZipTemp, estCompresse: true, progression, ct);
            }
            finally
            {
                // A failed deletion is swallowed so it cannot replace an exception thrown by the
                // send.
                try { File.Delete(cheminZipTemp); } catch { /* ignore */ }
            }
        }
        else
        {
            await EnvoyerFichierUniqueAsync(canal, transfertId, nomRacine, cheminNormalise, estCompresse: false, progression, ct);
        }
    }

    private async Task EnvoyerFichierUniqueAsync(
        ICanalTransfert canal,
        string transfertId,
        string nomRacine,
        string cheminFichier,
        bool estCompresse,
        Action<long, long>? progression,
        CancellationToken ct)
    {
        long tailleTotale = new FileInfo(cheminFichier).Length;
        // The header announces one file because a folder travels as one zip, so tailleTotale is
        // the zip's size.
        canal.EnvoyerTexte("TRANSFERT:" + JsonSerializer.Serialize(new EnTeteTransfert(transfertId, nomRacine, 1, tailleTotale, estCompresse)));

        try
        {
            ct.ThrowIfCancellationRequested();

            // A compressed send names the file after the root plus ".zip", for example
            // "photos.zip".
            string cheminRelatif = estCompresse ? (nomRacine + ".zip") : nomRacine;
            canal.EnvoyerTexte("FICHIER:" + JsonSerializer.Serialize(new EnTeteFichier(transfertId, cheminRelatif, tailleTotale)));

            long octetsEnvoyes = 0;
            using FileStream flux = File.OpenRead(cheminFichier);
            while (true)
            {
                var tampon = new byte[TailleBloc];
                int lus = await flux.ReadAsync(tampon, 0, tampon.Length, ct);
                if (lus == 0) break;

                // The wait runs before each block, so the buffer stays at most one block (16 384
                // bytes) above the 1,000,000 threshold.
                await AttendreBufferDisponibleAsync(canal, ct);
                canal.EnvoyerBinaire(tampon, 0, lus);
                octetsEnvoyes += lus;

                progression?.Invoke(octetsEnvoyes, tailleTotale);
            }

            canal.EnvoyerTexte("FIN:" + JsonSerializer.Serialize(new FinTransfert(transfertId)));
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the check, the read or the delay tells the receiver with ANNULE,
            // then is rethrown to the caller.
            canal.EnvoyerTexte("ANNULE:" + JsonSerializer.Serialize(new FinTransfert(transfertId)));
            throw;
        }
    }

    private static async Task AttendreBufferDisponibleAsync(ICanalTransfert canal, CancellationToken ct)
    {
        while (canal.BufferedAmount > SeuilBufferMax)
        {
            // Polls every 15 ms; the token cancels the delay, so a stalled channel cannot block
            // cancellation.
            await Task.Delay(15, ct);
        }
    }
}
