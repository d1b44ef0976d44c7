using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FlowIn.Services;

namespace FlowIn.Helpers;

internal static class ConnectivityHelper
{
    internal static async Task<bool> CanReachSupabaseAsync(CancellationToken cancellationToken = default)
    {
        Uri uri;
        try
        {
            // A malformed URL, or one without a host, counts as unreachable.
            uri = new Uri(SupabaseConfig.Url);
        }
        catch
        {
            return false;
        }

        var host = uri.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Reachable means a TCP connect to the URL's port (443 for https) that finishes within 5 s.
        // No HTTP request is sent, so this only checks that the host accepts connections.
        var timeout = TimeSpan.FromSeconds(5);
        using var tcp = new TcpClient();
        try
        {
            var connectTask = tcp.ConnectAsync(host, uri.Port, cancellationToken).AsTask();
            var completed = await Task.WhenAny(connectTask, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false);
            if (completed != connectTask)
            {
                return false;
            }

            await connectTask.ConfigureAwait(false);
            return tcp.Connected;
        }
        catch
        {
            return false;
        }
    }
}
