using System;
using System.Threading.Tasks;
using Dravonix.FTD2XX_NET;

namespace Dravonix
{
    /// <summary>
    /// Сервис для работы с энкодером по протоколу BiSS-C через FTDI
    /// </summary>
    public class FtdiBissCService : IBissCService
    {
        /// <summary>
        /// This service only owns the one handle and closes it in Disconnect or when ConnectAsync
        /// fails.
        /// </summary>
        private readonly Ftdi Ftdi;
        private bool isConnected;

        public FtdiBissCService()
        {
            Ftdi = new Ftdi();
            isConnected = false;
        }

        #region IBissCService Implementation

        public async Task<bool> ConnectAsync(int deviceIndex)
        {
            try
            {
                // Открываем устройство
                Ftdi.OpenByIndex(deviceIndex);
                // Сброс устройства
                Ftdi.ResetDevice();
                // Сброс режима
                Ftdi.SetBitMode(0x00, Ftdi.FT_BIT_MODES.FT_BIT_MODE_RESET);
                // Установка режима MPSSE
                Ftdi.SetBitMode(0x00, Ftdi.FT_BIT_MODES.FT_BIT_MODE_MPSSE);
                // Установка таймаутов
                Ftdi.SetTimeouts(5000, 5000);
                // Очистка буферов
                Ftdi.Purge(Ftdi.FT_PURGE.FT_PURGE_RX | Ftdi.FT_PURGE.FT_PURGE_TX);
                // Пауза
                await Task.Delay(50);
                // Команды конфигурации
                byte[] bytConfiguration = new byte[] { 
                    0x86, 0x3B, 0x00, 0x80, 0x00, 0x0B,
                    0x82, 0x00, 0x00 };

                // isConnected becomes true only after every setup call and this write have
                // returned without throwing. Any failure leaves it false, closes the device if it
                // was opened and makes ConnectAsync return false.
                Ftdi.Write(bytConfiguration, bytConfiguration.Length);
                isConnected = true;
            }
            catch (Exception ex)
            {
                if (Ftdi.IsOpen) Ftdi.Close();
                isConnected = false;
            }
            return isConnected;
        }

        /// <summary>
        /// Disconnect does nothing unless ConnectAsync succeeded. A failed connect has already
        /// closed the device.
        /// </summary>
        public void Disconnect()
        {
            if (isConnected)
            {
                // Возвращаем в нормальный режим
                Ftdi.SetBitMode(0x00, Ftdi.FT_BIT_MODES.FT_BIT_MODE_RESET);
                Ftdi.Close();
                isConnected = false;
            }
        }

        /// <summary>
        /// Returns null when not connected. Otherwise it always returns an object. On a timeout,
        /// short read or any other exception, RawData keeps its default value and HasError is set.
        /// </summary>
        public async Task<EncoderData> ReadEncoderAsync()
        {
            if (!isConnected) return null;

            EncoderData encoderData = new EncoderData();
            try
            {
                // Both buffers are cleared first so that bytes left from an earlier request are
                // not read as this reply.
                Ftdi.Purge(Ftdi.FT_PURGE.FT_PURGE_RX | Ftdi.FT_PURGE.FT_PURGE_TX);
                // get encoder data
                byte[] bytDataRequest = new byte[] { 0x20, 0x04, 0x00, 0x87 };
                Ftdi.Write(bytDataRequest, bytDataRequest.Length);

                // Чтение данных с таймаутом
                int bytesToRead = 0;
                int timeoutCounter = 0;
                const int maxTimeout = 100;
                // The loop polls at most 100 times with a 1 ms delay each time, so the wait is
                // about 100 ms or more because of timer resolution. It stops as soon as 5 bytes
                // are available.
                while (bytesToRead < 5 && timeoutCounter < maxTimeout)
                {
                    await Task.Delay(1);
                    timeoutCounter++;
                    bytesToRead = (int)Ftdi.GetRxBytesAvailable();
                }
                if (bytesToRead < 5) throw new Exception($"Таймаут: получено только {bytesToRead} байт из 5");

                byte[] inputData = Ftdi.Read(bytesToRead);
                if (inputData.Length < 5) throw new Exception($"Ошибка чтения данных: получено {inputData.Length} байт");

                // If more than 5 bytes arrived, the extra bytes are dropped and only the first 5
                // are decoded.
                Array.Resize(ref inputData, 5);
                // Packs the 5 bytes big-endian into a 40-bit value. For example, bytes 00 00 00 01
                // 02 give 0x0102.
                ulong EncoderDataRaw = (((ulong)inputData[0]) << 32) | (((ulong)inputData[1]) << 24) | (((ulong)inputData[2]) << 16) | (((ulong)inputData[3]) << 8) | inputData[4];
                // Keeps the low 38 bits, then drops the lowest one. For example, 0x0102 &
                // 0x3FFFFFFFFF is 0x0102, and shifted right by 1 it becomes 0x81.
                EncoderDataRaw = (EncoderDataRaw & 0x3FFFFFFFFF) >> 1;

                encoderData.RawData = EncoderDataRaw;
            }
            catch (Exception ex)
            {
                encoderData.HasError = true;
            }

            return encoderData;
        }

        #endregion
    }
}
