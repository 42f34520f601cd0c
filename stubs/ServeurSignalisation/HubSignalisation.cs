// Remplacant en memoire du service de signalisation, introuvable ici : les methodes du hub appelees par le
// pilote, le poste et EnrollmentReporter.
using BraneRo;
using BraneRo.Networking;
using Microsoft.AspNetCore.SignalR;

namespace ServeurSignalisation;

public class HubSignalisation : Hub
{
    private const string NonIdentifie = "Identifiez-vous d'abord sur votre compte.";
    private const string NonEntreprise = "Reserve a l'administration du compte.";
    private const string PosteMotDePasseChange =
        "Ce poste n'est plus joignable directement depuis la liste - reconnectez-vous avec son mot de passe actuel.";

    private readonly EtatSignalisation _etat;
    private readonly ILogger<HubSignalisation> _journal;

    public HubSignalisation(EtatSignalisation etat, ILogger<HubSignalisation> journal)
    {
        _etat = etat;
        _journal = journal;
    }

    private string Connexion => Context.ConnectionId;

    private bool Identifie => _etat.ConnexionsCompte.ContainsKey(Connexion);

    private bool Entreprise => _etat.ConnexionsCompte.TryGetValue(Connexion, out Identifiant? identifiant) && identifiant is null;

    /// <summary>Le poste est en ligne sur cette connexion ; un nouvel enregistrement remplace l'ancienne.</summary>
    public void RegisterClient(RegisterClientRequest requete)
    {
        lock (_etat.Verrou)
        {
            if (!_etat.Postes.TryGetValue(requete.PersistentId, out Poste? poste))
            {
                poste = new Poste { PersistentId = requete.PersistentId, MotDePasseHash = requete.MotDePasseHash };
                _etat.Postes[requete.PersistentId] = poste;
            }
            poste.MotDePasseHash = requete.MotDePasseHash;
            poste.ConnectionId = Connexion;
        }
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        List<(string SessionId, string AutreBout)> terminees;
        lock (_etat.Verrou)
        {
            foreach (Poste poste in _etat.Postes.Values.Where(p => p.ConnectionId == Connexion))
            {
                poste.ConnectionId = null;
            }
            _etat.ConnexionsCompte.Remove(Connexion);
            terminees = _etat.Sessions
                .Select(s => (SessionId: s.Key, AutreBout: s.Value.AutreBout(Connexion)))
                .Where(s => s.AutreBout is not null)
                .Select(s => (s.SessionId, s.AutreBout!))
                .ToList();
            terminees.ForEach(s => _etat.Sessions.Remove(s.SessionId));
        }
        foreach (var (sessionId, autreBout) in terminees)
        {
            await Clients.Client(autreBout).SendAsync("SessionEnded", sessionId);
        }
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>L'email du compte comme identifiant ouvre l'administration (Entreprise), un alias la connexion (Standard).</summary>
    public ConnexionCompteResponse ConnexionCompte(ConnexionCompteRequest requete)
    {
        lock (_etat.Verrou)
        {
            if (!_etat.Authentifier(requete, out Identifiant? identifiant))
            {
                return new ConnexionCompteResponse(false, "Compte, identifiant ou mot de passe incorrect.", TypeCompte.Standard, null);
            }
            _etat.ConnexionsCompte[Connexion] = identifiant;
            return new ConnexionCompteResponse(true, null, identifiant is null ? TypeCompte.Entreprise : TypeCompte.Standard, null);
        }
    }

    public RattacherPosteResponse RattacherPoste(RattacherPosteRequest requete)
    {
        lock (_etat.Verrou)
        {
            if (!Identifie)
            {
                return new RattacherPosteResponse(false, NonIdentifie);
            }
            if (!_etat.Postes.TryGetValue(requete.PersistentId, out Poste? poste)
                || !string.Equals(poste.MotDePasseHash, requete.MotDePasseHash, StringComparison.OrdinalIgnoreCase))
            {
                return new RattacherPosteResponse(false, "Identifiant de poste ou mot de passe incorrect.");
            }
            poste.Rattache = true;
            poste.MotDePasseHashRattachement = requete.MotDePasseHash;
            poste.Libelle = requete.Libelle ?? poste.Libelle;
            return new RattacherPosteResponse(true, null);
        }
    }

    public List<PosteCompteInfo> ListerPostesCompte()
    {
        lock (_etat.Verrou)
        {
            if (!Identifie)
            {
                return [];
            }
            return _etat.Postes.Values.Where(p => p.Rattache)
                .Select(p => new PosteCompteInfo(p.PersistentId, p.Libelle, p.ConnectionId is not null, p.GroupId, p.EstEnAns))
                .ToList();
        }
    }

    public async Task<ConnectResult> ConnecterPosteCompte(ConnecterPosteCompteRequest requete)
    {
        string sessionId = Guid.NewGuid().ToString("N");
        string? connexionPoste;
        lock (_etat.Verrou)
        {
            Poste? poste = Identifie ? _etat.Postes.GetValueOrDefault(requete.PersistentId) : null;
            if (poste is { Rattache: true }
                && !string.Equals(poste.MotDePasseHash, poste.MotDePasseHashRattachement, StringComparison.OrdinalIgnoreCase))
            {
                return new ConnectResult(false, null, null, PosteMotDePasseChange);
            }
            connexionPoste = poste is { Rattache: true } ? poste.ConnectionId : null;
            if (connexionPoste is null)
            {
                return new ConnectResult(false, null, null, "Poste inconnu de ce compte ou hors ligne.");
            }
            _etat.Sessions[sessionId] = new Session(Connexion, connexionPoste);
        }
        var turn = new TurnCredentials(["stun:localhost:3478", "turn:localhost:3478"], sessionId, Guid.NewGuid().ToString("N"));
        await Clients.Client(connexionPoste).SendAsync("SessionRequested", sessionId, turn);
        return new ConnectResult(true, sessionId, turn, null);
    }

    public Task SendSdp(SdpMessage message) => Relayer(message.SessionId, "SdpReceived", message);

    public Task SendIceCandidate(IceCandidateMessage message) => Relayer(message.SessionId, "IceCandidateReceived", message);

    private Task Relayer(string sessionId, string methode, object message)
    {
        string? autreBout;
        lock (_etat.Verrou)
        {
            autreBout = _etat.Sessions.GetValueOrDefault(sessionId)?.AutreBout(Connexion);
        }
        return autreBout is null ? Task.CompletedTask : Clients.Client(autreBout).SendAsync(methode, message);
    }

    public async Task EndSession(string sessionId)
    {
        string? autreBout;
        lock (_etat.Verrou)
        {
            autreBout = _etat.Sessions.GetValueOrDefault(sessionId)?.AutreBout(Connexion);
            if (autreBout is not null)
            {
                _etat.Sessions.Remove(sessionId);
            }
        }
        if (autreBout is not null)
        {
            await Clients.Client(autreBout).SendAsync("SessionEnded", sessionId);
        }
    }

    public EnrollmentResult RegisterUnattendedEnrollment(string persistentId)
    {
        lock (_etat.Verrou)
        {
            if (!_etat.Postes.TryGetValue(persistentId, out Poste? poste) || !poste.Rattache)
            {
                return new EnrollmentResult(false, "PosteNonRattache");
            }
            poste.EstEnAns = true;
            return new EnrollmentResult(true, "");
        }
    }

    public void UnregisterUnattendedEnrollment(string persistentId)
    {
        lock (_etat.Verrou)
        {
            if (_etat.Postes.TryGetValue(persistentId, out Poste? poste))
            {
                poste.EstEnAns = false;
            }
        }
    }

    public List<AccountGroupInfo> ListerGroupesCompte()
    {
        lock (_etat.Verrou)
        {
            return Identifie ? _etat.Groupes.Select(g => new AccountGroupInfo(g.Key, g.Value)).ToList() : [];
        }
    }

    /// <summary>Null si le nom est vide ou deja pris.</summary>
    public AccountGroupInfo? CreerGroupe(CreerGroupeRequest requete)
    {
        lock (_etat.Verrou)
        {
            if (!Identifie || NomGroupeRefuse(requete.Nom, null) is not null)
            {
                return null;
            }
            var groupe = new AccountGroupInfo(Guid.NewGuid().ToString("N"), requete.Nom.Trim());
            _etat.Groupes[groupe.Id] = groupe.Nom;
            return groupe;
        }
    }

    public GroupeActionResponse RenommerGroupe(RenommerGroupeRequest requete)
    {
        lock (_etat.Verrou)
        {
            string? erreur = !Identifie ? NonIdentifie
                : !_etat.Groupes.ContainsKey(requete.GroupId) ? "Groupe inconnu."
                : NomGroupeRefuse(requete.NouveauNom, requete.GroupId);
            if (erreur is null)
            {
                _etat.Groupes[requete.GroupId] = requete.NouveauNom.Trim();
            }
            return new GroupeActionResponse(erreur is null, erreur);
        }
    }

    private string? NomGroupeRefuse(string? nom, string? groupId) =>
        string.IsNullOrWhiteSpace(nom) ? "Le nom du groupe est vide."
        : _etat.Groupes.Any(g => g.Key != groupId && string.Equals(g.Value, nom.Trim(), StringComparison.OrdinalIgnoreCase))
            ? "Un groupe porte deja ce nom."
        : null;

    /// <summary>Un GroupId null retire le poste de son groupe.</summary>
    public GroupeActionResponse AssignerGroupePoste(AssignerGroupePosteRequest requete) =>
        SurPosteRattache(requete.PersistentId, poste =>
        {
            if (requete.GroupId is not null && !_etat.Groupes.ContainsKey(requete.GroupId))
            {
                return "Groupe inconnu.";
            }
            poste.GroupId = requete.GroupId;
            return null;
        });

    public GroupeActionResponse RenommerPoste(RenommerPosteRequest requete) =>
        SurPosteRattache(requete.PersistentId, poste =>
        {
            poste.Libelle = requete.Libelle;
            return null;
        });

    public GroupeActionResponse SupprimerPosteCompte(SupprimerPosteCompteRequest requete) =>
        SurPosteRattache(requete.PersistentId, poste =>
        {
            poste.Rattache = false;
            poste.GroupId = null;
            return null;
        });

    /// <summary>Applique l'action (qui rend une erreur ou null) a un poste rattache au compte.</summary>
    private GroupeActionResponse SurPosteRattache(string persistentId, Func<Poste, string?> action)
    {
        lock (_etat.Verrou)
        {
            string? erreur = !Identifie ? NonIdentifie
                : _etat.Postes.GetValueOrDefault(persistentId) is { Rattache: true } poste ? action(poste)
                : "Poste inconnu de ce compte.";
            return new GroupeActionResponse(erreur is null, erreur);
        }
    }

    /// <summary>Le mot de passe du compte pour une connexion Entreprise, celui de l'identifiant pour une Standard.</summary>
    public ChangerMotDePasseResponse ChangerMotDePasse(ChangerMotDePasseRequest requete)
    {
        lock (_etat.Verrou)
        {
            if (!_etat.ConnexionsCompte.TryGetValue(Connexion, out Identifiant? identifiant))
            {
                return new ChangerMotDePasseResponse(false, NonIdentifie);
            }
            if (requete.AncienMotDePasse != (identifiant?.MotDePasse ?? _etat.MotDePasse))
            {
                return new ChangerMotDePasseResponse(false, "Ancien mot de passe incorrect.");
            }
            if (identifiant is null)
            {
                _etat.MotDePasse = requete.NouveauMotDePasse;
            }
            else
            {
                identifiant.MotDePasse = requete.NouveauMotDePasse;
            }
            return new ChangerMotDePasseResponse(true, null);
        }
    }

    public List<IdentifiantInfo> ListerIdentifiants()
    {
        lock (_etat.Verrou)
        {
            return Entreprise ? _etat.Identifiants.Select(i => new IdentifiantInfo(i.Id, i.Alias)).ToList() : [];
        }
    }

    public CreerIdentifiantResponse CreerIdentifiant(CreerIdentifiantRequest requete)
    {
        lock (_etat.Verrou)
        {
            string? erreur = !Entreprise ? NonEntreprise : AliasRefuse(requete.Alias, null);
            if (erreur is null)
            {
                _etat.Identifiants.Add(new Identifiant
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Alias = requete.Alias.Trim(),
                    MotDePasse = requete.MotDePasse
                });
            }
            return new CreerIdentifiantResponse(erreur is null, erreur);
        }
    }

    /// <summary>Un alias ou un mot de passe null reste inchange ; les connexions ouvertes sous cet identifiant sont revoquees.</summary>
    public async Task<RenommerIdentifiantResponse> RenommerIdentifiant(RenommerIdentifiantRequest requete)
    {
        List<string> revoquees;
        lock (_etat.Verrou)
        {
            Identifiant? identifiant = _etat.Identifiants.FirstOrDefault(i => i.Id == requete.IdentifiantId);
            string? erreur = !Entreprise ? NonEntreprise
                : identifiant is null ? "Identifiant inconnu."
                : requete.NouvelAlias is null ? null
                : AliasRefuse(requete.NouvelAlias, identifiant);
            if (erreur is not null)
            {
                return new RenommerIdentifiantResponse(false, erreur);
            }
            identifiant!.Alias = requete.NouvelAlias?.Trim() ?? identifiant.Alias;
            identifiant.MotDePasse = requete.NouveauMotDePasse ?? identifiant.MotDePasse;
            revoquees = _etat.ConnexionsCompte.Where(c => c.Value == identifiant).Select(c => c.Key).ToList();
            revoquees.ForEach(c => _etat.ConnexionsCompte.Remove(c));
        }
        await Clients.Clients(revoquees).SendAsync("CompteRevoque");
        return new RenommerIdentifiantResponse(true, null);
    }

    private string? AliasRefuse(string? alias, Identifiant? identifiant) =>
        string.IsNullOrWhiteSpace(alias) ? "L'identifiant est vide."
        : _etat.TrouverIdentifiant(alias.Trim()) is { } existant && existant != identifiant ? "Cet identifiant existe deja."
        : null;

    /// <summary>Le remplacant n'envoie pas de courriel : l'adresse est ecrite dans son journal.</summary>
    public EnvoyerLienAffiliationResponse EnvoyerLienAffiliation(EnvoyerLienAffiliationRequest requete)
    {
        lock (_etat.Verrou)
        {
            if (!Identifie)
            {
                return new EnvoyerLienAffiliationResponse(false, NonIdentifie);
            }
        }
        _journal.LogInformation("Lien d'affiliation a envoyer a {Email}", requete.EmailClient);
        return new EnvoyerLienAffiliationResponse(true, null);
    }

    /// <summary>Remplacant d'un serveur de licences : l'essai gratuit est toujours refuse.</summary>
    public VerifierEssaiResponse VerifierEssaiGratuit(VerifierEssaiRequest requete) => new(false);
}
