using System.Collections;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using BrineVel.Core;

namespace BrineVel.App;

internal sealed record RuntimeLogEntry(
    DateTimeOffset Timestamp,
    Guid SessionId,
    RuntimeLogLevel Level,
    string Module,
    RuntimeLogEvent Event,
    IReadOnlyDictionary<string, object?> Data,
    RuntimeLogException[] Errors);

internal sealed record RuntimeLogException(
    string Type,
    int HResult,
    int? HttpStatus,
    string? Code,
    string[] Stack)
{
    /// <summary>
    /// These transport details are optional init properties and stay null unless the creator sets
    /// them.
    /// </summary>
    public HttpRequestError? HttpRequestError { get; init; }

    public int? NativeErrorCode { get; init; }

    public string[]? CertificateStatusHints { get; init; }
}
