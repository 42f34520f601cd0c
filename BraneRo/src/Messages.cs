namespace BraneRo;

// Contrat de signalisation partage par le pilote, le poste et le serveur.

public record TurnCredentials(string[] Urls, string Username, string Password);

/// <summary>
/// Program copies SessionId into each pipe message, so every SDP or ICE line stays tied to its
/// session.
/// </summary>
public record SdpMessage(string SessionId, string Type, string Sdp);

public record IceCandidateMessage(string SessionId, string Candidate, string? SdpMid, int? SdpMLineIndex);

public record RegisterClientRequest(string PersistentId, string MotDePasseHash);

public record ConnectRequest(string IdCible, string MotDePasseHash);

public record ConnectResult(bool Success, string? SessionId, TurnCredentials? Turn, string? Error);

public record VerifierEssaiRequest(string MachineId);

public record VerifierEssaiResponse(bool Autorise);

/// <summary>Entreprise : administration du compte ; Standard : connexion d'un identifiant.</summary>
public enum TypeCompte
{
    /// <summary>
    /// Standard has the value 0, so a response that lacks Type reads as Standard. Reordering the
    /// members changes their numbers.
    /// </summary>
    Standard,
    Entreprise
}

public record ConnexionCompteRequest(string Email, string Identifiant, string MotDePasse);

/// <summary>
/// Program reads Type only when Succes is true, and Erreur otherwise.
/// </summary>
public record ConnexionCompteResponse(bool Succes, string? Erreur, TypeCompte Type, DateTime? ExpirationUtc);

/// <summary>
/// In Program, the poste hash is the uppercase hex SHA-256 of the UTF-8 password. The pilot must
/// hash the same way for the values to match.
/// </summary>
public record RattacherPosteRequest(string PersistentId, string MotDePasseHash, string? Libelle);

public record RattacherPosteResponse(bool Succes, string? Erreur);

public record PosteCompteInfo(string PersistentId, string? Libelle, bool EnLigne, string? GroupId, bool EstEnAns);

public record ConnecterPosteCompteRequest(string PersistentId);

public record RenommerPosteRequest(string PersistentId, string? Libelle);

public record SupprimerPosteCompteRequest(string PersistentId);

public record GroupeActionResponse(bool Succes, string? Erreur);

public record AccountGroupInfo(string Id, string Nom);

public record CreerGroupeRequest(string Nom);

public record RenommerGroupeRequest(string GroupId, string NouveauNom);

public record SupprimerGroupeRequest(string GroupId);

public record AssignerGroupePosteRequest(string PersistentId, string? GroupId);

public record ChangerMotDePasseRequest(string AncienMotDePasse, string NouveauMotDePasse);

public record ChangerMotDePasseResponse(bool Succes, string? Erreur);

public record IdentifiantInfo(string Id, string Alias);

public record CreerIdentifiantRequest(string Alias, string MotDePasse);

public record CreerIdentifiantResponse(bool Succes, string? Erreur);

public record RenommerIdentifiantRequest(string IdentifiantId, string? NouvelAlias, string? NouveauMotDePasse);

public record RenommerIdentifiantResponse(bool Succes, string? Erreur);

public record EnvoyerLienAffiliationRequest(string EmailClient);

public record EnvoyerLienAffiliationResponse(bool Succes, string? Erreur);
