using Microsoft.AspNetCore.SignalR.Client;
using BraneRo;

namespace BraneRo.Networking;

/// <summary>
/// Connexion permanente au serveur de signalisation.
/// S'enregistre avec le persistentId unique du poste, puis ecoute les demandes
/// de session entrantes et les echanges SDP/ICE.
/// </summary>
public class SignalingClient : IAsyncDisposable
{
    private readonly HubConnection _connexion;
    private readonly string _persistentId;
    /// <summary>
    /// A delegate rather than a stored value, so every registration, including after a reconnect,
    /// sends the current hash.
    /// </summary>
    private readonly Func<string> _obtenirMotDePasseHash;

    public event Action<string, TurnCredentials>? SessionDemandee;
    public event Action<SdpMessage>? SdpRecu;
    public event Action<IceCandidateMessage>? CandidatIceRecu;
    public event Action<string>? SessionTerminee;

    /// <param name="urlServeur">URL du hub SignalR (ex. http://localhost:5000/signaling)</param>
    /// <param name="persistentId">ID persistant unique du poste</param>
    /// <param name="obtenirMotDePasseHash">Retourne le hash du mot de passe actuel du poste</param>
    public SignalingClient(string urlServeur, string persistentId, Func<string> obtenirMotDePasseHash)
    {
        _persistentId = persistentId;
        _obtenirMotDePasseHash = obtenirMotDePasseHash;

        // Automatic reconnect only covers a connection that already started; a failing first
        // StartAsync is not retried.
        _connexion = new HubConnectionBuilder()
            .WithUrl(urlServeur)
            .WithAutomaticReconnect()
            .Build();

        // A chaque reconnexion, on se ré-enregistre pour remettre
        // persistentId -> connectionId a jour côte serveur.
        _connexion.Reconnected += async _ => await Enregistrer();

        // Handlers are attached before StartAsync so no server message can arrive unhandled;
        // events are skipped when nobody subscribes.
        _connexion.On<string, TurnCredentials>("SessionRequested",
            (sessionId, turn) => SessionDemandee?.Invoke(sessionId, turn));

        _connexion.On<SdpMessage>("SdpReceived", msg => SdpRecu?.Invoke(msg));
        _connexion.On<IceCandidateMessage>("IceCandidateReceived", msg => CandidatIceRecu?.Invoke(msg));
        _connexion.On<string>("SessionEnded", sessionId => SessionTerminee?.Invoke(sessionId));
    }

    /// <summary>
    /// Registration must follow StartAsync, since invoking on a connection that has not started
    /// throws.
    /// </summary>
    public async Task DemarrerAsync()
    {
        await _connexion.StartAsync();
        await Enregistrer();
    }

    private Task Enregistrer() =>
        _connexion.InvokeAsync("RegisterClient", new RegisterClientRequest(
            _persistentId,
            _obtenirMotDePasseHash()));

    public Task EnvoyerSdpAsync(SdpMessage message) => _connexion.InvokeAsync("SendSdp", message);

    public Task EnvoyerCandidatIceAsync(IceCandidateMessage message) => _connexion.InvokeAsync("SendIceCandidate", message);

    public Task<ConnexionCompteResponse> ConnexionCompteAsync(string email, string identifiant, string motDePasse)
        => _connexion.InvokeAsync<ConnexionCompteResponse>("ConnexionCompte",
            new ConnexionCompteRequest(email, identifiant, motDePasse));

    /// <summary>
    /// Uses the persistentId passed in, which need not be the one this client registered with.
    /// </summary>
    public Task<RattacherPosteResponse> RattacherPosteAsync(string persistentId, string motDePasseHash, string libelle)
        => _connexion.InvokeAsync<RattacherPosteResponse>("RattacherPoste",
            new RattacherPosteRequest(persistentId, motDePasseHash, libelle));

    public Task EnvoyerFinSessionAsync(string sessionId) => _connexion.InvokeAsync("EndSession", sessionId);

    public async ValueTask DisposeAsync() => await _connexion.DisposeAsync();
}
