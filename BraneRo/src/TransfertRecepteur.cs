using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace BraneRo;

/// <summary>
/// Reconstitue le(s) fichier(s) transferes cote receveur.
/// Il ecrit les octets recus jusqu'a la fin du transfert.
/// </summary>
public class TransfertRecepteur
{
    private readonly string _dossierDestination;

    private FileStream? _fluxCourant;
    private string? _cheminFichierCourant;
    private long _octetsRestantsFichierCourant;
    private long _octetsRecusTotal;
    private long _tailleTotaleAttendue;
    private string? _dossierRacineCourante;

    private bool _transfertCompresse;
    private string? _nomRacineAnnoncee;

    /// <summary>Emis a la reception de l'entete TRANSFERT (nom de la racine annoncee).</summary>
    public event Action<string>? TransfertDemarre;

    /// <summary>Emis a chaque bloc recu avec la progression globale.</summary>
    public event Action<long, long>? Progression;

    /// <summary>Emis avec le chemin de la racine du dernier transfert.</summary>
    public event Action<string>? TransfertTermine;

    public event Action<string>? Erreur;

    public TransfertRecepteur(string dossierDestination)
    {
        _dossierDestination = dossierDestination;
    }

    /// <summary>
    /// Traite un message recu sur le canal de donnees : soit un texte de
    /// controle (commence par TRANSFERT:, FICHIER:, FIN: ou ANNULE:), soit
    /// des octets binaires (bloc de donnees du fichier courant).
    /// </summary>
    public void TraiterMessage(bool estBinaire, byte[] donnees)
    {
        try
        {
            if (estBinaire)
            {
                EcrireBloc(donnees);
                return;
            }

            string texte = Encoding.UTF8.GetString(donnees);

            if (texte.StartsWith("TRANSFERT:", StringComparison.Ordinal))
            {
                EnTeteTransfert entete = JsonSerializer.Deserialize<EnTeteTransfert>(texte["TRANSFERT:".Length..])
                                         ?? throw new InvalidDataException("En-tete de transfert illisible.");
                _tailleTotaleAttendue = entete.TailleTotale;
                _octetsRecusTotal = 0;
                _transfertCompresse = entete.Compresse;
                _nomRacineAnnoncee = entete.NomRacine;
                // Le fichier du transfert precedent est termine : une annulation ou une erreur de
                // celui-ci ne doit pas le supprimer.
                _cheminFichierCourant = null;
                Directory.CreateDirectory(_dossierDestination);
                TransfertDemarre?.Invoke(entete.NomRacine);
            }
            else if (texte.StartsWith("FICHIER:", StringComparison.Ordinal))
            {
                EnTeteFichier entete = JsonSerializer.Deserialize<EnTeteFichier>(texte["FICHIER:".Length..])
                                       ?? throw new InvalidDataException("En-tete de fichier illisible.");
                DemarrerFichier(entete);
            }
            else if (texte.StartsWith("FIN:", StringComparison.Ordinal))
            {
                TerminerFichierCourantSiOuvert();

                if (_transfertCompresse && _cheminFichierCourant != null)
                {
                    // Le fichier recu est un zip : on le decompresse a la destination finale.
                    string cheminZip = _cheminFichierCourant;
                    string cheminExtraction = CheminDans(_dossierDestination, _nomRacineAnnoncee ?? "");
                    try
                    {
                        ZipFile.ExtractToDirectory(cheminZip, cheminExtraction, overwriteFiles: true);
                    }
                    finally
                    {
                        try { File.Delete(cheminZip); } catch { /* ignore */ }
                    }
                    TransfertTermine?.Invoke(cheminExtraction);
                }
                else
                {
                    TransfertTermine?.Invoke(_dossierRacineCourante ?? _dossierDestination);
                }
            }
            else if (texte.StartsWith("ANNULE:", StringComparison.Ordinal))
            {
                AnnulerFichierEnCours();
                Erreur?.Invoke("Transfert annulé par l'expéditeur.");
            }
        }
        catch (Exception ex)
        {
            AnnulerFichierEnCours();
            Erreur?.Invoke(ex.Message);
        }
    }

    private void DemarrerFichier(EnTeteFichier entete)
    {
        TerminerFichierCourantSiOuvert();

        string cheminLocal;
        if (_transfertCompresse)
        {
            // Fichier compresse : on le recoit tel quel (zip) en temporaire, extraction apres FIN.
            cheminLocal = CheminDans(Path.GetTempPath(), "CymeDorRemote_" + entete.TransfertId + "_reception.zip");
        }
        else
        {
            cheminLocal = CheminDans(_dossierDestination, entete.CheminRelatif);
            string? dossierParent = Path.GetDirectoryName(cheminLocal);
            if (!string.IsNullOrEmpty(dossierParent))
            {
                Directory.CreateDirectory(dossierParent);
            }

            string[] parties = entete.CheminRelatif.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            _dossierRacineCourante = Path.Combine(_dossierDestination, parties[0]);
        }

        _cheminFichierCourant = cheminLocal;
        _fluxCourant = new FileStream(cheminLocal, FileMode.Create, FileAccess.Write);
        _octetsRestantsFichierCourant = entete.Taille;

        if (entete.Taille == 0)
        {
            TerminerFichierCourantSiOuvert();
        }
    }

    /// <summary>Rend le chemin du nom annonce dans le dossier donne ; un nom absolu ou remontant
    /// avec ".." au-dessus de ce dossier est refuse.</summary>
    private static string CheminDans(string dossier, string nomAnnonce)
    {
        string chemin = Path.Combine(dossier, nomAnnonce);
        string racine = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dossier));
        string complet = Path.GetFullPath(chemin);
        if (complet != racine && !complet.StartsWith(racine + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Chemin hors du dossier de reception : " + chemin);
        }
        return chemin;
    }

    private void EcrireBloc(byte[] donnees)
    {
        if (_fluxCourant == null)
        {
            return;
        }

        int aEcrire = (int)Math.Min(donnees.Length, _octetsRestantsFichierCourant);
        _fluxCourant.Write(donnees, 0, aEcrire);

        _octetsRestantsFichierCourant -= aEcrire;
        _octetsRecusTotal += aEcrire;

        Progression?.Invoke(_octetsRecusTotal, _tailleTotaleAttendue);

        if (_octetsRestantsFichierCourant <= 0)
        {
            TerminerFichierCourantSiOuvert();
        }
    }

    private void TerminerFichierCourantSiOuvert()
    {
        _fluxCourant?.Dispose();
        _fluxCourant = null;
    }

    private void AnnulerFichierEnCours()
    {
        _fluxCourant?.Dispose();
        _fluxCourant = null;

        if (_cheminFichierCourant != null && File.Exists(_cheminFichierCourant))
        {
            try
            { File.Delete(_cheminFichierCourant); }
            catch { /* ignore */ }
        }
    }
}
