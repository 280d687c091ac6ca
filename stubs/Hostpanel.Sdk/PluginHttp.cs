// Stands in for the Hostpanel plug-in SDK: HTTP sends with a timeout, bounded reads and the final-host check.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

public sealed class PluginHttpException(PluginHttpFault fault, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the request; the timeout is counted on this helper's TimeProvider.</summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, "The request timed out.");
        }
        catch (HttpRequestException exception)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, "The request failed.", exception);
        }
    }

    /// <summary>Throws unless the answer's request went to the URI's host.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri requested)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null || !string.Equals(final.Host, requested.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.CrossHostRedirect, "The answer came from another host.");
        }
    }

    /// <summary>The body's bytes, read to at most maxBytes within the timeout.</summary>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.TooLarge, "The answer is too large.");
        }

        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[16384];
            int read;
            while ((read = await stream.ReadAsync(chunk, linked.Token)) > 0)
            {
                if (buffer.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge, "The answer is too large.");
                }

                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }
        catch (OperationCanceledException) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, "Reading the answer timed out.");
        }
        catch (IOException exception)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, "Reading the answer failed.", exception);
        }
    }
}
