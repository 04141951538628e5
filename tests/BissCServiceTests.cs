/*
 * Exercises the FTDI wrapper and FtdiBissCService against the native library. Before each step,
 * environment variables set through libc control the device count, the frame bytes a read returns
 * and MPSSE support. The tests cover enumeration, a connect-read-disconnect cycle, and failures
 * that must come back as false or an error flag rather than an exception.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Dravonix;
using Dravonix.FTD2XX_NET;
using Xunit;

// The tests share what the driver's stand-in reads from the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BissCServiceTests
{
    // Environment.SetEnvironmentVariable does not reach the native getenv on Linux.
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Overwrite flag 1 replaces the values an earlier test left behind, so each test starts from
    /// its own device count, frame and MPSSE setting.
    /// </summary>
    private static void Stand(string devices, string frame)
    {
        setenv("FTD2XX_STUB_DEVICES", devices, 1);
        setenv("FTD2XX_STUB_FRAME", frame, 1);
        setenv("FTD2XX_STUB_MPSSE", "1", 1);
    }

    [Fact]
    public void Enumeration_GivesTheDriversDeviceCount()
    {
        Stand("2", "");
        Assert.Equal(2, Ftdi.GetNumberOfDevices());
    }

    [Fact]
    public async Task ConnectReadDisconnect()
    {
        Stand("1", "00 00 00 01 02");
        var service = new FtdiBissCService();
        Assert.True(await service.ConnectAsync(0));

        var data = await service.ReadEncoderAsync();
        Assert.False(data.HasError);
        // These expected values pin down how the service decodes the given frame bytes, so any
        // change to the decoding shows up here.
        Assert.Equal(0x81UL, data.RawData);

        setenv("FTD2XX_STUB_FRAME", "FF FF FF FF FF", 1);
        Assert.Equal(0x1FFFFFFFFFUL, (await service.ReadEncoderAsync()).RawData);

        service.Disconnect();
        // After Disconnect, a read returns null instead of throwing.
        Assert.Null(await service.ReadEncoderAsync());
    }

    [Fact]
    public async Task Errors_NoSuchDeviceAndShortFrame()
    {
        Stand("1", "01 02");
        var service = new FtdiBissCService();
        // Index 1 with only one device reported makes the connect fail, and the failure comes back
        // as false.
        Assert.False(await service.ConnectAsync(1));

        // An adapter without MPSSE fails the setup after the open; the device must be closed again.
        setenv("FTD2XX_STUB_MPSSE", "0", 1);
        Assert.False(await service.ConnectAsync(0));
        setenv("FTD2XX_STUB_MPSSE", "1", 1);
        Assert.True(await service.ConnectAsync(0));
        var data = await service.ReadEncoderAsync();
        Assert.True(data.HasError);
        // The two-byte frame is too short, so the result carries the error flag and RawData stays
        // at zero.
        Assert.Equal(0UL, data.RawData);
        service.Disconnect();
    }
}
