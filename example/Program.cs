using System;
using System.IO;
using evtaTix.QMSL_NET;

/// <summary>
/// A short tour of QCPhone on one port: mono Example.exe COM3
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : "COM3";
        QCPhone phone = new QCPhone();
        phone.QcPhoneCallback += (sender, e) => Console.WriteLine(e.Message);
        phone.NVOperationCallback += (sender, e) => Console.WriteLine("NV: " + e.Message);

        ushort[] ports = new ushort[8];
        ushort found = (ushort)ports.Length;
        phone.GetAvailablePhonesPortList(ref found, ports, 0, new ushort[0]);
        Console.WriteLine("Ports with a phone: " + string.Join(" ", new ArraySegment<ushort>(ports, 0, found)));

        if (!phone.ConnectServer(port))
            return 1;

        ulong mode = 0;
        phone.GetPhoneOperationMode(ref mode);
        phone.SetFTMMode();
        phone.GetPhoneOperationMode(ref mode);

        byte[] value = null;
        phone.NVWriteItem(550, new byte[] { 0x08, 0x3A, 0x55, 0x10 });
        if (phone.NVReadItem(550, ref value))
            Console.WriteLine("NV item 550 reads " + BitConverter.ToString(value, 0, 4));

        string folder = Path.Combine(Path.GetTempPath(), "QCPhoneExample");
        string backup = Path.Combine(folder, "nv.bin");
        Directory.CreateDirectory(folder);
        string filter = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NvFilter.xml");
        Console.WriteLine("NV backup to file: " + phone.NVBackupToFile(filter, backup, folder));
        Console.WriteLine("NV restore from file: " + phone.NVRestoreFromFile(backup, folder));

        phone.SetOnlineMode();
        phone.DisConnectServer();
        return 0;
    }
}
