namespace BrineVel.Auth;

/// <summary>
/// Request lifecycle marker for logs: the phase reached and the HTTP status.
/// </summary>
public sealed record ProductAccountRequestDiagnostic(
    ProductAccountRequestPhase Phase,
    int HttpStatus);
