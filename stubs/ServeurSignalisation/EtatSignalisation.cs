// Remplacant en memoire du service de signalisation, introuvable ici : l'etat partage par les connexions au hub.
namespace ServeurSignalisation;

public sealed class Poste
{
    public required string PersistentId { get; init; }
    public required string MotDePasseHash { get; set; }
    public string? ConnectionId { get; set; }
    public bool Rattache { get; set; }
    public string? Libelle { get; set; }
    public bool EstEnAns { get; set; }
}

public sealed record Session(string ConnexionPilote, string ConnexionPoste)
{
    /// <summary>L'autre bout de la session pour cette connexion, ou null si elle n'en est pas.</summary>
    public string? AutreBout(string connectionId) =>
        connectionId == ConnexionPilote ? ConnexionPoste : connectionId == ConnexionPoste ? ConnexionPilote : null;
}

/// <summary>Compte, postes, connexions identifiees et sessions ; tout acces se fait sous <see cref="Verrou"/>.</summary>
public sealed class EtatSignalisation
{
    public object Verrou { get; } = new();
    public string Email { get; }
    public string MotDePasse { get; }
    public Dictionary<string, string> Identifiants { get; }
    public Dictionary<string, Poste> Postes { get; } = new();
    public Dictionary<string, Session> Sessions { get; } = new();
    public HashSet<string> ConnexionsCompte { get; } = new();

    public EtatSignalisation(IConfigurationSection compte)
    {
        Email = compte["Email"] ?? "";
        MotDePasse = compte["MotDePasse"] ?? "";
        Identifiants = compte.GetSection("Identifiants").GetChildren()
            .ToDictionary(i => i.Key, i => i.Value ?? "", StringComparer.OrdinalIgnoreCase);
    }
}
