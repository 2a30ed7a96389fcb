/*
 * Contract for reversibly transforming byte arrays under a named scheme, where Unprotect takes the
 * output of Protect.
 */
namespace PELRELOR.Contracts;

public interface ISavedSecretProtector
{
    string Scheme { get; }
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedData);
}
