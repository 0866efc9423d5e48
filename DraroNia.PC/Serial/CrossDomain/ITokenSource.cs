/*
 * Defines cancellation checking as an interface, implemented by CrossDomainCancellable.
 */
namespace DraroNia.PC.Serial.CrossDomain
{
    public interface ITokenSource
    {
        void ThrowIfCancellationRequested();
    }
}
