/*
 * Wraps a short failure code, used as both message and Code.
 */
namespace BrineVel.Core;

internal sealed class PriceCatalogException : Exception
{
    public PriceCatalogException(string code) : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}
