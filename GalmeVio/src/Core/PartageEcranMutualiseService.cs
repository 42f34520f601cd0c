using System;
using System.Collections.Generic;

namespace GalmeVio.Core;

/// <summary>
/// Service central de capture d'écran : maintient une seule instance de
/// <see cref="CymeDorRemoteWindowsShared.ScreenCaptureService"/> quel que soit le nombre
/// d'abonnés. Les affichages s'y abonnent via <see cref="SAbonner"/> et se font livrer
/// chaque cliché. La capture démarre au premier abonnement et s'arrête au dernier
/// désabonnement (<see cref="SeDesabonner"/>).
/// </summary>
public sealed class PartageEcranMutualiseService
{
    private readonly object _verrou = new();
    private readonly List<Action<CymeDorRemoteWindowsShared.FrameCapturee>> _abonnes = new();
    private CymeDorRemoteWindowsShared.ScreenCaptureService? _capture;

    /// <summary>Relaie les erreurs de la capture.</summary>
    public event Action<Exception>? ErreurCapture;

    /// <summary>Message de diagnostic local (voir <see cref="CymeDorRemoteWindowsShared.ScreenCaptureService.Diagnostic"/>).</summary>
    public event System.Action<string>? Diagnostic;

    /// <summary>S'abonne aux clichés diffusés (<paramref name="gestionnaire"/>), démarrant, au
    /// premier abonnement, la capture mutualisée.</summary>
    public void SAbonner(Action<CymeDorRemoteWindowsShared.FrameCapturee> gestionnaire)
    {
        lock (_verrou)
        {
            // The handler is added before the capture is created so the very first frame already
            // has a recipient.
            _abonnes.Add(gestionnaire);
            if (_capture is null)
            {
                // The service is created, wired and started under the lock so that two concurrent
                // first subscriptions cannot start two captures.
                _capture = new CymeDorRemoteWindowsShared.ScreenCaptureService(0);
                _capture.ErreurCapture += ex => ErreurCapture?.Invoke(ex);
                _capture.Diagnostic += msg => Diagnostic?.Invoke(msg);
                _capture.FrameDisponible += OnFrameDisponible;
                _capture.Demarrer();
            }
        }
    }

    /// <summary>Se désabonne ; arrête la capture mutualisée quand plus personne n'est abonné
    /// (la capture est recréée au prochain abonnement).</summary>
    public void SeDesabonner(Action<CymeDorRemoteWindowsShared.FrameCapturee> gestionnaire)
    {
        lock (_verrou)
        {
            // Remove drops one occurrence, so a handler subscribed twice needs two
            // unsubscriptions.
            _abonnes.Remove(gestionnaire);
            if (_abonnes.Count == 0 && _capture is not null)
            {
                // Only the frame handler is detached; the error and diagnostic lambdas go away
                // with the disposed instance.
                _capture.FrameDisponible -= OnFrameDisponible;
                _capture.Dispose();
                _capture = null;
            }
        }
    }

    private void OnFrameDisponible(CymeDorRemoteWindowsShared.FrameCapturee frame)
    {
        Action<CymeDorRemoteWindowsShared.FrameCapturee>[] snapshot;
        // A copy is taken under the lock and handlers run outside it, so a handler may subscribe
        // or unsubscribe without deadlocking or changing the list being iterated.
        lock (_verrou)
        {
            snapshot = _abonnes.ToArray();
        }
        foreach (var gestionnaire in snapshot)
        {
            gestionnaire(frame);
        }
    }

    /// <summary>Signale l'arrêt demandé, purge tous les abonnements et arrête la capture.</summary>
    public void ArreterTout()
    {
        // Raised outside the lock and before the purge, so listeners still see their subscriptions
        // and may call SeDesabonner without blocking.
        ArretDemande?.Invoke();
        lock (_verrou)
        {
            _abonnes.Clear();
            if (_capture is not null)
            {
                _capture.FrameDisponible -= OnFrameDisponible;
                _capture.Dispose();
                _capture = null;
            }
        }
    }

    /// <summary>Levé par <see cref="ArreterTout"/> avant l'arrêt de la capture.</summary>
    public event Action? ArretDemande;
}
