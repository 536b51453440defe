using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using evtaTix.QMSL_NET;
using Xunit;

/// <summary>
/// Runs QCPhone against the QMSL stand-in, with a phone on each port of QMSL_PHONE_PORTS (1 to 19,
/// as the README's command sets it). Each test has a port of its own; port 40 has no phone.
/// </summary>
public class QCPhoneTests : IDisposable
{
    private readonly List<string> messages = new List<string>();
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public QCPhoneTests()
    {
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private QCPhone Phone()
    {
        QCPhone phone = new QCPhone();
        phone.QcPhoneCallback += (sender, e) => messages.Add(e.Message);
        phone.NVOperationCallback += (sender, e) => messages.Add(e.Message);
        return phone;
    }

    private QCPhone Connected(uint port)
    {
        QCPhone phone = Phone();
        Assert.True(phone.ConnectServer("COM" + port));
        return phone;
    }

    private static string Shipped(string name)
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
    }

    /// <summary>
    /// A Windows path in the test's folder whose length is a multiple of 8. Mono lays such a name's
    /// bytes right against the next object, so a name handed over without its zero runs on.
    /// </summary>
    private string WindowsPath(string name)
    {
        string path = folder + "\\" + name;
        return folder + "\\" + new string('_', (8 - path.Length % 8) % 8) + name;
    }

    private static byte[] Head(byte[] data, int count)
    {
        return data.Take(count).ToArray();
    }

    [Fact]
    public void PortListHoldsAnsweringPortsLessIgnoredUpToTheCount()
    {
        ushort[] ports = new ushort[3];
        ushort count = 2;
        Assert.True(Phone().GetAvailablePhonesPortList(ref count, ports, 1, new ushort[] { 1 }));
        Assert.Equal(new ushort[] { 2, 3, 0 }, ports);
        Assert.Equal(2, count);
    }

    [Fact]
    public void ConnectChecksFlushesAndDisconnects()
    {
        QCPhone phone = Phone();
        Assert.True(phone.ConnectServer("COM4", 2));
        Assert.Contains("Phone connected.", messages);
        Assert.True(phone.ConnectServerWithWait("COM4", 100, 2));
        Assert.True(phone.FlushRxBuffer());
        phone.DisConnectServer();
        Assert.False(phone.IsPhoneConnected());
        Assert.Contains("Phone not connected.", messages);
    }

    [Fact]
    public void PortWithoutPhoneFailsAfterItsRetries()
    {
        QCPhone phone = Phone();
        Stopwatch watch = Stopwatch.StartNew();
        Assert.False(phone.ConnectServer("COM40", 2));
        Assert.Equal(2, messages.Count(m => m == "Phone connected,port:COM40 failed."));
        Assert.False(phone.ConnectServerWithWait("COM40", 300, 2));
        Assert.InRange(watch.ElapsedMilliseconds, 2 * 1000 + 2 * (300 + 500), 60000);
        Assert.False(phone.SetFTMMode());
        Assert.Contains("Set FTM mode failed.", messages);
        Assert.False(phone.EFS_SyncWithWait(100));
        Assert.Contains("Error syncing NV", messages);
        Assert.Throws<FormatException>(() => phone.ConnectServer("COMX"));
    }

    [Fact]
    public void LibraryModeIsTaken()
    {
        QCPhone phone = Phone();
        phone.SetLibraryModeQPST();
        phone.SetLibraryModeQMSL();
        Assert.Empty(messages);
    }

    [Fact]
    public void OperatingModeIsRead()
    {
        QCPhone phone = Connected(5);
        ulong mode = 99;
        Assert.True(phone.GetPhoneOperationMode(ref mode));
        Assert.Equal(5ul, mode);
        Assert.Contains("Get operating modeSYS_OPRT_MODE_ONLINE", messages);
        Assert.False(phone.IsFTMMode());
    }

    [Fact]
    public void ModeNamesFollowTheCodes()
    {
        QCPhone phone = new QCPhone();
        Assert.Equal("SYS_OPRT_MODE_PWROFF", phone.ConvertPhoneModeString(0));
        Assert.Equal("SYS_OPRT_MODE_FTM", phone.ConvertPhoneModeString(1));
        Assert.Equal("SYS_OPRT_MODE_ONLINE", phone.ConvertPhoneModeString(5));
        Assert.Equal("SYS_OPRT_MODE_LPM", phone.ConvertPhoneModeString(6));
        Assert.Equal("Unknow phone mode", phone.ConvertPhoneModeString(2));
    }

    [Fact]
    public void OperatingModeIsSwitched()
    {
        QCPhone phone = Connected(6);
        ulong mode = 0;
        Assert.True(phone.SetFTMMode());
        Assert.True(phone.GetPhoneOperationMode(ref mode));
        Assert.Equal(PhoneOperatingMode.SYS_OPRT_MODE_FTM, (PhoneOperatingMode)mode);
        Assert.True(phone.IsFTMMode());
        messages.Clear();
        Assert.True(phone.SetFTMMode());
        Assert.Empty(messages);
        Assert.True(phone.SetOfflineMode());
        Assert.True(phone.GetPhoneOperationMode(ref mode));
        Assert.Equal("Unknow phone mode", phone.ConvertPhoneModeString(mode));
        Assert.True(phone.SetOnlineMode());
        Assert.True(phone.GetPhoneOperationMode(ref mode));
        Assert.Equal(5ul, mode);
    }

    [Fact]
    public void PhoneInDownloadModeStopsAnswering()
    {
        QCPhone phone = Connected(19);
        Assert.True(phone.SwitchToDownloadMode());
        Assert.False(phone.IsPhoneConnected());
        Assert.False(Phone().ConnectServer("COM19"));
    }

    [Fact]
    public void SendSyncExchangesRawRequests()
    {
        QCPhone phone = Connected(7);
        byte[] write = new byte[131];
        write[0] = 0x27;
        write[1] = 10;
        write[3] = 0xAB;
        byte[] response = new byte[512];
        short size = 0;
        Assert.True(phone.SendSync((short)write.Length, write, ref size, response));
        size = 0;
        Assert.True(phone.SendSync(3, new byte[] { 0x26, 10, 0 }, ref size, response));
        Assert.Equal(133, size);
        Assert.Equal(new byte[] { 0x26, 10, 0, 0xAB }, Head(response, 4));
        Assert.Equal(0, response[131]);

        size = 0;
        Assert.True(phone.SendSync(2, new byte[] { 0x99, 0x01 }, ref size, response));
        Assert.Equal(new byte[] { 0x13, 0x99, 0x01 }, Head(response, size));
        size = 10;
        Assert.False(phone.SendSync(3, new byte[] { 0x26, 10, 0 }, ref size, response));
        size = 0;
        Assert.False(phone.SendSync(4, new byte[] { 0x99, 1, 2, 3 }, ref size, new byte[4]));
        Assert.Contains("Send sync failed.", messages);
    }

    [Fact]
    public void SecurityCodeIsChecked()
    {
        QCPhone phone = Connected(12);
        Assert.True(phone.SendSPC(Encoding.Default.GetBytes("000000")));
        Assert.False(phone.SendSPC(Encoding.Default.GetBytes("123456")));
        Assert.Contains("Failed to set SPC.  Error Code = 0", messages);
    }

    [Fact]
    public void NVItemIsWrittenAndReadBack()
    {
        QCPhone phone = Connected(8);
        byte[] read = null;
        Assert.True(phone.NVWriteItem(550, new byte[] { 0x08, 0x1A, 0x32 }));
        Assert.True(phone.NVReadItem(550, ref read));
        Assert.Equal(new byte[] { 0x08, 0x1A, 0x32 }.Concat(new byte[125]), read);
    }

    [Fact]
    public void NVCallsRefuseWhatTheyDoNotHold()
    {
        QCPhone phone = Connected(9);
        byte[] read = null;
        Assert.False(phone.NVReadItem(551, ref read));
        Assert.False(phone.NVReadItemEx(551, 1, ref read));
        Assert.Equal(2, messages.Count(m => m == "Get NV Item value Failed, NV not actived."));
        Assert.False(phone.NVReadItem(20000, ref read));
        Assert.False(phone.NVWriteItem(20000, new byte[1]));
        Assert.Equal(2, messages.Count(m => m == "NV item is bigger than 20000"));
        Assert.False(phone.NVReadEFSItem(19999, folder + "/item.efs"));
        Assert.False(phone.NVWriteEFSItem(19999, folder + "/item.efs"));
        Assert.Equal(2, messages.Count(m => m == "NV item is smaller than 20000"));
        Assert.False(phone.NVReadEFSItem(20101, folder + "/item.efs"));
        Assert.Contains("Read efs NV Item Failed.", messages);
    }

    [Fact]
    public void NVItemPerSubscriptionIsKeptApart()
    {
        QCPhone phone = Connected(10);
        byte[] read = null;
        Assert.True(phone.NVWriteItemEx(550, 0, new byte[] { 1, 2 }));
        Assert.True(phone.NVWriteItemEx(550, 1, new byte[] { 3, 4 }));
        Assert.True(phone.NVReadItemEx(550, 1, ref read));
        Assert.Equal(new byte[] { 3, 4 }.Concat(new byte[126]), read);
        Assert.True(phone.NVReadItem(550, ref read));
        Assert.Equal(new byte[] { 1, 2, 0 }, Head(read, 3));
    }

    [Fact]
    public void FilesystemItemIsWrittenFromAFileAndReadBack()
    {
        QCPhone phone = Connected(11);
        File.WriteAllBytes(folder + "/in.bin", new byte[] { 5, 6, 7 });
        Assert.True(phone.NVWriteEFSItem(20100, folder + "/in.bin"));
        Assert.True(phone.NVReadEFSItem(20100, folder + "/out.bin"));
        Assert.Equal(new byte[] { 5, 6, 7 }, File.ReadAllBytes(folder + "/out.bin"));
    }

    [Fact]
    public void FilesystemIsSynced()
    {
        Assert.True(Connected(13).EFS_SyncWithWait(1000));
        Assert.Contains("syncing NV OK", messages);
    }

    [Fact]
    public void NVBackupFileIsRestored()
    {
        QCPhone phone = Connected(14);
        byte[] read = null;
        File.WriteAllText(folder + "/filter.xml", "<NvFilter><NV>10,550</NV><NV>20100</NV></NvFilter>");
        File.WriteAllBytes(folder + "/item.bin", new byte[] { 9 });
        phone.NVWriteItem(10, new byte[] { 1 });
        phone.NVWriteItemEx(550, 0, new byte[] { 2 });
        phone.NVWriteItemEx(550, 1, new byte[] { 3 });
        phone.NVWriteEFSItem(20100, folder + "/item.bin");
        Assert.True(phone.NVBackupToFile(folder + "/filter.xml", folder + "/nv.bin", folder));

        File.WriteAllBytes(folder + "/item.bin", new byte[] { 0x19 });
        phone.NVWriteEFSItem(20100, folder + "/item.bin");
        phone.NVWriteItem(10, new byte[] { 0x11 });
        phone.NVWriteItemEx(550, 0, new byte[] { 0x12 });
        phone.NVWriteItemEx(550, 1, new byte[] { 0x13 });
        Assert.True(phone.NVRestoreFromFile(folder + "/nv.bin", folder));

        Assert.True(phone.NVReadItem(10, ref read));
        Assert.Equal(1, read[0]);
        Assert.True(phone.NVReadItemEx(550, 0, ref read));
        Assert.Equal(2, read[0]);
        Assert.True(phone.NVReadItemEx(550, 1, ref read));
        Assert.Equal(3, read[0]);
        Assert.True(phone.NVReadEFSItem(20100, folder + "/out.bin"));
        Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(folder + "/out.bin"));

        Assert.False(phone.NVBackupToFile(folder + "/missing.xml", folder + "/nv2.bin", folder));
        Assert.Contains("Load NV Filter failed.", messages);
        byte[] backup = File.ReadAllBytes(folder + "/nv.bin");
        File.WriteAllBytes(folder + "/cut.bin", Head(backup, backup.Length - 1));
        Assert.False(phone.NVRestoreFromFile(folder + "/cut.bin", folder));
        Assert.False(phone.NVRestoreFromFile(folder + "/missing.bin", folder));
        Assert.False(File.Exists(folder + "/missing.bin"));
    }

    [Fact]
    public void NVBackupToXMLIsRestoredWithinTheFilter()
    {
        QCPhone phone = Connected(15);
        string source = folder + "/nv.xml";
        byte[] read = null;
        phone.NVWriteItem(550, new byte[] { 0x35, 0x50, 0xFF });
        phone.NVWriteItem(10, new byte[] { 1 });
        Assert.True(phone.BackupNVToXML(Shipped("NvDefinition.xml"), Shipped("NvFilter.xml"), source));
        string xml = File.ReadAllText(source);
        Assert.Contains("id=\"550\"", xml);
        Assert.DoesNotContain("id=\"10\"", xml);

        phone.NVWriteItem(550, new byte[] { 0 });
        phone.NVWriteItem(10, new byte[] { 2 });
        Assert.True(phone.RestoreNVFromXML(Shipped("NvDefinition.xml"), Shipped("NvFilter.xml"), source));
        Assert.True(phone.NVReadItem(550, ref read));
        Assert.Equal(new byte[] { 0x35, 0x50, 0xFF, 0 }, Head(read, 4));
        Assert.True(phone.NVReadItem(10, ref read));
        Assert.Equal(2, read[0]);
    }

    [Fact]
    public void NVDefinitionThatIsMissingOrMalformedFails()
    {
        QCPhone phone = Connected(16);
        Assert.False(phone.LoadNVDefinitionFile(folder + "/missing.xml"));
        Assert.Contains("File not exists: " + folder + "/missing.xml", messages);
        File.WriteAllText(folder + "/bad.xml", "<NvDefinition><NvItem id=\"x\" /></NvDefinition>");
        Assert.False(phone.BackupNVToXML(folder + "/bad.xml", Shipped("NvFilter.xml"), folder + "/nv.xml"));
        Assert.Equal("Failed LoadNVDefinitionFile: QMSL_NV_RESULT_XML_ERROR", phone.GetNVOperationErrorMsg());
    }

    [Fact]
    public void QCNBackupIsRestored()
    {
        QCPhone phone = Connected(17);
        string qcn = WindowsPath("backup.qcn");
        byte[] read = null;
        phone.NVWriteItem(550, new byte[] { 0x55 });
        Assert.True(phone.BackupQCN(qcn, "COM17"));
        Assert.True(phone.ConnectServer("COM17"));
        phone.NVWriteItem(550, new byte[] { 0x66 });
        Assert.True(phone.RestoreQCN(qcn, "COM17"));
        Assert.Empty(Process.GetProcessesByName("QPSTServer"));

        Assert.True(phone.ConnectServer("COM17"));
        Assert.True(phone.NVReadItem(550, ref read));
        Assert.Equal(0x55, read[0]);
        Assert.False(phone.RestoreQCN(qcn + ".missing", "COM17"));
    }

    [Fact]
    public void EFSImageIsRestored()
    {
        QCPhone phone = Connected(18);
        string image = WindowsPath("efs.mbn");
        File.WriteAllBytes(folder + "/a.bin", new byte[] { 1 });
        File.WriteAllBytes(folder + "/b.bin", new byte[] { 2 });
        Assert.True(phone.NVWriteEFSItem(20100, folder + "/a.bin"));
        Assert.False(phone.BackupEFS(folder + "\\efs.bin", "COM18"));
        Assert.True(phone.BackupEFS(image, "COM18"));
        Assert.InRange(new FileInfo(image).Length, 100000, long.MaxValue);

        Assert.True(phone.ConnectServer("COM18"));
        phone.NVWriteEFSItem(20100, folder + "/b.bin");
        phone.NVWriteEFSItem(20101, folder + "/b.bin");
        Assert.False(phone.RestoreEFS(folder + "\\missing.mbn"));
        Assert.True(phone.RestoreEFS(image));
        Assert.True(phone.NVReadEFSItem(20100, folder + "/c.bin"));
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(folder + "/c.bin"));
        Assert.False(phone.NVReadEFSItem(20101, folder + "/d.bin"));
    }
}
