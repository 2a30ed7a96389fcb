/*
 * Runs a firmware upload to a device over the document's main serial port and shows every step as
 * text in the document view. CommAsync loads a key file and a hex file, sends the key file's size,
 * data and a follow-up command, then sends the hex file in 4096-byte objects split into 256-byte
 * frames. Each object ends with a checksum request and an execute request. CommWithNordicRF
 * encodes, sends, reads and checks each framed reply, and the helpers below it are built on it.
 * OwnedIntelHexFiles converts Intel HEX files into temporary binary files and deletes them all on
 * Dispose.
 */
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Models;
using PELRELOR.ViewModel.Properties;
using PELRELOR.ViewModel.ToolWindowViewModel;
using PELRELOR.Infrastructure.Services;
using PELRELOR.Shared;
using PELRELOR.Shared.Services;
using Lantevel;
using Lantevel.Client;
using Refit;
using Serilog;
using System.Buffers.Binary;
using System.ComponentModel.DataAnnotations;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.Common;
using PELRELOR.Contracts.UI;

namespace PELRELOR.ViewModel.DocumentViewModel
{
    public partial class NordicTestVM : SerialPortCommDocumentVM
    {
        /// <summary>
        /// Supplies the key and hex file paths read at the start of CommAsync.
        /// </summary>
        private readonly NordicTestParameters parameters;

        /// <summary>
        /// The toolkit generates a public IsShowCollectionBytes property from this field, with
        /// change notification.
        /// </summary>
        [ObservableProperty]
        private bool isShowCollectionBytes;

        /// <summary>
        /// Marks this overload as the one ActivatorUtilities uses when it builds the view model
        /// through dependency injection.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public NordicTestVM(NordicTestParameters parameters, COMPortVM port, AppData appData, CustomizingVM customizingVM, IDialogService dialogService, IAppAssets appAssets)
            : base(port, appData, customizingVM, null, dialogService, appAssets)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Chains to the constructor above with a null CustomizingVM.
        /// </summary>
        public NordicTestVM(NordicTestParameters parameters, COMPortVM port, AppData appData, IDialogService dialogService, IAppAssets appAssets)
            : this(parameters, port, appData, null, dialogService, appAssets)
        {
        }

        /// <summary>
        /// Each CommWithNordicRF call waits for its reply before the next packet goes out, so the
        /// sequence runs strictly in order on one port.
        /// </summary>
        protected override async Task CommAsync()
        {
            string keyFullPath = parameters.KeyFullPath;
            string hexFullPath = parameters.HexFullPath;
            _ = parameters.HardwareVersion;

            await DisplayDataAsync(GetToDisplayEncodedData(Resource.LoadAppDatFile, keyFullPath));
            await DisplayDataAsync(GetToDisplayEncodedData(Resource.LoadAppHexFile, hexFullPath));
            await DisplayMessageAsync(Environment.NewLine, DataProperty.Received);

            // Both files are read fully into memory. The hex file's bytes are sent as they are,
            // with no conversion step here.
            var datData = await File.ReadAllBytesAsync(keyFullPath);
            var hexData = await File.ReadAllBytesAsync(hexFullPath);

            var datSize = datData.Length.ToByteArray();

            // Two fixed bytes followed by the byte form of the key file's length.
            byte[] datStartPacket = [0x01, 0x01, .. datSize];
            await CommWithNordicRF(datStartPacket, Resource.InitObjectCreate);

            byte[] datDataPacket = [0x08, .. datData];
            // No reply is read for this packet. The 1000 ms pause gives the device time before the
            // next command.
            await CommNoResponseWithNordicRF(datDataPacket, Resource.InitObjectDataSend, 1000);

            byte[] datExecutePacket = [0x04];
            await CommWithNordicRF(datExecutePacket, Resource.InitObjectExecute);

            byte[] prnSet = [0x02, 0x01, 0x00];
            await CommWithNordicRF(prnSet, Resource.SetPRNTo1);

            // Set to false only by a failed checksum or execute step. It decides whether the
            // completion message is shown.
            bool chunkResult = true;
            // The running count of hex bytes sent, across all chunks. It drives the progress line
            // and the offset check.
            var sum = 0;
            // For example, a 10000-byte file gives chunks of 4096, 4096 and 1808 bytes. 1808
            // splits into seven 256-byte frames and one 16-byte frame.
            foreach (var chunk in hexData.Chunk(4096))
            {
                // Data Object Create
                var chunkSize = chunk.Length.ToByteArray();

                // Announces each object with its own length before its frames are sent.
                byte[] microStartPacket = [0x01, 0x02, .. chunkSize];
                await CommWithNordicRF(microStartPacket, Resource.CreateDataObject);

                // 대상에 따라 특정 사이즈를 넘어가는 패킷 처리가 불가능
                foreach (var microChunk in chunk.Chunk(256))
                {
                    string message;
                    message = string.Format(Resource.SendFirmwareChunkData, microChunk.Length);
                    // A failed or empty reply does not end the upload at once. The device's
                    // reported offset decides whether to go on.
                    if (!await CommWithNordicRF([0x08, .. microChunk], message))
                    {
                        await Task.Delay(500);

                        await DisplayDataAsync(GetToDisplayEncodedData(Resource.Conn_NordicNoResponseCheckingCrc));
                        
                        // sum does not yet include this frame, so the offset must cover it. For
                        // example, with sum = 4352 and a 256-byte frame, the offset must be at
                        // least 4608. An unreadable reply gives 0 and stops the upload.
                        if (await GetCurrentOffsetAsync() >= sum + microChunk.Length)
                        {
                            await DisplayDataAsync(GetToDisplayEncodedData(Resource.Conn_NordicDataWrittenNext));
                        }
                        else
                        {
                            await DisplayDataAsync(GetToDisplayEncodedData(Resource.Conn_NordicDataNotReceivedStopping));
                            // Leaves CommAsync without the checksum, execute or completion steps,
                            // and without setting chunkResult.
                            return;
                        }
                    }

                    // Counted only after the frame is confirmed, either by its own reply or by the
                    // offset check.
                    sum += microChunk.Length;
                    await DisplayDataAsync((sum.ToPrefixedHexString(false) + " / " + hexData.Length.ToPrefixedHexString(false) + " " + Environment.NewLine).ToEncodingArray(Encoding.UTF8));
                }

                // Task.Delay(500): 에코(echo)가 울리기 이전에 byte[] command = [0x03] 통신할 경우에 대비
                await Task.Delay(500);

                // Either failure ends the chunk loop, so later chunks are never sent.
                if (!await RequestChecksumAsync())
                {
                    chunkResult = false;
                    break;
                }

                if (!await ExecuteDataObjectAsync())
                {
                    chunkResult = false;
                    break;
                }
            }

            if (chunkResult)
            {
                // 펌웨어 업로드 완료
                await DisplayDataAsync(Resource.FirmwareUpdateComplete.ToEncodingArray(Encoding.UTF8));
            }
        }

        /// <summary>
        /// These overloads append a space and a newline to the message and encode it as UTF-8. The
        /// packet overload fills {0} with the packet length and {1} with its hex text.
        /// </summary>
        private byte[] GetToDisplayEncodedData(string message)
        {
            return (message + " " + Environment.NewLine).ToUTF8Array();
        }

        private byte[] GetToDisplayEncodedData(string message, string data)
        {
            return string.Format(message + " " + Environment.NewLine, data).ToUTF8Array();
        }

        private byte[] GetToDisplayEncodedData(string message, byte[] packet)
        {
            return string.Format(message + " " + Environment.NewLine, packet.Length, HexByteFormatter.Format(packet)).ToUTF8Array();
        }

        /// <summary>
        /// Returns true only when a reply of at least four bytes has 1 at index 3. Only successful
        /// replies are printed.
        /// </summary>
        private async Task<bool> CommWithNordicRF(byte[] packet, string message)
        {
            var slipPacket = packet.SlipEncode().AsOrToArray();
            await DisplayDataAsync((message + Environment.NewLine).ToEncodingArray(Encoding.UTF8));
            await DisplayDataAsync(GetToDisplayEncodedData(Resource.OriginalDataFormat, packet));
            await DisplayDataAsync(GetToDisplayEncodedData(Resource.SlipEncodedDataFormat, slipPacket));
            await DisplayMessageAsync(Resource.SendToNRF, DataProperty.Received);
            await ProcessWriteMessageAsync(new WriteMessage(_mainCOMPort, slipPacket));
            await DisplayMessageAsync(Resource.ResponseFromNRF, DataProperty.Received);
            // If the first read is empty, there is exactly one retry after 200 ms. The second
            // read's result is used whatever it holds.
            var bytes = await SerialPortHelper.ReadWithTimeoutAsync(_mainCOMPort._serialPort, 10);
            if (bytes.Length == 0)
            {
                await Task.Delay(200);
                bytes = await SerialPortHelper.ReadWithTimeoutAsync(_mainCOMPort._serialPort, 10);
            }

            // Shorter replies cannot hold the result code at index 3.
            if (bytes.Length < 4)
            {
                return false;
            }

            // Index 3 is the result code after the frame byte, the 0x60 marker and the opcode; any
            // value other than 1 counts as failure, and such replies are not logged.
            if (bytes[3] != 1)
            {
                return false;
            }

            string bytesStr = HexByteFormatter.Format(bytes);

            await DisplayDataAsync(bytesStr.ToUTF8Array());
            await DisplayMessageAsync(Environment.NewLine, DataProperty.Received);
            await DisplayMessageAsync(Environment.NewLine, DataProperty.Received);

            return true;
        }

        /// <summary>
        /// Logs the packet like CommWithNordicRF but reads nothing back. The caller's pause stands
        /// in for a reply.
        /// </summary>
        private async Task CommNoResponseWithNordicRF(byte[] packet, string message, int sleepms)
        {
            var slipPacket = packet.SlipEncode().AsOrToArray();
            await DisplayDataAsync((message + Environment.NewLine).ToEncodingArray(Encoding.UTF8));
            await DisplayDataAsync(GetToDisplayEncodedData(Resource.OriginalDataFormat, packet));
            await DisplayDataAsync(GetToDisplayEncodedData(Resource.SlipEncodedDataFormat, slipPacket));
            await DisplayMessageAsync(Resource.SendToNRF, DataProperty.Received);
            await ProcessWriteMessageAsync(new WriteMessage(_mainCOMPort, slipPacket));

            await DisplayMessageAsync(string.Format(Resource.NoProtocolResponse, sleepms), DataProperty.Received);
            await Task.Delay(sleepms);

            await DisplayMessageAsync(Environment.NewLine, DataProperty.Received);
            await DisplayMessageAsync(Environment.NewLine, DataProperty.Received);
        }

        /// <summary>
        /// If the one-byte request fails, it waits 200 ms and sends a single 0x04 packet instead.
        /// The result is false only if that packet also fails.
        /// </summary>
        private async Task<bool> RequestChecksumAsync()
        {
            var byteArr = new byte[] { 3 };
            var result = true;
            if (!await CommWithNordicRF(byteArr, Resource.RequestChecksumCalc))
            {
                await Task.Delay(200);
                byteArr = [0x04];
                if (!await CommWithNordicRF(byteArr, Resource.ExecuteDataObject))
                {
                    result = false;
                    await DisplayDataAsync(Resource.ChecksumCalcFailed.ToEncodingArray(Encoding.UTF8));
                }
            }           

            return result;
        }
        /// <summary>
        /// Tries 0x04 twice, 200 ms apart. The failure message is shown only after the second
        /// attempt fails.
        /// </summary>
        private async Task<bool> ExecuteDataObjectAsync()
        {
            var result = true;
            var byteArr = new byte[] { 4 };
            if (!await CommWithNordicRF(byteArr, Resource.ExecuteDataObject))
            {
                await Task.Delay(200);
                byteArr = [0x04];
                if (!await CommWithNordicRF(byteArr, Resource.ExecuteDataObject))
                {
                    result = false;
                    await DisplayDataAsync(Resource.ChunkDataWriteFailed.ToEncodingArray(Encoding.UTF8));
                }
            }

            return result;
        }

        /// <summary>
        /// Sends a single 0x03 packet without logging it and reads one reply with no retry. Every
        /// malformed reply gives 0.
        /// </summary>
        private async Task<int> GetCurrentOffsetAsync()
        {
            byte[] packet = [0x03];
            var slipPacket = packet.SlipEncode().AsOrToArray();
            await ProcessWriteMessageAsync(new WriteMessage(_mainCOMPort, slipPacket));
            var bytes = await SerialPortHelper.ReadWithTimeoutAsync(_mainCOMPort._serialPort, 10);
            if (bytes.Length < 3)
            {
                return 0;
            }

            // The reply is matched from the first 0x60 byte, so a leading frame byte or other
            // noise before it is skipped.
            var info = Array.IndexOf(bytes, (byte)0x60);
            if (info < 0)
            {
                return 0;
            }

            // byte[] {0xC0, 0x60, 0x03, 0x01, ....}

            if (bytes.Length < info + 11)
            {
                // Eleven bytes from the marker cover the marker, two status bytes and two 4-byte
                // fields.
                return 0;
            }

            // The byte after the marker must be 3 and the next must be 1.
            if (bytes[info + 1] != 3 || bytes[info + 2] != 1)
            {
                return 0;
            }

            // BitConverter uses the machine's byte order, so on little-endian hosts the first
            // field is read as little-endian.
            var offset = BitConverter.ToInt32(bytes, info + 3);
            var checksum = BitConverter.ToUInt32(bytes, info + 7);
            return offset;
        }
    }

    /// <summary>
    /// Owns the temporary files it creates. Paths stay registered until a deletion succeeds, so
    /// Dispose can remove leftover files.
    /// </summary>
    internal sealed class OwnedIntelHexFiles : IDisposable
    {
        /// <summary>
        /// Ordinal comparison treats paths that differ only in letter case as separate entries.
        /// </summary>
        private readonly HashSet<string> _paths = new(StringComparer.Ordinal);

        public string Convert(string source, string temporaryDirectory)
        {
            // The GUID's "N" format gives 32 hex digits with no hyphens, so each call gets a
            // distinct file name.
            var destination = Path.Combine(temporaryDirectory, $"pelrelor-hex-{Guid.NewGuid():N}.bin");
            // Registered before conversion, so a partly written file is still tracked if the
            // conversion throws.
            _paths.Add(destination);
            try
            {
                new IntelHex().ConvertHexToBinary(source, destination);
                return destination;
            }
            catch (Exception exception)
            {
                // File.Delete does not throw for a missing file. If deletion fails, the path stays
                // registered, and both exceptions are thrown together.
                try { File.Delete(destination); _paths.Remove(destination); }
                catch (Exception cleanup) { throw new AggregateException(Resource.App_IntelHexConversionCleanupFailed, exception, cleanup); }
                // Rethrows the conversion exception with its original stack trace once cleanup
                // succeeds.
                throw;
            }
        }

        /// <summary>
        /// Tries every path even after a failure and reports all failures in one
        /// AggregateException. Paths that could not be deleted stay in the set, so a later Dispose
        /// tries them again.
        /// </summary>
        public void Dispose()
        {
            var errors = new List<Exception>();
            // Iterates over a copy, because removing entries from the HashSet while enumerating it
            // would throw.
            foreach (var path in _paths.ToArray())
            {
                try { File.Delete(path); _paths.Remove(path); }
                catch (Exception exception) { errors.Add(exception); }
            }
            if (errors.Count > 0) throw new AggregateException(Resource.App_IntelHexCleanupFailed, errors);
        }
    }

}
