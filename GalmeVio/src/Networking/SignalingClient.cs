/*
 * Connects to the signaling server over a SignalR hub. Messages pushed by the server are forwarded
 * as C# events, and each public method calls one named hub method and returns its typed reply. The
 * constructor registers the push handlers before anything can start the connection. DemarrerAsync
 * must then finish before any Invoke call, because SignalR's InvokeAsync throws while the
 * connection is not connected. After a drop, automatic reconnect retries a few times with
 * increasing delays and then gives up.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using BraneRo;

namespace GalmeVio.Networking;

/// <summary>
/// Client SignalR + REST vers le serveur de signalisation.
/// </summary>
public class SignalingClient : IAsyncDisposable
{
    /// <summary>
    /// Single hub connection shared by every call and push handler; built once and never replaced.
    /// </summary>
    private readonly HubConnection _connexion;

    /// <summary>
    /// Raised on SignalR's receive thread, not the UI thread, as are the other three events.
    /// </summary>
    public event Action<SdpMessage>? SdpRecu;
    public event Action<IceCandidateMessage>? CandidatIceRecu;
    public event Action<string>? SessionTerminee;
    public event Action? CompteRevoque;

    /// <summary>
    /// urlServeur is the full hub URL passed to WithUrl; nothing is contacted until DemarrerAsync.
    /// </summary>
    public SignalingClient(string urlServeur)
    {
        _connexion = new HubConnectionBuilder()
            .WithUrl(urlServeur)
            .WithAutomaticReconnect()
            .Build();

        // The lambdas read the event field at invocation time, so handlers subscribed after
        // construction still receive later messages; with no subscriber the message is dropped.
        _connexion.On<SdpMessage>("SdpReceived", msg => SdpRecu?.Invoke(msg));
        _connexion.On<IceCandidateMessage>("IceCandidateReceived", msg => CandidatIceRecu?.Invoke(msg));
        _connexion.On<string>("SessionEnded", sessionId => SessionTerminee?.Invoke(sessionId));
        // Server pushes without payload; raised as a plain notification.
        _connexion.On("CompteRevoque", () => CompteRevoque?.Invoke());
    }

    /// <summary>
    /// Must complete before any other method here, otherwise InvokeAsync fails.
    /// </summary>
    public Task DemarrerAsync() => _connexion.StartAsync();

    /// <summary>
    /// Each call below wraps its arguments in one request record and awaits the server's return
    /// value, typed as the nullable response; a server-side exception surfaces as a HubException
    /// from the returned task.
    /// </summary>
    public Task<ConnectResult?> DemanderConnexionAsync(string idCible, string motDePasseHash) =>
        _connexion.InvokeAsync<ConnectResult?>("RequestConnection", new ConnectRequest(idCible, motDePasseHash));

    public Task<VerifierEssaiResponse?> VerifierEssaiGratuitAsync(string machineId) =>
        _connexion.InvokeAsync<VerifierEssaiResponse?>("VerifierEssaiGratuit", new VerifierEssaiRequest(machineId));

    public Task<ConnexionCompteResponse?> ConnexionCompteAsync(string email, string identifiant, string motDePasse) =>
        _connexion.InvokeAsync<ConnexionCompteResponse?>("ConnexionCompte", new ConnexionCompteRequest(email, identifiant, motDePasse));

    public Task<RattacherPosteResponse?> RattacherPosteAsync(string persistentId, string motDePasseHash, string? libelle) =>
        _connexion.InvokeAsync<RattacherPosteResponse?>("RattacherPoste", new RattacherPosteRequest(persistentId, motDePasseHash, libelle));

    /// <summary>
    /// Hub methods with no argument act on the account tied to this connection, so a prior
    /// successful ConnexionCompteAsync is expected.
    /// </summary>
    public Task<List<PosteCompteInfo>?> ListerPostesCompteAsync() =>
        _connexion.InvokeAsync<List<PosteCompteInfo>?>("ListerPostesCompte");

    public Task<ConnectResult?> ConnecterPosteCompteAsync(string persistentId) =>
        _connexion.InvokeAsync<ConnectResult?>("ConnecterPosteCompte", new ConnecterPosteCompteRequest(persistentId));

    public Task<GroupeActionResponse?> RenommerPosteAsync(string persistentId, string libelle) =>
        _connexion.InvokeAsync<GroupeActionResponse?>("RenommerPoste", new RenommerPosteRequest(persistentId, libelle));

    public Task<GroupeActionResponse?> SupprimerPosteCompteAsync(string persistentId) =>
        _connexion.InvokeAsync<GroupeActionResponse?>("SupprimerPosteCompte", new SupprimerPosteCompteRequest(persistentId));

    public Task<List<AccountGroupInfo>?> ListerGroupesCompteAsync() =>
        _connexion.InvokeAsync<List<AccountGroupInfo>?>("ListerGroupesCompte");

    public Task<AccountGroupInfo?> CreerGroupeAsync(string nom) =>
        _connexion.InvokeAsync<AccountGroupInfo?>("CreerGroupe", new CreerGroupeRequest(nom));

    public Task<GroupeActionResponse?> RenommerGroupeAsync(string groupId, string nouveauNom) =>
        _connexion.InvokeAsync<GroupeActionResponse?>("RenommerGroupe", new RenommerGroupeRequest(groupId, nouveauNom));

    public Task<GroupeActionResponse?> SupprimerGroupeAsync(string groupId) =>
        _connexion.InvokeAsync<GroupeActionResponse?>("SupprimerGroupe", new SupprimerGroupeRequest(groupId));

    /// <summary>
    /// A null groupId is sent as is inside the request.
    /// </summary>
    public Task<GroupeActionResponse?> AssignerGroupePosteAsync(string persistentId, string? groupId) =>
        _connexion.InvokeAsync<GroupeActionResponse?>("AssignerGroupePoste", new AssignerGroupePosteRequest(persistentId, groupId));

    public Task<ChangerMotDePasseResponse?> ChangerMotDePasseAsync(string ancienMotDePasse, string nouveauMotDePasse) =>
        _connexion.InvokeAsync<ChangerMotDePasseResponse?>("ChangerMotDePasse", new ChangerMotDePasseRequest(ancienMotDePasse, nouveauMotDePasse));

    public Task<List<IdentifiantInfo>?> ListerIdentifiantsAsync() =>
        _connexion.InvokeAsync<List<IdentifiantInfo>?>("ListerIdentifiants");

    public Task<CreerIdentifiantResponse?> CreerIdentifiantAsync(string alias, string motDePasse) =>
        _connexion.InvokeAsync<CreerIdentifiantResponse?>("CreerIdentifiant", new CreerIdentifiantRequest(alias, motDePasse));

    public Task<RenommerIdentifiantResponse?> RenommerIdentifiantAsync(string identifiantId, string? nouvelAlias, string? nouveauMotDePasse) =>
        _connexion.InvokeAsync<RenommerIdentifiantResponse?>("RenommerIdentifiant", new RenommerIdentifiantRequest(identifiantId, nouvelAlias, nouveauMotDePasse));

    public Task<EnvoyerLienAffiliationResponse?> EnvoyerLienAffiliationAsync(string emailClient) =>
        _connexion.InvokeAsync<EnvoyerLienAffiliationResponse?>("EnvoyerLienAffiliation", new EnvoyerLienAffiliationRequest(emailClient));

    /// <summary>
    /// These three return no value but still complete only when the server has handled the call.
    /// </summary>
    public Task EnvoyerSdpAsync(SdpMessage message) => _connexion.InvokeAsync("SendSdp", message);

    public Task EnvoyerCandidatIceAsync(IceCandidateMessage message) => _connexion.InvokeAsync("SendIceCandidate", message);

    public Task EnvoyerFinSessionAsync(string sessionId) => _connexion.InvokeAsync("EndSession", sessionId);

    /// <summary>
    /// Disposing stops the connection; events are not raised afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _connexion.DisposeAsync();
    }
}
