using GalmeVio.Data;
using GalmeVio.Licensing;

namespace Tests;

public class LicenceEtDonneesTests
{
    private static string EcrireFichier(params string[] lignes)
    {
        string chemin = Path.Combine(Directory.CreateTempSubdirectory().FullName, "licence.dat");
        File.WriteAllLines(chemin, lignes);
        return chemin;
    }

    [Fact]
    public void LicenseFile_Lire_RefuseLesFichiersIncompletsEtGardeLesValeursAvecEgal()
    {
        // A path that does not exist gives null instead of throwing.
        Assert.Null(LicenseFile.Lire(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        // A different first line is refused even when every field is present.
        Assert.Null(LicenseFile.Lire(EcrireFichier("AUTRE-LICENCE-V1", "MACHINE_ID=1", "EXPIRY=20300101", "SIGNATURE=AB")));
        // A file without a SIGNATURE line is refused.
        Assert.Null(LicenseFile.Lire(EcrireFichier("TELVOMEX-LICENCE-V1", "MACHINE_ID=1", "EXPIRY=20300101")));

        // The header matches after trimming, lines without '=' are skipped, and values split on
        // the first '=' only, so 'UNITE=PT' and 'AB=CD' stay whole.
        var licence = LicenseFile.Lire(EcrireFichier(
            " TELVOMEX-LICENCE-V1 ", "MACHINE_ID=42", "EXPIRY=20300101", "APPLICATION=XRC",
            "OPTIONS=STANDARD,UNITE=PT", "ligne sans egal", "SIGNATURE=AB=CD"));

        Assert.Equal(new LicenseFile("42", "20300101", "XRC", "STANDARD,UNITE=PT", "AB=CD"), licence);
        // Payload joins machine, expiry, application and options with '|' and leaves the signature
        // out.
        Assert.Equal("42|20300101|XRC|STANDARD,UNITE=PT", licence!.Payload);
    }

    [Fact]
    public void LicenseVerifier_RefuseChaqueLicenceInvalideAvantDeLireLaSuite()
    {
        // Une date ou une signature illisible ferait lever la verification si la regle testee la laissait passer.
        Assert.False(LicenseVerifier.Verifier(new LicenseFile("autre", "ABCDEFGH", "XRC", "", "00"), "42"));
        Assert.False(LicenseVerifier.Verifier(new LicenseFile("42", "ABCDEFGH", "ABC", "", "00"), "42"));
        // A seven-digit expiry is refused.
        Assert.False(LicenseVerifier.Verifier(new LicenseFile("42", "2030011", "XRC", "", "00"), "42"));
        Assert.False(LicenseVerifier.Verifier(new LicenseFile("42", "20000101", "XRC", "", "zz"), "42"));
        // A well-formed but wrong signature on an otherwise valid, unexpired licence must still
        // fail.
        Assert.False(LicenseVerifier.Verifier(new LicenseFile("42", "20991231", "XRC", "STANDARD", new string('0', 512)), "42"));
    }

    [Fact]
    public void CompteMemoriseStore_EnregistreRechargeEtEfface()
    {
        CompteMemoriseStore.Enregistrer("a@b.fr", "jean");
        Assert.Equal(new CompteMemorise("a@b.fr", "jean"), CompteMemoriseStore.Charger());

        CompteMemoriseStore.Effacer();
        Assert.Null(CompteMemoriseStore.Charger());
    }

    [Fact]
    public void ConnectionHistoryStore_Enregistrer_PlusRecentEnTeteEtDixGardes()
    {
        // Twelve distinct ids, then id5 again: id5 moves to the front without a duplicate, and
        // only the ten most recent remain, so id1 and id0 drop out.
        for (int i = 0; i < 12; i++)
        {
            ConnectionHistoryStore.Enregistrer($"id{i}");
        }
        var historique = ConnectionHistoryStore.Enregistrer("id5");

        Assert.Equal(["id5", "id11", "id10", "id9", "id8", "id7", "id6", "id4", "id3", "id2"], historique.Select(e => e.Id));
        // The returned list matches what is persisted.
        Assert.Equal(historique.Select(e => e.Id), ConnectionHistoryStore.Charger().Select(e => e.Id));
    }

    [Fact]
    public void PreferenceNePlusDemanderEmpreinte_ActiveParSonMarqueur()
    {
        Assert.False(PreferenceNePlusDemanderEmpreinteStore.EstActive());
        PreferenceNePlusDemanderEmpreinteStore.Activer();
        Assert.True(PreferenceNePlusDemanderEmpreinteStore.EstActive());
    }
}
