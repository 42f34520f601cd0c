using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalmeVio.Networking;
using GalmeVio.WpfUI;

namespace GalmeVio.Core;

/// <summary>
/// Une session (onglet) : liaison avec un poste, transferts, messages de discussion et état d'affichage.
/// </summary>
public sealed class SessionOnglet : INotifyPropertyChanged
{
    public string SessionId { get; }
    public string PosteId { get; }
    public WebRtcSession Session { get; }

    private string _libelle = "";
    public string Libelle { get => _libelle; set { _libelle = value; OnPropertyChanged(); } }

    private bool _actif;
    public bool Actif { get => _actif; set { _actif = value; OnPropertyChanged(); } }

    public ObservableCollection<TransfertViewModel> Transferts { get; } = new();
    public ObservableCollection<ChatMessageViewModel> MessagesChat { get; } = new();

    /// <summary>Dernier état de session reçu.</summary>
    public string DernierEtat { get; set; } = "";

    /// <summary>Dernière image distante reçue (partage d'écran).</summary>
    public WriteableBitmap? Bitmap { get; set; }

    private bool _notificationEnAttente;
    public bool NotificationEnAttente
    {
        get => _notificationEnAttente;
        set { _notificationEnAttente = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Computed and never raised through PropertyChanged; bindings do not refresh it by themselves
    /// when Bitmap or EntreeVerrouilleePendantAns change.
    /// </summary>
    public bool ImageAffichee => Bitmap is not null && !EntreeVerrouilleePendantAns;

    /// <summary>
    /// Lorsqu'elle est vraie, l'image distante n'est pas affichée (voir <see cref="ImageAffichee"/>).
    /// </summary>
    public bool EntreeVerrouilleePendantAns { get; set; }

    /// <summary>
    /// Null means the state is not known yet, as opposed to a known true or false.
    /// </summary>
    public bool? PosteEstEnAns { get; set; }

    public string? StatutFinalPersistant { get; set; }

    /// <summary>Minuteur d'interrogation du presse-papiers.</summary>
    public DispatcherTimer? MinuteurPressePapier { get; set; }
    /// <summary>Dernier texte du presse-papiers connu.</summary>
    public string? DernierPressePapierConnu { get; set; }

    public bool EnvoiEnCours { get; set; }
    /// <summary>
    /// Paths waiting to be sent while EnvoiEnCours is true; transfers are processed in arrival
    /// order.
    /// </summary>
    public Queue<string> FilesTransfertsEnAttente { get; } = new();

    public TransfertViewModel? ReceptionViewModelCourant { get; set; }

    /// <summary>Barre flottante affichée pendant le partage d'écran.</summary>
    public GalmeVio.WpfUI.BarreFlottanteAction? BarrePartageEcran { get; set; }

    /// <summary>
    /// The label starts as the post identifier until a caller assigns another one.
    /// </summary>
    public SessionOnglet(string sessionId, string posteId, WebRtcSession session)
    {
        SessionId = sessionId;
        PosteId = posteId;
        Session = session;
        _libelle = posteId;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? nom = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
}
