namespace BraneRo;

/// <summary>
/// En-tete envoye en texte avant tout transfert : annonce la racine (fichier ou
/// dossier), le nombre de fichiers, la taille totale et si les octets sont un zip.
/// </summary>
public record EnTeteTransfert(
    string TransfertId,
    string NomRacine,
    int NombreFichiers,
    long TailleTotale,
    bool Compresse
);

/// <summary>
/// En-tete envoye en texte sur le canal de donnees avant de streamer les octets
/// d'un fichier. Permet au receveur de creer le fichier a la bonne taille.
/// </summary>
public record EnTeteFichier(
    string TransfertId,
    string CheminRelatif,
    long Taille
);

/// <summary>Marqueur de fin de transfert.</summary>
public record FinTransfert(string TransfertId);
