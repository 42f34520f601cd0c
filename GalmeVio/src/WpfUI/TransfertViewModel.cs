using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalmeVio.WpfUI;

/// <summary>
/// Each setter raises PropertyChanged even when the value is unchanged, so bound views refresh on
/// every assignment.
/// </summary>
public class TransfertViewModel : INotifyPropertyChanged
{
    private double _pourcentage;

    public double Pourcentage
    {
        get => _pourcentage;
        set { _pourcentage = value; OnPropertyChanged(); }
    }

    private string _statut = "";

    public string Statut
    {
        get => _statut;
        set { _statut = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Nom and Sens are fixed at creation and never raise notifications.
    /// </summary>
    public string Nom { get; init; } = "";
    public string Sens { get; init; } = "";

    /// <summary>
    /// May be null; callers must check before invoking it.
    /// </summary>
    public Action? Annuler { get; set; }

    /// <summary>
    /// A new transfer starts active.
    /// </summary>
    private bool _actif = true;

    public bool Actif
    {
        get => _actif;
        set { _actif = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? nom = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
}
