using System.Security.Cryptography;
using System.Text;
using BraneRo;
using BraneRo.Data;
using BraneRo.Networking;
using Microsoft.AspNetCore.Builder;
using ServeurSignalisation;
using PiloteSignalisation = GalmeVio.Networking.SignalingClient;
using PosteSignalisation = BraneRo.Networking.SignalingClient;

namespace Tests;

/// <summary>Le remplacant du service de signalisation, demarre sur un port libre de la boucle locale.</summary>
public sealed class ServeurFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string UrlHub { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port. The Compte settings create the account used
        // below: the email with 'secret' signs in as Entreprise, and identifier 'jean' has
        // password 'mdp-jean'.
        _app = Serveur.Construire(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--Compte:Email=compte@test.fr", "--Compte:MotDePasse=secret", "--Compte:Identifiants:jean=mdp-jean"]);
        await _app.StartAsync();
        // The bound address is only known after StartAsync, so the hub URL is built from it here.
        UrlHub = _app.Urls.Single() + "/hub/signaling";
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

public class SignalisationTests(ServeurFixture serveur) : IClassFixture<ServeurFixture>
{
    /// <summary>
    /// Each wait on a hub event is bounded, so a message that never arrives fails the test instead
    /// of hanging it.
    /// </summary>
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Uppercase hex of SHA-256. The post registers with this hash, and attaching it must present
    /// the same value.
    /// </summary>
    private static string Hacher(string valeur) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(valeur)));

    /// <summary>Un poste enregistre, et un pilote identifie sur le compte qui l'a rattache.</summary>
    private async Task<(PosteSignalisation Poste, PiloteSignalisation Pilote, string Id)> PosteRattacheAsync()
    {
        string id = PersistentIdGenerator.Generer();
        string hash = Hacher("mdp-poste");
        var poste = new PosteSignalisation(serveur.UrlHub, id, () => hash);
        await poste.DemarrerAsync();
        var pilote = new PiloteSignalisation(serveur.UrlHub);
        await pilote.DemarrerAsync();

        var connexion = await pilote.ConnexionCompteAsync("compte@test.fr", "jean", "mdp-jean");
        Assert.Equal(new ConnexionCompteResponse(true, null, TypeCompte.Standard, null), connexion);
        // Attaching needs the post's id and the exact hash it registered with.
        Assert.Equal(new RattacherPosteResponse(true, null), await pilote.RattacherPosteAsync(id, hash, null));
        return (poste, pilote, id);
    }

    [Fact]
    public async Task Session_OuverteParLePilote_SdpEtIceCroisent_FinVueDeLAutreBout()
    {
        var (poste, pilote, id) = await PosteRattacheAsync();
        // Both clients are disposed at the end of the test, even when an assert fails.
        await using var _ = poste;
        await using var __ = pilote;
        var demande = new TaskCompletionSource<(string, TurnCredentials)>();
        var sdpPoste = new TaskCompletionSource<SdpMessage>();
        var icePoste = new TaskCompletionSource<IceCandidateMessage>();
        var sdpPilote = new TaskCompletionSource<SdpMessage>();
        var icePilote = new TaskCompletionSource<IceCandidateMessage>();
        var fin = new TaskCompletionSource<string>();
        // Handlers are attached before any call, so early events are kept. TrySetResult ignores
        // any repeat.
        poste.SessionDemandee += (sessionId, turn) => demande.TrySetResult((sessionId, turn));
        poste.SdpRecu += m => sdpPoste.TrySetResult(m);
        poste.CandidatIceRecu += m => icePoste.TrySetResult(m);
        pilote.SdpRecu += m => sdpPilote.TrySetResult(m);
        pilote.CandidatIceRecu += m => icePilote.TrySetResult(m);
        pilote.SessionTerminee += sessionId => fin.TrySetResult(sessionId);

        var groupe = await pilote.CreerGroupeAsync("Atelier");
        Assert.Equal(new GroupeActionResponse(true, null), await pilote.AssignerGroupePosteAsync(id, groupe!.Id));
        // The post must show as online and as a member of the new group.
        Assert.Contains(await pilote.ListerPostesCompteAsync() ?? [], p => p.PersistentId == id && p.EnLigne && p.GroupId == groupe.Id);
        var resultat = await pilote.ConnecterPosteCompteAsync(id);
        Assert.True(resultat!.Success);
        // The post's session request carries the same session id and TURN urls that the pilot
        // received.
        var (sessionDemandee, turn) = await demande.Task.WaitAsync(Delai);
        Assert.Equal(resultat.SessionId, sessionDemandee);
        Assert.Equal(resultat.Turn!.Urls, turn.Urls);

        string sessionId = resultat.SessionId!;
        var offre = new SdpMessage(sessionId, "offer", "v=0 offre");
        var reponse = new SdpMessage(sessionId, "answer", "v=0 reponse");
        // The pilot candidate has null mid and index, and the post candidate has values, so both
        // shapes must cross the relay unchanged.
        var candidatPilote = new IceCandidateMessage(sessionId, "candidate:1", null, null);
        var candidatPoste = new IceCandidateMessage(sessionId, "candidate:2", "0", 0);
        await pilote.EnvoyerSdpAsync(offre);
        await pilote.EnvoyerCandidatIceAsync(candidatPilote);
        await poste.EnvoyerSdpAsync(reponse);
        await poste.EnvoyerCandidatIceAsync(candidatPoste);

        Assert.Equal(offre, await sdpPoste.Task.WaitAsync(Delai));
        Assert.Equal(candidatPilote, await icePoste.Task.WaitAsync(Delai));
        Assert.Equal(reponse, await sdpPilote.Task.WaitAsync(Delai));
        Assert.Equal(candidatPoste, await icePilote.Task.WaitAsync(Delai));

        // An end sent by the post must reach the pilot with the same session id.
        await poste.EnvoyerFinSessionAsync(sessionId);
        Assert.Equal(sessionId, await fin.Task.WaitAsync(Delai));
    }

    [Fact]
    public async Task EnrollmentReporter_PosteRattache_RetourneLaReponseDuHub()
    {
        var (poste, pilote, id) = await PosteRattacheAsync();
        await using var _ = poste;
        await using var __ = pilote;

        Assert.Equal(new EnrollmentResult(true, ""), await EnrollmentReporter.SignalerRegisterAsync(serveur.UrlHub, id));
        // After reporting, the post is listed with EstEnAns set.
        Assert.Contains(await pilote.ListerPostesCompteAsync() ?? [], p => p.PersistentId == id && p.EstEnAns);
    }

    [Fact]
    public async Task RenommerIdentifiant_NouveauMotDePasse_RevoqueSesConnexionsEtRefuseLAncien()
    {
        await using var administration = new PiloteSignalisation(serveur.UrlHub);
        await using var employe = new PiloteSignalisation(serveur.UrlHub);
        await administration.DemarrerAsync();
        await employe.DemarrerAsync();
        var revoque = new TaskCompletionSource();
        // Subscribed before the rename, so a revocation pushed right away is not missed.
        employe.CompteRevoque += () => revoque.TrySetResult();

        var connexion = await administration.ConnexionCompteAsync("compte@test.fr", "compte@test.fr", "secret");
        Assert.Equal(TypeCompte.Entreprise, connexion!.Type);
        Assert.Equal(new CreerIdentifiantResponse(true, null), await administration.CreerIdentifiantAsync("marie", "mdp-marie"));
        Assert.True((await employe.ConnexionCompteAsync("compte@test.fr", "marie", "mdp-marie"))!.Succes);
        var marie = Assert.Single(await administration.ListerIdentifiantsAsync() ?? [], i => i.Alias == "marie");
        // A null alias with a new password must revoke the connected employee, and the old
        // password must then be refused.
        Assert.Equal(new RenommerIdentifiantResponse(true, null), await administration.RenommerIdentifiantAsync(marie.Id, null, "mdp-nouveau"));

        await revoque.Task.WaitAsync(Delai);
        Assert.False((await employe.ConnexionCompteAsync("compte@test.fr", "marie", "mdp-marie"))!.Succes);
    }
}
