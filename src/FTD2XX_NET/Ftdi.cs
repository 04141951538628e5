/*
 * Wraps the native ftd2xx library through P/Invoke. The static GetNumberOfDevices enumerates
 * adapters, OpenByIndex stores the driver handle that every instance method then passes to the
 * driver, and Close releases it. Each driver status goes through Check, which turns anything but
 * FT_OK into an exception naming the failing function. Callers open first and then configure the
 * device (reset, bit mode, timeouts, purge) before exchanging bytes with Write and Read.
 */
using System;
using System.Runtime.InteropServices;

namespace Dravonix.FTD2XX_NET
{
    /// <summary>
    /// Обёртка драйвера FTDI D2XX (ftd2xx). Каждый метод бросает исключение,
    /// если драйвер вернул статус, отличный от FT_OK.
    /// </summary>
    public class Ftdi
    {
        private const string Library = "ftd2xx";
        private const uint FT_OK = 0;

        /// <summary>
        /// Zero means no device is open, and IsOpen reads only this field.
        /// </summary>
        private IntPtr _Handle = IntPtr.Zero;
        public bool IsOpen => _Handle != IntPtr.Zero;

        public enum FT_BIT_MODES : byte
        {
            FT_BIT_MODE_RESET = 0x00,
            FT_BIT_MODE_MPSSE = 0x02
        }

        [Flags]
        public enum FT_PURGE
        {
            /// <summary>
            /// These flags combine, so FT_PURGE_RX | FT_PURGE_TX (3) clears both queues in one
            /// FT_Purge call.
            /// </summary>
            FT_PURGE_RX = 1,
            FT_PURGE_TX = 2
        }

        #region Driver

        [DllImport(Library)] private static extern uint FT_CreateDeviceInfoList(out uint numDevs);
        [DllImport(Library)] private static extern uint FT_Open(int index, out IntPtr handle);
        [DllImport(Library)] private static extern uint FT_Close(IntPtr handle);
        [DllImport(Library)] private static extern uint FT_ResetDevice(IntPtr handle);
        [DllImport(Library)] private static extern uint FT_SetBitMode(IntPtr handle, byte mask, byte mode);
        [DllImport(Library)] private static extern uint FT_SetTimeouts(IntPtr handle, uint readTimeout, uint writeTimeout);
        [DllImport(Library)] private static extern uint FT_Purge(IntPtr handle, uint mask);
        [DllImport(Library)] private static extern uint FT_Write(IntPtr handle, byte[] buffer, uint bytesToWrite, out uint bytesWritten);
        [DllImport(Library)] private static extern uint FT_GetQueueStatus(IntPtr handle, out uint rxBytes);
        [DllImport(Library)] private static extern uint FT_Read(IntPtr handle, byte[] buffer, uint bytesToRead, out uint bytesReturned);

        /// <summary>
        /// The message carries the function name and the raw status, so a failing FT_Open with
        /// status 2 reads "FT_Open: статус FTDI 2".
        /// </summary>
        private static void Check(uint status, string function)
        {
            if (status != FT_OK) throw new Exception($"{function}: статус FTDI {status}");
        }

        #endregion

        public static int GetNumberOfDevices()
        {
            // The driver's unsigned count is cast to int for callers.
            Check(FT_CreateDeviceInfoList(out uint numDevs), nameof(FT_CreateDeviceInfoList));
            return (int)numDevs;
        }

        public void OpenByIndex(int index)
        {
            Check(FT_Open(index, out _Handle), nameof(FT_Open));
        }

        public void Close()
        {
            // If the driver reports a failure, Check throws before the handle is reset, so IsOpen
            // stays true.
            Check(FT_Close(_Handle), nameof(FT_Close));
            _Handle = IntPtr.Zero;
        }

        public void ResetDevice() => Check(FT_ResetDevice(_Handle), nameof(FT_ResetDevice));

        public void SetBitMode(byte mask, FT_BIT_MODES mode) => Check(FT_SetBitMode(_Handle, mask, (byte)mode), nameof(FT_SetBitMode));

        public void SetTimeouts(uint readTimeout, uint writeTimeout) => Check(FT_SetTimeouts(_Handle, readTimeout, writeTimeout), nameof(FT_SetTimeouts));

        public void Purge(FT_PURGE mask) => Check(FT_Purge(_Handle, (uint)mask), nameof(FT_Purge));

        /// <summary>
        /// Only the first length bytes of data are sent, and the byte count the driver reports as
        /// written is discarded.
        /// </summary>
        public void Write(byte[] data, int length) => Check(FT_Write(_Handle, data, (uint)length, out _), nameof(FT_Write));

        public uint GetRxBytesAvailable()
        {
            Check(FT_GetQueueStatus(_Handle, out uint rxBytes), nameof(FT_GetQueueStatus));
            return rxBytes;
        }

        /// <summary>
        /// Возвращает столько байт, сколько драйвер действительно прочитал.
        /// </summary>
        public byte[] Read(int count)
        {
            // The driver may fill fewer than count bytes, so the array is shrunk afterwards:
            // Read(5) with 3 bytes returned yields a 3-element array, and 0 returned yields an
            // empty one.
            byte[] buffer = new byte[count];
            Check(FT_Read(_Handle, buffer, (uint)count, out uint bytesReturned), nameof(FT_Read));
            Array.Resize(ref buffer, (int)bytesReturned);
            return buffer;
        }
    }
}
