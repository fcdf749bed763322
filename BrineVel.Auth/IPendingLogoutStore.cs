/*
 * Loads, saves and clears a pending logout; Load may return null.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrineVel.Auth;

public interface IPendingLogoutStore
{
	PendingLogout? Load();
	void Save(PendingLogout pending);
	void Clear();
}
