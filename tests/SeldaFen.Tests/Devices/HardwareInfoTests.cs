/*
 * Checks the hardware info form end to end against the simulated board and a Python update server.
 * It seeds a temporary firmware folder with an encrypted newer image and waits for the server to
 * report SERVE. It then opens the form and waits for the online label. Finally it checks the board
 * and SD details and that the server firmware is offered as an update.
 */
using System.Windows.Forms;
using SeldaFen.App.Forms;
using SeldaFen.App.Services.Usb;

namespace SeldaFen.Tests.Devices;

/// <summary>frmHardwareInfo với mạch mô phỏng và máy chủ cập nhật thay thế.</summary>
[Collection("SimBoard")]
public class HardwareInfoTests
{
    [Fact]
    public void HardwareInfo_ShowsBoardAndSd_AndOffersNewerServerFirmware()
    {
        DeviceKit.Plug();
        string root = Path.Combine(Path.GetTempPath(), $"seldafen-ota-{Guid.NewGuid():N}");
        // The path firmware/MQ-MINI3/1.6.2.bin matches the board's hardware code and the version
        // the form must offer as "V1.6 + 2".
        Directory.CreateDirectory(Path.Combine(root, "firmware", "MQ-MINI3"));
        File.WriteAllBytes(Path.Combine(root, "firmware", "MQ-MINI3", "1.6.2.bin"),
            FirmwareUpdateTests.Encrypt(FirmwareUpdateTests.PlainApp("MQ-MINI3")));
        using var server = new DeviceKit.Py("update-server/update_server.py", $"--root \"{root}\" --port {DeviceKit.OtaPort} --seconds 60");
        Assert.True(server.WaitFor("SERVE", 10000), server.Output);

        using var form = new frmHardwareInfo(new SeldaFenUsbLink());
        form.Show();
        Control C(string name) => form.Controls[name];
        // The online label becoming visible marks the end of the server check; on timeout the info
        // text and the server log go into the failure message.
        Assert.True(DeviceKit.Until(() => C("_lblOnline").Visible, 10000), C("_info").Text + server.Output);

        string info = C("_info").Text;
        foreach (var part in new[] { "SeldaFen Mini", "Chương trình chính", "V1.4 + 435", "18/05/2024", "MQ-MINI3", "8 MB" })
            Assert.True(info.Contains(part), info);
        Assert.StartsWith("Có firmware mới: V1.6 + 2", C("_lblOnline").Text);
        Assert.True(C("_btnToggleSd").Visible && C("_btnUpdate").Visible);
        ((Button)C("_btnToggleSd")).PerformClick();
        Assert.True(C("_grpSd").Visible);
        Assert.True(C("_grpSd").Controls[0].Text.Contains("SanDisk"));
        form.Close();
    }
}
