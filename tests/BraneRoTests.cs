using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BraneRo;
using BraneRo.Data;
using BraneRo.Networking;

namespace Tests;

/// <summary>Un test y change TMPDIR : la classe passe seule, apres les autres.</summary>
[CollectionDefinition(nameof(BraneRoTests), DisableParallelization = true)]
[Collection(nameof(BraneRoTests))]
public class BraneRoTests
{
    [Fact]
    public void PersistentIdGenerator_NeufChiffres_AffichesEnTroisGroupes()
    {
        string id = PersistentIdGenerator.Generer();

        Assert.Matches("^[0-9]{9}$", id);
        Assert.Equal($"{id[..3]} {id[3..6]} {id[6..]}", PersistentIdGenerator.FormatAffichage(id));
        // Leading zeros must survive formatting, so an id is handled as text, not as a number.
        Assert.Equal("001 004 567", PersistentIdGenerator.FormatAffichage("001004567"));
    }

    [Fact]
    public async Task PipeMessageChannel_RelitLesMessagesDansLOrdrePuisNull()
    {
        var turn = new TurnCredentials(["turn:a", "turn:b"], "u", "p");
        var flux = new MemoryStream();
        await PipeMessageChannel.EcrireAsync(flux, new PipeMessage("Session", "s1", Turn: turn));
        await PipeMessageChannel.EcrireAsync(flux, new PipeMessage("Ice", "s1", Ice: new IceCandidateMessage("s1", "candidate:1", "0", 0)));
        flux.Position = 0;
        using var lecteur = new StreamReader(flux, Encoding.UTF8);

        PipeMessage? premier = await PipeMessageChannel.LireAsync(lecteur);
        PipeMessage? second = await PipeMessageChannel.LireAsync(lecteur);

        Assert.Equal("Session", premier!.Type);
        Assert.Equal(turn.Urls, premier.Turn!.Urls);
        Assert.Equal(("u", "p"), (premier.Turn.Username, premier.Turn.Password));
        Assert.Equal(new IceCandidateMessage("s1", "candidate:1", "0", 0), second!.Ice);
        // After the last message, end of stream gives null rather than throwing.
        Assert.Null(await PipeMessageChannel.LireAsync(lecteur));
    }

    [Fact]
    public void TransfertRecepteur_CheminsHorsDestination_RefusesSansRienEcrire()
    {
        string parent = Directory.CreateTempSubdirectory().FullName;
        string temporaire = Directory.CreateDirectory(Path.Combine(parent, "temp")).FullName;
        string destination = Path.Combine(parent, "recus");
        var (recepteur, erreurs) = Recepteur(destination);
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var entree = new StreamWriter(archive.CreateEntry("a.txt").Open());
            entree.Write("contenu");
        }
        string? tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
        // Path.GetTempPath reads TMPDIR on Unix, so any temporary file the receiver makes lands
        // under parent and the final check sees it.
        Environment.SetEnvironmentVariable("TMPDIR", temporaire + "/");
        try
        {
            // Three escapes, each of which must be refused: the file entry name, the archive name,
            // then the transfer id itself.
            Recevoir(recepteur, new("t1", "dehors.txt", 1, 3, false), new("t1", "../dehors.txt", 3), [1, 2, 3]);
            Recevoir(recepteur, new("t2", "../archive", 1, zip.Length, true), new("t2", "archive.zip", zip.Length), zip.ToArray());
            Recevoir(recepteur, new("x/../../zip", "z", 1, zip.Length, true), new("x/../../zip", "z.zip", zip.Length), zip.ToArray());
        }
        finally
        {
            // Restored even if a call throws, because other tests in the process read the same
            // variable.
            Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
        }

        Assert.Equal(3, erreurs.Count);
        Assert.All(erreurs, e => Assert.StartsWith("Chemin hors du dossier de reception : ", e));
        // Nothing may be left anywhere under parent, neither in the destination nor in the
        // temporary folder.
        Assert.Empty(Directory.GetFiles(parent, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void TransfertRecepteur_AnnulationAvantLePremierFichier_GardeLeFichierRecuAvant()
    {
        string destination = Directory.CreateTempSubdirectory().FullName;
        var (recepteur, erreurs) = Recepteur(destination);
        Recevoir(recepteur, new("t1", "garde.txt", 1, 3, false), new("t1", "garde.txt", 3), [1, 2, 3]);

        // The cancellation arrives before any FICHIER header, so the second transfer never gets a
        // file.
        Texte(recepteur, "TRANSFERT:" + JsonSerializer.Serialize(new EnTeteTransfert("t2", "dossier", 1, 10, true)));
        Texte(recepteur, "ANNULE:" + JsonSerializer.Serialize(new FinTransfert("t2")));

        Assert.Equal(["Transfert annulé par l'expéditeur."], erreurs);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(destination, "garde.txt")));
    }

    private static (TransfertRecepteur, List<string>) Recepteur(string destination)
    {
        var recepteur = new TransfertRecepteur(destination);
        var erreurs = new List<string>();
        recepteur.Erreur += erreurs.Add;
        return (recepteur, erreurs);
    }

    private static void Recevoir(TransfertRecepteur recepteur, EnTeteTransfert transfert, EnTeteFichier fichier, byte[] octets)
    {
        Texte(recepteur, "TRANSFERT:" + JsonSerializer.Serialize(transfert));
        Texte(recepteur, "FICHIER:" + JsonSerializer.Serialize(fichier));
        // The first argument marks a binary chunk; headers and end markers go through Texte as
        // text.
        recepteur.TraiterMessage(true, octets);
        Texte(recepteur, "FIN:" + JsonSerializer.Serialize(new FinTransfert(fichier.TransfertId)));
    }

    private static void Texte(TransfertRecepteur recepteur, string texte) =>
        recepteur.TraiterMessage(false, Encoding.UTF8.GetBytes(texte));
}
