/*
 * Outcome of an unattended enrollment registration returned by the hub.
 */
namespace BraneRo.Networking;

public record EnrollmentResult(bool Succes, string CodeErreur);
