// Remplacant en memoire du service de signalisation (un serveur qui commande d'autres machines), introuvable ici :
// un hub SignalR en /hub/signaling, pour un seul compte pris dans la configuration
// (--Compte:Email, --Compte:MotDePasse, --Compte:Identifiants:<alias>=<mot de passe>).
namespace ServeurSignalisation;

public static class Serveur
{
    public static WebApplication Construire(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(new EtatSignalisation(builder.Configuration.GetSection("Compte")));
        var app = builder.Build();
        app.MapHub<HubSignalisation>("/hub/signaling");
        return app;
    }
}
