/*
 * Loads, saves and clears account tokens; Load may return null.
 */
namespace BrineVel.Auth;

public interface IAccountTokenStore
{
	AccountTokens? Load();
	void Save(AccountTokens tokens);
	void Clear();
}
