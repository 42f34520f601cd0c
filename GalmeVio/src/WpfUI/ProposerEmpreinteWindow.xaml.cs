/*
 * Yes/no dialog: each button sets DialogResult, which closes a dialog window, and NePlusDemander
 * reads the checkbox, false when indeterminate.
 */
using System.Windows;

namespace GalmeVio.WpfUI;

public partial class ProposerEmpreinteWindow : Window
{
    public bool NePlusDemander => ChkNePlusDemander.IsChecked ?? false;

    public ProposerEmpreinteWindow()
    {
        InitializeComponent();
    }

    private void BtnOui_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void BtnNon_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
