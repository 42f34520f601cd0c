// Remplacant en memoire du service de signalisation, introuvable ici (voir Serveur.cs).
await ServeurSignalisation.Serveur.Construire(args).RunAsync();
