namespace GalmeVio.WpfUI;

public record PosteCompteViewModel(
    string PersistentId,
    string Affiche,
    string IdSiRenomme,
    bool EnLigne,
    string StatutAffiche,
    string Libelle,
    string GroupId,
    string GroupeAffiche,
    bool EstEnAns)
{
    /// <summary>
    /// The only mutable member, and it takes part in record equality. Toggling it changes
    /// comparisons and raises no change notification.
    /// </summary>
    public bool EstCoche { get; set; }
}
