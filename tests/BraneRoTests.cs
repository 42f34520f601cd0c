using System.Text;
using BraneRo;
using BraneRo.Data;
using BraneRo.Networking;

namespace Tests;

public class BraneRoTests
{
    [Fact]
    public void PersistentIdGenerator_NeufChiffres_AffichesEnTroisGroupes()
    {
        string id = PersistentIdGenerator.Generer();

        Assert.Matches("^[0-9]{9}$", id);
        Assert.Equal($"{id[..3]} {id[3..6]} {id[6..]}", PersistentIdGenerator.FormatAffichage(id));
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
        Assert.Null(await PipeMessageChannel.LireAsync(lecteur));
    }
}
