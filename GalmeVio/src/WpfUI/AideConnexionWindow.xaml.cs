using System.Windows;
using GalmeVio.Core;

namespace GalmeVio.WpfUI;

public partial class AideConnexionWindow : Window
{
    public AideConnexionWindow(string contenuHtml)
    {
        InitializeComponent();
        VisualiseurContenu.Document = HtmlVersFlowDocument.Convertir(contenuHtml);
        Loaded += AideConnexionWindow_Loaded;
    }

    private void AideConnexionWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Without an owner, the Manual startup location from the XAML stays in effect.
        if (Owner is null)
            return;

        // Affiche la fenêtre d'aide à droite de la fenêtre principale, en évitant de
        // sortir des limites de l'écran.
        double gauche = Owner.Left + Owner.ActualWidth;
        // Shifts left so the right edge meets the work area. For example, owner ending at 1700
        // with width 480 in a 1920 work area gives Left 1440, overlapping the owner.
        double limiteDroite = SystemParameters.WorkArea.Right;
        if (gauche + Width > limiteDroite)
            gauche = limiteDroite - Width;

        Left = gauche;
        Top  = Owner.Top;
    }

    private void BtnFermer_Click(object sender, RoutedEventArgs e) => Close();
}
