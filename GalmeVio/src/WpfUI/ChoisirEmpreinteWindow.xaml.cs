using System.Windows;
using GalmeVio.Data;

namespace GalmeVio.WpfUI;

public partial class ChoisirEmpreinteWindow : Window
{
    public ChoisirEmpreinteWindow(IEnumerable<EmpreinteEntry> entrees)
    {
        InitializeComponent();
        var liste = entrees
            .Select(e => new Ligne(e, $"{e.Compte} — {e.Identifiant}"))
            .ToList();
        ListeEntrees.ItemsSource = liste;
        // With an empty list nothing is selected, so Continuer only shows the info message.
        ListeEntrees.SelectedIndex = 0;
    }

    /// <summary>
    /// Holds a value only after DialogResult is true; otherwise it stays null despite its
    /// non-nullable type.
    /// </summary>
    public EmpreinteEntry Choix { get; private set; } = null!;

    private void BtnContinuer_Click(object sender, RoutedEventArgs e)
    {
        if (ListeEntrees.SelectedItem is not Ligne l)
        {
            MessageBox.Show(this, "Sélectionnez un accès.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Choix = l.Entree;
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void BtnAnnuler_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private record Ligne(EmpreinteEntry Entree, string Libelle);
}
