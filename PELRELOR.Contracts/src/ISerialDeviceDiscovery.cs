/*
 * Contract for asynchronously fetching serial device information as a dictionary keyed by string.
 */
namespace PELRELOR.Contracts;

public interface ISerialDeviceDiscovery
{
    Task<IReadOnlyDictionary<string, SerialDeviceInfo>> GetDeviceInfoAsync(
        CancellationToken cancellationToken = default);
}
