// Remplacant en memoire du service de signalisation (un serveur qui commande d'autres machines), introuvable ici :
// un hub SignalR en /hub/signaling, pour un seul compte pris dans la configuration
// (--Compte:Email, --Compte:MotDePasse, --Compte:Identifiants:<alias>=<mot de passe>), et les adresses HTTP
// du pilote : texte d'aide (--Parametres:AideConnexion), logo du compte, derniere version
// (--MiseAJour:Version, --MiseAJour:Url).
using BraneRo;

namespace ServeurSignalisation;

public static class Serveur
{
    public static WebApplication Construire(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        var etat = new EtatSignalisation(builder.Configuration.GetSection("Compte"));
        builder.Services.AddSingleton(etat);
        var app = builder.Build();
        app.MapHub<HubSignalisation>("/hub/signaling");
        app.MapGet("/parametre/aide-connexion", () => new { valeur = app.Configuration["Parametres:AideConnexion"] ?? "" });
        app.MapGet("/mise-a-jour/{application}", (string application) =>
            new { version = app.Configuration["MiseAJour:Version"] ?? "0.0", url = app.Configuration["MiseAJour:Url"] });
        app.MapPost("/compte/logo", async (HttpRequest requete) =>
        {
            var formulaire = await requete.ReadFormAsync();
            var identification = new ConnexionCompteRequest(
                formulaire["email"].ToString(), formulaire["identifiant"].ToString(), formulaire["motDePasse"].ToString());
            var fichier = formulaire.Files["fichier"];
            using var octets = new MemoryStream();
            if (fichier is not null)
            {
                await fichier.CopyToAsync(octets);
            }
            lock (etat.Verrou)
            {
                if (!etat.Authentifier(identification, out Identifiant? identifiant) || identifiant is not null)
                {
                    return Results.Unauthorized();
                }
                if (fichier is null)
                {
                    return Results.BadRequest("Aucun fichier.");
                }
                etat.Logo = octets.ToArray();
                return Results.Ok();
            }
        });
        return app;
    }
}
