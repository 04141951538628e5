using System.Threading.Tasks;

namespace Dravonix
{
    /// <summary>
    /// Сервис чтения энкодера по протоколу BiSS-C
    /// </summary>
    public interface IBissCService
    {
        Task<bool> ConnectAsync(int deviceIndex);
        void Disconnect();
        Task<EncoderData> ReadEncoderAsync();
    }
}
