// Remplacant en memoire du service de signalisation, introuvable ici : les methodes du hub appelees par le
// pilote, le poste et EnrollmentReporter.
using BraneRo;
using BraneRo.Networking;
using Microsoft.AspNetCore.SignalR;

namespace ServeurSignalisation;

public class HubSignalisation : Hub
{
    private readonly EtatSignalisation _etat;

    public HubSignalisation(EtatSignalisation etat)
    {
        _etat = etat;
    }

    private string Connexion => Context.ConnectionId;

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
            bool compte = _etat.Email != "" && string.Equals(requete.Email, _etat.Email, StringComparison.OrdinalIgnoreCase);
            TypeCompte? type =
                compte && string.Equals(requete.Identifiant, _etat.Email, StringComparison.OrdinalIgnoreCase)
                    && requete.MotDePasse == _etat.MotDePasse ? TypeCompte.Entreprise
                : compte && _etat.Identifiants.TryGetValue(requete.Identifiant, out string? motDePasse)
                    && requete.MotDePasse == motDePasse ? TypeCompte.Standard
                : null;
            if (type is null)
            {
                return new ConnexionCompteResponse(false, "Compte, identifiant ou mot de passe incorrect.", TypeCompte.Standard, null);
            }
            _etat.ConnexionsCompte.Add(Connexion);
            return new ConnexionCompteResponse(true, null, type.Value, null);
        }
    }

    public RattacherPosteResponse RattacherPoste(RattacherPosteRequest requete)
    {
        lock (_etat.Verrou)
        {
            if (!_etat.ConnexionsCompte.Contains(Connexion))
            {
                return new RattacherPosteResponse(false, "Identifiez-vous d'abord sur votre compte.");
            }
            if (!_etat.Postes.TryGetValue(requete.PersistentId, out Poste? poste)
                || !string.Equals(poste.MotDePasseHash, requete.MotDePasseHash, StringComparison.OrdinalIgnoreCase))
            {
                return new RattacherPosteResponse(false, "Identifiant de poste ou mot de passe incorrect.");
            }
            poste.Rattache = true;
            poste.Libelle = requete.Libelle ?? poste.Libelle;
            return new RattacherPosteResponse(true, null);
        }
    }

    public List<PosteCompteInfo> ListerPostesCompte()
    {
        lock (_etat.Verrou)
        {
            if (!_etat.ConnexionsCompte.Contains(Connexion))
            {
                return [];
            }
            return _etat.Postes.Values.Where(p => p.Rattache)
                .Select(p => new PosteCompteInfo(p.PersistentId, p.Libelle, p.ConnectionId is not null, null, p.EstEnAns))
                .ToList();
        }
    }

    public async Task<ConnectResult> ConnecterPosteCompte(ConnecterPosteCompteRequest requete)
    {
        string sessionId = Guid.NewGuid().ToString("N");
        string? connexionPoste;
        lock (_etat.Verrou)
        {
            connexionPoste = _etat.ConnexionsCompte.Contains(Connexion)
                && _etat.Postes.TryGetValue(requete.PersistentId, out Poste? poste) && poste.Rattache
                ? poste.ConnectionId
                : null;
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

    /// <summary>Remplacant d'un serveur de licences : l'essai gratuit est toujours refuse.</summary>
    public VerifierEssaiResponse VerifierEssaiGratuit(VerifierEssaiRequest requete) => new(false);
}
