/*
 * Reads whatever a serial port has ready: one read that waits for data, then further reads while
 * bytes remain buffered.
 */
using System.IO.Ports;

namespace PELRELOR.ViewModel;

public static class SerialPortHelper
{
    public static async Task<byte[]> ReadWithTimeoutAsync(this SerialPort port, int breakFrame)
    {
        var buffer = new byte[2000];
        var accumulatedData = new List<byte>();
        
        int bytesRead = 0;

        try
        {
            // An IOException on the first read yields an empty array. On a later read it stops the
            // loop and returns the bytes gathered so far.
            bytesRead = await port.BaseStream.ReadAsync(buffer, 0, buffer.Length);
        }
        catch (IOException)
        {
            return accumulatedData.ToArray();
        }
        if (bytesRead > 0)
            accumulatedData.AddRange(new ArraySegment<byte>(buffer, 0, bytesRead));

        while (bytesRead > 0 && port.BytesToRead > 0)
        {
            try
            {
                bytesRead = await port.BaseStream.ReadAsync(buffer, 0, buffer.Length);
            }
            catch (IOException)
            {
                break;
            }
            if (bytesRead > 0)
                accumulatedData.AddRange(new ArraySegment<byte>(buffer, 0, bytesRead));

        }

        return accumulatedData.ToArray();
    }
}
