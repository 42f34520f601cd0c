// Remplacant en memoire du service de signalisation, introuvable ici : l'etat partage par les connexions au hub.
using BraneRo;

namespace ServeurSignalisation;

public sealed class Poste
{
    public required string PersistentId { get; init; }
    public required string MotDePasseHash { get; set; }
    public string? ConnectionId { get; set; }
    public bool Rattache { get; set; }
    public string? MotDePasseHashRattachement { get; set; }
    public string? Libelle { get; set; }
    public string? GroupId { get; set; }
    public bool EstEnAns { get; set; }
}

public sealed class Identifiant
{
    public required string Id { get; init; }
    public required string Alias { get; set; }
    public required string MotDePasse { get; set; }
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
    public string MotDePasse { get; set; }
    public List<Identifiant> Identifiants { get; }
    public Dictionary<string, Poste> Postes { get; } = new();
    public Dictionary<string, Session> Sessions { get; } = new();
    /// <summary>Groupes du compte, par Id : leur nom.</summary>
    public Dictionary<string, string> Groupes { get; } = new();
    /// <summary>Connexions identifiees sur le compte : l'identifiant utilise, ou null pour le compte lui-meme (Entreprise).</summary>
    public Dictionary<string, Identifiant?> ConnexionsCompte { get; } = new();
    public byte[]? Logo { get; set; }

    public EtatSignalisation(IConfigurationSection compte)
    {
        Email = compte["Email"] ?? "";
        MotDePasse = compte["MotDePasse"] ?? "";
        Identifiants = compte.GetSection("Identifiants").GetChildren()
            .Select(i => new Identifiant { Id = Guid.NewGuid().ToString("N"), Alias = i.Key, MotDePasse = i.Value ?? "" })
            .ToList();
    }

    public Identifiant? TrouverIdentifiant(string? alias) =>
        Identifiants.FirstOrDefault(i => string.Equals(i.Alias, alias, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// L'email du compte comme identifiant donne Entreprise (identifiant null), un alias Standard ;
    /// false si rien ne correspond.
    /// </summary>
    public bool Authentifier(ConnexionCompteRequest requete, out Identifiant? identifiant)
    {
        identifiant = null;
        if (Email == "" || !string.Equals(requete.Email, Email, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (string.Equals(requete.Identifiant, Email, StringComparison.OrdinalIgnoreCase))
        {
            return requete.MotDePasse == MotDePasse;
        }
        identifiant = TrouverIdentifiant(requete.Identifiant);
        return identifiant is not null && requete.MotDePasse == identifiant.MotDePasse;
    }
}
