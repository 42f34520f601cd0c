using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GalmeVio.Licensing;

/// <summary>
/// Empreinte machine pour le verrouillage de licence (lot 8b).
/// MachineId.Obtenir() = n° de série du volume C: (GetVolumeInformation, kernel32).
/// </summary>
public static class MachineId
{
    // https://learn.microsoft.com/fr-fr/windows/win32/api/winbase/nf-winbase-getvolumeinformationw
    // Référence l'unicode sous win32 pour supporter les caractères spéciaux et accentués
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string? lpRootPathName,
        StringBuilder? lpVolumeNameBuffer,
        int nVolumeNameSize,
        out uint lpVolumeSerialNumber, // Numéro de série de volume.
        out uint lpMaximumComponentLength, // Longueur maximale en caractères d'un composant de chemin d'accès.
        out uint lpFileSystemFlags, // Indicateurs (prise en charge de la casse, compression...)
        StringBuilder? lpFileSystemNameBuffer,
        int nFileSystemNameSize);

    /// <summary>
    /// Empreinte = n° de série du volume C: (via GetVolumeInformation).
    /// Lève InvalidOperationException si le P/Invoke échoue : l'info est indispensable
    /// à la vérification de licence, pas de valeur de repli silencieuse.
    /// </summary>
    public static string Obtenir()
    {
        // The caller only uses the serial, but the name buffers are still passed with their
        // capacities.
        var volumeName = new StringBuilder(261); // Ici longueur maximum de chaîne (260) + 1 (caractère nul)
        var fsName = new StringBuilder(261);

        if (!GetVolumeInformation("C:\\", volumeName, volumeName.Capacity,
                out uint serial, out _, out _, fsName, fsName.Capacity))
        {
            throw new InvalidOperationException(
                "Impossible de lire le numero de serie du volume C: (GetVolumeInformation a echoue).");
        }

        // The serial is written as a plain decimal number, and it must match MACHINE_ID in the
        // licence exactly.
        return serial.ToString();
    }
}
