/*
 * Keychain item operations by service and account that return integer status codes, plus the
 * running code's signature.
 */
namespace PELRELOR.Platform.Desktop.Keychain;

internal interface IKeychainItems
{
    bool DisablesInteraction { get; }

    int Read(string service, string account, out byte[]? data);

    int Add(string service, string account, string label, byte[] data);

    int Update(string service, string account, byte[] data);

    int Delete(string service, string account);

    string Describe(int status);

    CodeSignature? CurrentSigner();
}
