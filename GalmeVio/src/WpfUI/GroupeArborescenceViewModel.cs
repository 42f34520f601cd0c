namespace GalmeVio.WpfUI;

/// <summary>
/// Record equality compares Postes by list reference, not by content.
/// </summary>
public record GroupeArborescenceViewModel(
    string GroupId,
    string Nom,
    List<string> Postes);
