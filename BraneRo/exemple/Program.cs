// Exemple : le service d'un poste. Il s'enregistre, se rattache au compte, s'enrole pour l'acces non
// surveille, puis fait le bout du pipe : les evenements de signalisation sortent en lignes PipeMessage sur la
// sortie standard, et les lignes Sdp, Ice et FinSession lues sur l'entree standard partent au serveur.
// Le texte d'etat va sur la sortie d'erreur.
using System.Security.Cryptography;
using System.Text;
using BraneRo.Data;
using BraneRo.Networking;

if (args.Length != 5)
{
    Console.Error.WriteLine("Usage : <url du hub> <email du compte> <identifiant> <mot de passe du compte> <mot de passe du poste>");
    return 2;
}

var (url, email, identifiant, motDePasseCompte, motDePassePoste) = (args[0], args[1], args[2], args[3], args[4]);

string id = PersistentIdGenerator.Generer();
Console.Error.WriteLine($"Identifiant du poste : {PersistentIdGenerator.FormatAffichage(id)}");

// Meme hachage que MainWindow.Hacher cote pilote.
string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(motDePassePoste)));

Stream sortie = Console.OpenStandardOutput();
void Ecrire(PipeMessage message)
{
    lock (sortie)
    {
        PipeMessageChannel.EcrireAsync(sortie, message).GetAwaiter().GetResult();
    }
}

await using var signalisation = new SignalingClient(url, id, () => hash);
signalisation.SessionDemandee += (sessionId, turn) => Ecrire(new PipeMessage("Session", sessionId, Turn: turn));
signalisation.SdpRecu += sdp => Ecrire(new PipeMessage("Sdp", sdp.SessionId, Sdp: sdp));
signalisation.CandidatIceRecu += ice => Ecrire(new PipeMessage("Ice", ice.SessionId, Ice: ice));
signalisation.SessionTerminee += sessionId => Ecrire(new PipeMessage("FinSession", sessionId));
await signalisation.DemarrerAsync();

var connexion = await signalisation.ConnexionCompteAsync(email, identifiant, motDePasseCompte);
Console.Error.WriteLine($"Connexion au compte : {(connexion.Succes ? connexion.Type.ToString() : connexion.Erreur)}");
if (!connexion.Succes)
{
    return 1;
}

var rattachement = await signalisation.RattacherPosteAsync(id, hash, Environment.MachineName);
Console.Error.WriteLine($"Rattachement : {(rattachement.Succes ? "reussi" : rattachement.Erreur)}");
if (!rattachement.Succes)
{
    return 1;
}

var enrolement = await EnrollmentReporter.SignalerRegisterAsync(url, id);
Console.Error.WriteLine($"Enrolement : {(enrolement.Succes ? "reussi" : enrolement.CodeErreur)}");

using var lecteur = new StreamReader(Console.OpenStandardInput());
while (await PipeMessageChannel.LireAsync(lecteur) is { } message)
{
    switch (message.Type)
    {
        case "Sdp" when message.Sdp is not null:
            await signalisation.EnvoyerSdpAsync(message.Sdp);
            break;
        case "Ice" when message.Ice is not null:
            await signalisation.EnvoyerCandidatIceAsync(message.Ice);
            break;
        case "FinSession" when message.SessionId is not null:
            await signalisation.EnvoyerFinSessionAsync(message.SessionId);
            break;
    }
}

await EnrollmentReporter.SignalerAsync(url, "UnregisterUnattendedEnrollment", id);
Console.Error.WriteLine("Entree fermee : enrolement retire.");
return 0;
