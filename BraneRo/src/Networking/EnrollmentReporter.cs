/*
 * Reports an enrollment to a SignalR hub over a short-lived connection. Each call builds its own
 * connection, starts it and invokes one hub method with the persistent ID. The connection is then
 * disposed, even when the start or the invocation throws.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace BraneRo.Networking;

public static class EnrollmentReporter
{
    public static async Task SignalerAsync(string urlServeur, string methode, string persistentId)
    {
        var connexion = new HubConnectionBuilder()
            .WithUrl(urlServeur)
            .Build();

        try
        {
            await connexion.StartAsync();
            await connexion.InvokeAsync(methode, persistentId);
        }
        finally
        {
            await connexion.DisposeAsync();
        }
    }

    public static async Task<EnrollmentResult> SignalerRegisterAsync(string urlServeur, string persistentId)
    {
        var connexion = new HubConnectionBuilder()
            .WithUrl(urlServeur)
            .Build();

        try
        {
            await connexion.StartAsync();
            // The hub's reply is deserialized into EnrollmentResult; a failed invocation surfaces
            // as an exception instead.
            return await connexion.InvokeAsync<EnrollmentResult>("RegisterUnattendedEnrollment", persistentId);
        }
        finally
        {
            await connexion.DisposeAsync();
        }
    }
}
