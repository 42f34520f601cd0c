using System.Windows;

namespace GalmeVio.WpfUI;

/// <summary>
/// Barre flottante affichée en haut de l'écran pour proposer une action à l'opérateur.
/// </summary>
public partial class BarreFlottanteAction : Window
{
    public event Action? ActionDemandee;

    public BarreFlottanteAction(string message, string texteBouton)
    {
        InitializeComponent();

        TxtMessage.Text = message;
        BtnAction.Content = texteBouton;

        Loaded += (_, _) =>
        {
            // Runs on Loaded because ActualWidth from SizeToContent is only known then. The bar is
            // centred on the primary screen only.
            Left = (SystemParameters.PrimaryScreenWidth - ActualWidth) / 2;
            Top = 24;
        };
    }

    private void BtnAction_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no handler is subscribed.
        ActionDemandee?.Invoke();
    }
}
