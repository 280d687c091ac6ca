// Stands in for the Hostpanel plug-in SDK: the calls the panel routes to a plug-in, and its replies.
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>One incoming call; Host is what the panel offers the plug-in while it handles the call.</summary>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Headers,
    ReadOnlyMemory<byte> Body,
    object? Host = null);

public sealed class PluginReply
{
    private PluginReply(int status, byte[] body, string contentType)
    {
        Status = status;
        Body = body;
        ContentType = contentType;
    }

    public int Status { get; }

    public byte[] Body { get; }

    public string ContentType { get; }

    public static PluginReply Problem(int status, string code) =>
        new(status, JsonSerializer.SerializeToUtf8Bytes(new { status, code }), "application/problem+json");

    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);

    public override string ToString() => $"{Status} {Encoding.UTF8.GetString(Body)}";
}

public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}
