namespace BraneRo;

/// <summary>
/// Canal de donnees sur lequel <see cref="TransfertEmetteur"/> envoie un transfert.
/// </summary>
public interface ICanalTransfert
{
    /// <summary>Octets en attente d'envoi dans le buffer local du canal.</summary>
    ulong BufferedAmount { get; }

    void EnvoyerTexte(string texte);

    void EnvoyerBinaire(byte[] donnees, int decalage, int compte);
}
