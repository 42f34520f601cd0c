namespace GalmeVio.WpfUI;

public class ChatMessageViewModel
{
    public string Texte { get; init; } = "";
    public bool DeMoi { get; init; }
    /// <summary>
    /// Defaults to local time at creation, not UTC, unless set in the initializer.
    /// </summary>
    public DateTime Horodatage { get; init; } = DateTime.Now;
}
