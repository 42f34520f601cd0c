using System.Globalization;
using System.Text;
using BraneRo;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Encoders;

namespace Tests;

public class WebRtcSessionTests
{
    [Fact]
    public async Task Controle_EnvoieLesMessagesAuTexteExact()
    {
        using var poste = await PosteSimule.ConnecterAsync();
        var pilote = poste.Pilote;
        var cultureOrigine = CultureInfo.CurrentCulture;
        // French culture writes decimals with a comma. The expected 'M 0.5000 0.1250' shows the
        // coordinates use a dot and four decimals whatever the culture.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            pilote.EnvoyerDeplacementSouris(0.5, 0.125);
        }
        finally
        {
            // Restored in finally so later tests on this thread keep their culture.
            CultureInfo.CurrentCulture = cultureOrigine;
        }
        // These flag pairs give 'D gauche' and 'U droit' in the expected list.
        pilote.EnvoyerClicSouris(true, true);
        pilote.EnvoyerClicSouris(false, false);
        pilote.EnvoyerTouche(65, true);
        pilote.EnvoyerTouche(65, false);
        pilote.EnvoyerMolette(-120);
        Assert.True(pilote.EnvoyerPressePapier("copie"));
        Assert.True(pilote.EnvoyerCtrlAltSuppr());
        Assert.True(pilote.EnvoyerActivationNonSurveillee());
        Assert.True(pilote.EnvoyerDesactivationNonSurveillee());
        pilote.EnvoyerAjustementDefinition(false);

        Assert.Equal(
            ["M 0.5000 0.1250", "D gauche", "U droit", "K 65 1", "K 65 0", "W -120", "C copie",
             "CTRL_ALT_SUPPR", "ACTIVER", "DESACTIVER", "RESOLUTION_CIBLE OFF"],
            poste.TextesControle);
    }

    [Fact]
    public async Task Chat_DansLesDeuxSens_EtAutresTextesEnMessageRecu()
    {
        using var poste = await PosteSimule.ConnecterAsync();
        var chats = new List<string>();
        var messages = new List<string>();
        poste.Pilote.MessageChatRecu += chats.Add;
        poste.Pilote.MessageRecu += messages.Add;

        poste.Pilote.EnvoyerMessageChat("bonjour");
        // Texts from the post that start with 'T ' arrive as chat with the prefix stripped. Any
        // other text goes to MessageRecu unchanged.
        poste.Controle.send("T salut a vous");
        poste.Controle.send("ENROLE 123456789 secret");

        // Only the pilot's own chat is recorded here, because texts the post sends are not echoed
        // back to it.
        Assert.Equal(["T bonjour"], poste.TextesControle);
        Assert.Equal(["salut a vous"], chats);
        Assert.Equal(["ENROLE 123456789 secret"], messages);
    }

    [Fact]
    public async Task PartageEcran_AnnonceDebutEtFin_IgnoreLesEntrees_EtArreterToutLeTermine()
    {
        using var poste = await PosteSimule.ConnecterAsync();
        var pilote = poste.Pilote;

        pilote.DemarrerPartageEcran();
        Assert.True(pilote.PartageEcranActif);
        // While sharing, mouse, click, key and wheel are not sent. Chat still is, as the expected
        // list shows.
        pilote.EnvoyerDeplacementSouris(0.1, 0.1);
        pilote.EnvoyerClicSouris(true, true);
        pilote.EnvoyerTouche(13, true);
        pilote.EnvoyerMolette(120);
        pilote.EnvoyerMessageChat("toujours la");
        pilote.ArreterPartageEcran();
        Assert.False(pilote.PartageEcranActif);

        pilote.DemarrerPartageEcran();
        // Stopping everything from the shared service also ends the pilot's share and announces
        // the end.
        poste.Partage.ArreterTout();

        Assert.False(pilote.PartageEcranActif);
        Assert.Equal(
            ["PARTAGE_ECRAN_DEBUT", "T toujours la", "PARTAGE_ECRAN_FIN", "PARTAGE_ECRAN_DEBUT", "PARTAGE_ECRAN_FIN"],
            poste.TextesControle);
    }

    [Fact]
    public async Task Video_FluxZeroAfficheEnBgr_FluxUnEtPendantLePartageIgnores()
    {
        using var poste = await PosteSimule.ConnecterAsync();
        var images = new List<(int Largeur, int Hauteur, byte[] Bgr)>();
        poste.Pilote.ImageRecue += (largeur, hauteur, bgr) => images.Add((largeur, hauteur, bgr));
        using var encodeur = new VpxVideoEncoder();
        // Four by two BGRA pixels give 32 bytes holding 0 to 31.
        byte[] bgra = Enumerable.Range(0, 4 * 2 * 4).Select(i => (byte)i).ToArray();
        byte[] trame = encodeur.EncodeVideo(4, 2, bgra, VideoPixelFormatsEnum.Bgra, VideoCodecsEnum.VP8);

        // Only stream 0 outside sharing is shown. Stream 1, and stream 0 once sharing starts, are
        // dropped, so exactly one image arrives.
        poste.Connexion.VideoStreamList[0].SendVideo(3000, trame);
        poste.Connexion.VideoStreamList[1].SendVideo(3000, trame);
        poste.Pilote.DemarrerPartageEcran();
        poste.Connexion.VideoStreamList[0].SendVideo(3000, trame);

        var (largeur, hauteur, bgr) = Assert.Single(images);
        Assert.Equal((4, 2), (largeur, hauteur));
        // The expected BGR is each BGRA pixel with its fourth byte dropped.
        Assert.Equal(bgra.Chunk(4).SelectMany(p => p[..3]), bgr);
        Assert.Equal(1, poste.Pilote.ImagesRecuesBrutes);
    }

    [Fact]
    public async Task Video_TrameIllisible_SignaleeSansInterrompreLaReception()
    {
        using var poste = await PosteSimule.ConnecterAsync();
        var etats = new List<string>();
        poste.Pilote.EtatChange += etats.Add;

        // Three bytes are not a decodable frame. The error is reported through EtatChange, and
        // nothing counts as decoded.
        poste.Connexion.VideoStreamList[0].SendVideo(3000, [1, 2, 3]);

        Assert.Contains(etats, e => e.StartsWith("Erreur decodage : "));
        Assert.Equal(0, poste.Pilote.ImagesDecodeesAvecSucces);
    }

    [Fact]
    public async Task Fichier_EnvoyeParLePilote_ReconstitueCotePoste()
    {
        using var poste = await PosteSimule.ConnecterAsync();
        string source = CreerFichier(40_000);
        string destination = Directory.CreateTempSubdirectory().FullName;
        var recepteur = poste.RecevoirFichiers(destination);
        string? termine = null;
        recepteur.TransfertTermine += chemin => termine = chemin;
        var progression = new List<long>();

        await poste.Pilote.EnvoyerFichierAsync(source, (envoyes, _) => progression.Add(envoyes));

        string copie = Path.Combine(destination, Path.GetFileName(source));
        Assert.Equal(copie, termine);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(copie));
        // The last progress report equals the full file size.
        Assert.Equal(40_000, progression[^1]);
    }

    [Fact]
    public async Task Dossier_EnvoyeParLePoste_ExtraitDansLesTelechargementsDuPilote()
    {
        using var poste = await PosteSimule.ConnecterAsync();
        // A random suffix keeps the folder name unique, because the download directory under HOME
        // is shared by every test in the process.
        string dossier = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rapport-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(dossier, "sous"));
        File.WriteAllText(Path.Combine(dossier, "a.txt"), "premier");
        File.WriteAllText(Path.Combine(dossier, "sous", "b.txt"), "second");
        string? demarre = null, recu = null;
        long? dernierRecu = null;
        poste.Pilote.TransfertDemarre += nom => demarre = nom;
        poste.Pilote.ProgressionTransfert += (recus, _) => dernierRecu = recus;
        poste.Pilote.TransfertRecu += chemin => recu = chemin;

        await new TransfertEmetteur().EnvoyerAsync(new PosteSimule.CanalPoste(poste.Fichiers), dossier);

        string nom = Path.GetFileName(dossier);
        // The pilot writes into HOME/Downloads, and the module initializer points HOME at a
        // temporary profile.
        string attendu = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Downloads", "CYMEDOR REMOTE", nom);
        Assert.Equal(nom, demarre);
        Assert.Equal(attendu, recu);
        Assert.True(dernierRecu > 0);
        Assert.Equal("premier", File.ReadAllText(Path.Combine(attendu, "a.txt")));
        Assert.Equal("second", File.ReadAllText(Path.Combine(attendu, "sous", "b.txt")));
    }

    [Fact]
    public async Task ArretTransfert_DuPoste_AnnuleLEnvoiEtSupprimeLeFichierPartiel()
    {
        using var poste = await PosteSimule.ConnecterAsync();
        // 200,000 bytes leaves data still unsent when the stop request arrives.
        string source = CreerFichier(200_000);
        string destination = Directory.CreateTempSubdirectory().FullName;
        var recepteur = poste.RecevoirFichiers(destination);
        var erreurs = new List<string>();
        recepteur.Erreur += erreurs.Add;
        recepteur.Progression += (recus, _) =>
        {
            // The stop is sent on every progress report up to 16 KiB. The pilot's send must then
            // fail with a cancellation, and the partial file must be deleted.
            if (recus <= 16 * 1024) poste.Controle.send("ARRET_TRANSFERT");
        };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => poste.Pilote.EnvoyerFichierAsync(source));

        Assert.Equal(["Transfert annulé par l'expéditeur."], erreurs);
        Assert.False(File.Exists(Path.Combine(destination, Path.GetFileName(source))));
    }

    private static string CreerFichier(int taille)
    {
        string chemin = Path.Combine(Directory.CreateTempSubdirectory().FullName, "donnees.bin");
        var octets = new byte[taille];
        Random.Shared.NextBytes(octets);
        File.WriteAllBytes(chemin, octets);
        return chemin;
    }
}
