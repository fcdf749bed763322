/*
 * Enumerates product session states and the phases an account request can be in.
 */
namespace BrineVel.Auth;

public enum ProductSessionState { SignedOut, Restoring, Authenticated, NoModelEntitlement, EntitlementExpired, DeviceRevoked, OfflineAuthenticationRequired, LicenseExpired, ConfigurationError }

public enum ProductAccountRequestPhase { Other, Login, Refresh, Profile, DeviceKey, ModelCurrent, ModelTicket, ModelDownload, ModelLicense }
