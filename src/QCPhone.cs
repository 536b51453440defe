using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;


namespace evtaTix.QMSL_NET 
{
    

    /// <summary>
    /// Wraps one diagnostic-port connection to a phone through the QMSL library. It switches
    /// operating modes, reads and writes settings items, and backs up and restores settings,
    /// calibration and filesystem data. Every outcome is also reported as a text message through
    /// QcPhoneCallback or NVOperationCallback, so callers see progress without polling.
    /// </summary>
    public class QCPhone
    {
        #region import qmsl dll
        /// <summary>
        /// Every import below binds to this file name, so the DLL must be loadable from the process
        /// search path or the first call throws DllNotFoundException. The catch blocks in the
        /// public methods turn that exception into a callback message.
        /// </summary>
        private const string qmslDllName = "QMSL_MSVC10R.dll";
        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_GetPhoneOperatingMode(IntPtr hResourceContext, ref UInt64 piPhoneMode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_IsFTM_Mode(IntPtr hResourceContext, byte[] isFTMMode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_DIAG_CONTROL_F(IntPtr hResourceContext, Int32 mode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_DIAG_DLOAD_F(IntPtr hResourceContext);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_SendSync(IntPtr hResourceContext, Int16 requestSize, byte[] requestBytes, ref Int16 responseSize, byte[] responseBytes, UInt64 timeout);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void QLIB_SetLibraryMode(byte useQPST);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool QLIB_DownloadQcnFile(IntPtr hResourceContext, byte[] sFileName, byte[] sSPC);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool QLIB_DownloadQcnFile_V2(IntPtr hResourceContext, byte[] sFileName, byte[] sSPC);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool QLIB_UploadQcnFile(IntPtr hResourceContext, byte[] sFileName, byte[] sSPC, bool bAutoRestore, bool bSkipReset, bool bAllowEsnMismatch, bool bIgnorePhoneModel);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool QLIB_UploadQcnFile_V2(IntPtr hResourceContext, byte[] sFileName, byte[] sSPC, bool bAllowEsnMismatch);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool QLIB_DownloadCEFS_File(IntPtr hResourceContext,  byte[] sLocalFile);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool QLIB_BackupCEFS_Legacy(IntPtr hResourceContext,  byte[] sFileName);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool QLIB_UploadCEFS_File(IntPtr hResourceContext, byte[] sFileName, byte[] sPartitionFileName);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QLIB_ConnectServer(UInt32 comPort);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QLIB_ConnectServerWithWait(UInt32 comPort, UInt64 wait_ms);


        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_GetComPortNumber(IntPtr hResourceContext, UInt16[] physicalPort);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_IsPhoneConnected(IntPtr hResourceContext);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_FlushRxBuffer(IntPtr hResourceContext);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void QLIB_DisconnectServer(IntPtr hResourceContext);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void QLIB_DisconnectAllServers();


        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_GetAvailablePhonesPortList(ref UInt16 iNumPorts, UInt16[] pPortList, UInt16 iNumIgnorePorts, UInt16[] pIgnorePortList);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_LoadNVDefinitionFile(IntPtr hResourceContext,  string sNV_Def_XML_Path, ref int piNumNVDefLoaded, ref int piResultCode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_LoadNVDataTypeDictinary(IntPtr hResourceContext, string sNV_Def_XML_Path, ref int piNumNVDefLoaded, ref int piResultCode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_LoadReadFilter(IntPtr hResourceContext, string sNV_Filter_XML_Path, ref int piResultCode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_LoadNVsFromMobile(IntPtr hResourceContext, ref int iNumOfNVItemValuesLoaded, ref int piResultCode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_WriteNVsToSource(IntPtr hResourceContext, string sNV_Filter_XML_Path, ref int piResultCode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_LoadWriteFilter(IntPtr hResourceContext, string sNV_Filter_XML_Path, ref int piResultCode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_LoadNVsFromSource(IntPtr hResourceContext, string nvSourcePath, ref int iNumOfNVItemValuesLoaded, ref int piResultCode);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_WriteNVsToMobile(IntPtr hResourceContext, ref int piResultCode);


        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_DIAG_SPC_F(IntPtr hResourceContext, byte[] iSPC, ref UInt16 piSPC_Result);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_EFS2_SyncWithWait(IntPtr hResourceContext, ref byte FilePath, UInt32 SyncTimeOut, ref byte Status);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_DIAG_NV_READ_F(IntPtr hResourceContext, ushort nvItemID, byte[] nvItemData, int length, ref ushort status);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_DIAG_NV_READ_EXT_F(IntPtr hResourceContext, ushort nvItemID, ref byte[] nvItemData, ushort contextID,  int length, ref ushort status);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_DIAG_NV_WRITE_F(IntPtr hResourceContext, ushort nvItemID, ref byte[] nvItemData, int length, ref ushort status);

        [DllImport(qmslDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_DIAG_NV_WRITE_EXT_F(IntPtr hResourceContext, ushort nvItemID, ref byte[] nvItemData, ushort contextID,  int length, ref ushort status);

        /// <summary>
        /// SetLastError lets a caller read the Win32 error code through Marshal.GetLastWin32Error
        /// right after a failed filesystem read or write.
        /// </summary>
        [DllImport(qmslDllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_EfsRead(IntPtr hResourceContext,  string sEFS_File,  string sLocalFile);

        [DllImport(qmslDllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_EfsWrite(IntPtr hResourceContext, string sLocalFile, string sEFS_File);

        [DllImport(qmslDllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte QLIB_NV_SetTargetSupportMultiSIM(IntPtr handle, bool gTargetSupportMultiSim);

        #endregion


        #region GetPhoneOperationMode
        /// <summary>
        /// Get phone working mode
        /// </summary>
        public bool GetPhoneOperationMode(ref UInt64 phoneMode)
        {
            bool bResult = false;
            try
            {
                if (QLIB_GetPhoneOperatingMode(this.phoneHandle, ref phoneMode) == 0)
                {
                    this.msg = string.Format("Get operating mode failed.");
                    bResult = false;
                }
                else
                {
                    string modeString = ConvertPhoneModeString(phoneMode);
                    this.msg = string.Format("Get operating mode{0}",modeString);
                    bResult = true;
                }
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }

            this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
            return bResult;
        }

        /// <summary>
        /// Convert phone mode number to a string
        /// </summary>
        public string ConvertPhoneModeString(UInt64 phoneMode)
        {
            // Only four mode codes get a name. Any other value, including ones a newer phone may
            // report, yields the fixed "Unknow phone mode" text instead of throwing.
            switch(phoneMode)
            {
                case 1:
                    return PhoneOperatingMode.SYS_OPRT_MODE_FTM.ToString();
                case 6:
                    return PhoneOperatingMode.SYS_OPRT_MODE_LPM.ToString();
                case 5:
                    return PhoneOperatingMode.SYS_OPRT_MODE_ONLINE.ToString();
                case 0:
                    return PhoneOperatingMode.SYS_OPRT_MODE_PWROFF.ToString();
                default:
                    return "Unknow phone mode";
            }
        }
        #endregion


        #region SetPhoneOperation
        /// <summary>
        /// Check if phone is in FTM mode
        /// </summary>
        public bool IsFTMMode()
        {
            // A one-byte buffer that the library fills with the FTM flag. It starts at zero, so if
            // the call throws, the flag reads as not-FTM.
            byte[] mode= new byte[1];

            bool bResult = false;
            try
            {
                QLIB_IsFTM_Mode(this.phoneHandle, mode);
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
            }

            // Only an exact 1 counts as FTM. Any other nonzero value is reported as not-FTM.
            if (mode[0] == 1)
            {
                bResult = true;
            }
            else
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Kill processes by its name
        /// </summary>
        private void KillProcess(string processName)
        {
            // Process.GetProcessesByName expects the bare name, so "QPSTServer.exe" and
            // "QPSTServer" both match the same processes.
            processName = processName.Replace(".exe","");
            try
            {
                foreach (Process thisproc in Process.GetProcessesByName(processName))
                {
                    // A graceful close is tried first. Kill runs only when no close message could
                    // be sent, for example when the process has no main window.
                    if (!thisproc.CloseMainWindow())
                        thisproc.Kill();
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show(ee.Message);
            }
            
        }
        /// <summary>
        /// Change phone to FTM Mode
        /// </summary>
        public bool SetFTMMode()
        {
            // Returns early when the phone is already in FTM, so repeated calls send no
            // mode-control request and raise no callback message.
            if (IsFTMMode())
                return true;
            try
            {
                // The control value 3 is the one this class uses to request FTM. SetOnlineMode
                // uses 4 and SetOfflineMode uses 1.
                if (QLIB_DIAG_CONTROL_F(this.phoneHandle, 3) == 0)
                {
                    this.msg = string.Format("Set FTM mode failed.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return false;
                }
                else
                {
                    this.msg = string.Format("Set FTM mode OK");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }
        }

        /// <summary>
        /// Change phone to Online mode
        /// </summary>
        public bool SetOnlineMode()
        {
            try
            {
                if (QLIB_DIAG_CONTROL_F(this.phoneHandle, 4) == 0)
                {
                    this.msg = string.Format("Set Online mode failed.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return false;
                }
                else
                {
                    this.msg = string.Format("Set Online mode OK.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }
        }

        /// <summary>
        ///  Change phone to Offline mode
        /// </summary>
        public bool SetOfflineMode()
        {
            try
            {
                if (QLIB_DIAG_CONTROL_F(this.phoneHandle, 1) == 0)
                {
                    this.msg = string.Format("Set Offline mode failed.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return false;
                }
                else
                {
                    this.msg = string.Format("Set Offline mode OK.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }
        }

        public bool SwitchToDownloadMode()
        {
            try
            {
                if (QLIB_DIAG_DLOAD_F(this.phoneHandle) == 0)
                {
                    this.msg = string.Format("Switch to download mode failed.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return false;
                }
                else
                {
                    this.msg = string.Format("Switch to download mode OK.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }
        }
        #endregion


        /// <summary>
        /// Handle returned by QLIB_ConnectServer(WithWait). Every library call in this class passes
        /// it, so a connect method must succeed before any other operation.
        /// </summary>
        private IntPtr phoneHandle;

        /// <summary>
        /// Text of the most recent status message, reused by many methods before it is raised as an
        /// event.
        /// </summary>
        private string msg = string.Empty;
        private string NV_ErrorMsg = string.Empty;

        /// <summary>
        /// Backup-table keys for the two per-subscription copies of item 550. They lie outside both
        /// item ranges, below 20000 and 20000 to 59999, so they cannot collide with a real item id.
        /// </summary>
        const ushort NV_IMEI_1_INDEX = 60550;
        const ushort NV_IMEI_2_INDEX = 60551;
        private List<ushort> nvItemIDs = new List<ushort>();

        /// <summary>
        /// Keys are ushort item ids. Values are byte[] for items below 20000 and for the two copies
        /// of item 550, and string local file paths for filesystem items from 20000 to 59999.
        /// </summary>
        private Hashtable nvBackupTable = new Hashtable();

        public QCPhone()
        {
        }

        /// <summary>
        /// Set qmsl lib to qmsl mode
        /// </summary>
        public void SetLibraryModeQMSL()
        {
            try
            {
                QLIB_SetLibraryMode(0);
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
            }
        }

        /// <summary>
        /// Set qmsl lib to qpst mode
        /// </summary>
        public void SetLibraryModeQPST()
        {
            try
            {
                QLIB_SetLibraryMode(1);
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
            }
        }

        /// <summary>
        /// Send a sync send to mobile
        /// </summary>
        /// <param name="resSize">Get response size</param>
        /// <param name="respBuff">Get response</param>
        public bool SendSync(Int16 requestSize, byte[] reqBuffer, ref Int16 resSize, byte[] respBuff)
        {
            // A zero size asks for the default response capacity of 2048 bytes, or the length of
            // respBuff when that is smaller. A nonzero value passes through unchanged as the
            // capacity, and on return it holds the actual response length.
            if (resSize == 0)
                resSize = (Int16)Math.Min(2048, respBuff.Length);
            
            try
            {
                // The final argument is the response timeout, 8000 ms.
                byte bOk = QLIB_SendSync(this.phoneHandle, requestSize, reqBuffer, ref resSize, respBuff, 8000);
                if (bOk == 0)
                {
                    this.msg = string.Format("Send sync failed.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return false;
                }
                else
                {
                    this.msg = string.Format("Send sync OK.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }
        }

        /// <summary>
        /// Check if phone is connected to com port
        /// </summary>
        public bool IsPhoneConnected()
        {
            byte bResult = 0;
            try
            {
                bResult = QLIB_IsPhoneConnected(this.phoneHandle);
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }


            if (bResult == 1)
            {
                this.msg = string.Format("Phone connected.");
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                return true;
            }
            else
            {
                this.msg = string.Format("Phone not connected.");
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                return false;
            }
        }


        /// <summary>
        /// Connect to a phone
        /// </summary>
        public bool ConnectServer(string portName)
        {
            // Drops the first three characters, so "COM12" parses as port 12. A name that is not
            // "COM" followed by digits throws FormatException, which this method does not catch.
            uint iPort = uint.Parse(portName.Remove(0, 3));
            return this.ConnectServer(iPort);
        }

        public bool ConnectServer(string portName, int tryTimes)
        {
            bool iResult = false;
            for (int i = 0; i < tryTimes; i++)
            {
                // Each attempt opens a new connection in phoneHandle. A failed attempt's handle is
                // released before the next one.
                iResult =this.ConnectServer(portName);
                if (iResult)
                    return true;
                this.DisConnectServer();

                // Waits one second between failed attempts. With tryTimes of zero or less, no
                // attempt is made and the method returns false.
                Thread.Sleep(1000);
            }

            return false;
        }

        /// <summary>
        /// Connect to a phone
        /// </summary>
        public bool ConnectServer(uint comport)
        {
            try
            {
                // A returned handle alone is not taken as success. The IsPhoneConnected check
                // below decides the result.
                phoneHandle = QLIB_ConnectServer(comport);
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }


            this.msg = string.Format("Phone connected,port:COM{0}", comport);
            this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));

            if (this.IsPhoneConnected())
            {
                // Clears any bytes left in the receive buffer, so the first response read on the
                // new connection is not mixed with earlier traffic.
                FlushRxBuffer();
                return true;
            }
            else
            {
                this.msg = string.Format("Phone connected,port:COM{0} failed.", comport);
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                return false;
            }
        }

        /// <summary>
        /// Connect to a phone by port name, waiting for it
        /// </summary>
        public bool ConnectServerWithWait(string comPortName, ulong wait_ms)
        {
            // Same "COMn" parsing rule as ConnectServer(string). A malformed name throws
            // FormatException before any wait.
            uint iPort = uint.Parse(comPortName.Remove(0, 3));
            return ConnectServerWithWait(iPort, wait_ms);
        }

        public bool ConnectServerWithWait(string comPortName, ulong wait_ms, int tryTimes)
        {
            for (int i = 0; i < tryTimes; i++)
            {
                if (ConnectServerWithWait(comPortName, wait_ms))
                    return true;
                this.DisConnectServer();

                // Waits half a second between attempts, on top of each attempt's own wait_ms.
                Thread.Sleep(500);

            }

            return false;
        }

        /// <summary>
        /// Connect a phone by com number
        /// </summary>
        public bool ConnectServerWithWait(uint comNum, ulong waitMilSecs)
        {
            try
            {
                phoneHandle = QLIB_ConnectServerWithWait(comNum, waitMilSecs);
            }
            catch (System.Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }


            this.msg = string.Format("Phone connected,port:COM{0}", comNum);
            this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));

            if (this.IsPhoneConnected())
            {
                this.FlushRxBuffer();
                return true;
            }
            else
            {
                this.msg = string.Format("Phone connected,port:COM{0} failed.", comNum);
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                return false;
            }
        }

        /// <summary>
        /// Disconnect from a phone
        /// </summary>
        public void DisConnectServer()
        {
            try
            {
                QLIB_DisconnectServer(this.phoneHandle);
                this.phoneHandle = System.IntPtr.Zero;
                Marshal.FreeCoTaskMem(this.phoneHandle);
                // Clears the loaded flag, so the next LoadNVDefinitionFile after a reconnect loads
                // the definitions again on the new handle.
                this.isNVdefLoaded = false;
                GC.Collect();
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
            }
        }

        /// <summary>
        /// Flush rx buffer
        /// </summary>
        public bool FlushRxBuffer()
        {
            byte bResult = 0;
            try
            {
                bResult = QLIB_FlushRxBuffer(this.phoneHandle);
                if (bResult == 0)
                {
                    this.msg = string.Format("Flush RX buffer failed.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }
        }

        /// <summary>
        /// Get all available phone ports
        /// </summary>
        public bool GetAvailablePhonesPortList(ref ushort iNumPorts, ushort[] pPortList, ushort iNumIgnorePorts, ushort[] pIgnorePortList)
        {
            try
            {
                // iNumPorts goes in as the capacity of pPortList and comes back as the number of
                // ports found. pPortList must be allocated by the caller.
                byte bResult = QLIB_GetAvailablePhonesPortList(ref iNumPorts, pPortList, iNumIgnorePorts, pIgnorePortList);
                if (bResult == 0)
                {
                    this.msg = string.Format("GetAvailablePhonesPortList failed");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return false;
                }
                else
                {
                    this.msg = string.Format("GetAvailablePhonesPortList OK.");
                    this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(this.msg));
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnQCPhoneOperation(new QCPhoneOperationEventArgs(ee.Message));
                return false;
            }
        }



        #region  Backup and Restore QCN/EFS

        /// <summary>
        /// Backup QCN from a phone
        /// </summary>
        public bool BackupQCN(string sQcnFile, string strDiagPort)
        {
            ////Step1: Delete the QCN file, if it exists before.
            File.Delete(sQcnFile);

            ////Step2:Start the QPSTServer
            Process.Start(@"QPST\QPSTServer.exe", Directory.GetCurrentDirectory());
            // A fixed pause lets the newly started server come up before QPST mode is selected and
            // the port is opened. The start call does not wait for the server to be ready.
            Thread.Sleep(10000);

            ////Step3:Select the QPST mode
            this.SetLibraryModeQPST();
            Thread.Sleep(5000);
            if (!ConnectServer(strDiagPort))
            {
                this.KillProcess("QPSTServer");
                return false;
            }
            Thread.Sleep(2000);

            ////Step5:Synch with QPST and read the QCN
            bool bResult = QLIB_DownloadQcnFile_V2(this.phoneHandle, Encoding.Default.GetBytes(sQcnFile + "\0"), Encoding.Default.GetBytes("000000"));

            ////Step6:Disconnect server
            this.DisConnectServer();
            Thread.Sleep(1000);
            this.DisConnectServer();
            Thread.Sleep(1000);
            

            ////Step7:Kill the executing QPSTServer process
            this.KillProcess("QPSTServer");

            ////Step8:Check if the QCN file is successfully created and is not empty.
            if (bResult)
            {
                if (File.Exists(sQcnFile))
                {
                    // A backup smaller than 100000 bytes counts as a failure even when the library
                    // reported success, so a truncated or empty file is never accepted.
                    if (new FileInfo(sQcnFile).Length < 100000)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Restore a QCN
        /// </summary>
        public bool RestoreQCN(string sQcnFile,string strDiagPort)
        {
            bool bResult = false;

            ////Step1: Check if QCN is exist.
            if (File.Exists(sQcnFile))
            {
                ////Step2:Start the QPSTServer
                Process.Start(@"QPST\QPSTServer.exe", Directory.GetCurrentDirectory());
                Thread.Sleep(10000);

                ////Step3:Select the QPST mode
                this.SetLibraryModeQPST();
                Thread.Sleep(5000);
                if (!ConnectServer(strDiagPort))
                {
                    this.KillProcess("QPSTServer");
                    return false;
                }
                Thread.Sleep(2000);

                // The last argument is bAllowEsnMismatch, set to true, so the file may be restored
                // onto a phone other than the one it came from.
                bResult = QLIB_UploadQcnFile_V2(this.phoneHandle, Encoding.Default.GetBytes(sQcnFile + "\0"), Encoding.Default.GetBytes("000000"), true);

                ////Step6:Disconnect server
                this.DisConnectServer();
                Thread.Sleep(1000);
                this.DisConnectServer();
                Thread.Sleep(1000);
                

                ////Step7:Kill the executing QPSTServer process
                this.KillProcess("QPSTServer");


                if (!bResult)
                    return false;

                this.KillProcess("QPSTServer");
            }
            else
            {
                return false;
            }

            return true;
        }




        /// <summary>
        /// Backup EFS from a phone
        /// </summary>
        public bool BackupEFS(string sEFSFile, string strDiagPort)
        {
            bool bResult = false;
            ////Step1: Check the file is an .mbn file.
            if (-1 == sEFSFile.IndexOf(".mbn"))
                return false;

            // The path must contain a backslash. Without one, LastIndexOf returns -1 and Remove
            // throws ArgumentOutOfRangeException before anything starts.
            string folder = sEFSFile.Remove(sEFSFile.LastIndexOf(@"\"));
            Directory.CreateDirectory(folder);

            File.Delete(sEFSFile);
            // Any earlier file is replaced by an empty one before the download, so a failed run
            // leaves a zero-length file that the size check below rejects.
            File.Create(sEFSFile).Close();

            ////Step2:Start the QPSTServer
            Process.Start(@"QPST\QPSTServer.exe", Directory.GetCurrentDirectory());
            // The startup pause here is 5 s, half the pause used before the QCN backup and
            // restore.
            Thread.Sleep(5000);
                
            ////Step3:Select the QPST mode
            this.SetLibraryModeQPST();
            Thread.Sleep(5000);
            if (!ConnectServer(strDiagPort))
            {
                this.KillProcess("QPSTServer");
                return false;
            }
            Thread.Sleep(2000);

            bResult = QLIB_DownloadCEFS_File(this.phoneHandle, Encoding.Default.GetBytes(sEFSFile + "\0"));

            ////Step6:Disconnect server
            this.DisConnectServer();
            Thread.Sleep(1000);
            this.DisConnectServer();
            Thread.Sleep(1000);
            

            ////Step7:Kill the executing QPSTServer process
            this.KillProcess("QPSTServer");

            ////Step8:Check if the EFS file is successfully created and is not empty.
            if (bResult)
            {
                if (File.Exists(sEFSFile))
                {
                    if (new FileInfo(sEFSFile).Length < 100000)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Restore an EFS backup onto the connected phone
        /// </summary>
        public bool RestoreEFS(string sEFSFile)
        {
            ////Check the file is an .mbn file that BackupEFS would have accepted.
            if (-1 == sEFSFile.IndexOf(".mbn") || !File.Exists(sEFSFile) || new FileInfo(sEFSFile).Length < 100000)
                return false;

            return QLIB_UploadCEFS_File(this.phoneHandle, Encoding.Default.GetBytes(sEFSFile + "\0"), null);
        }

        #endregion

        #region QCPhoneOperationEvent

        public event EventHandler<QCPhoneOperationEventArgs> QcPhoneCallback;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed on another thread between the
        /// null check and the call cannot cause a NullReferenceException.
        /// </summary>
        protected void OnQCPhoneOperation(QCPhoneOperationEventArgs e)
        {
            EventHandler<QCPhoneOperationEventArgs> handler = this.QcPhoneCallback;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion


        #region Backup/Restore NV
        /// <summary>
        /// load NVDataTypeDictinary
        /// </summary>
        private bool LoadNVDataTypeDictinary(string nvDefFile)
        {
            string strMsg;

            if (!File.Exists(nvDefFile))
            {
                strMsg = string.Format("File not exists: {0}", nvDefFile);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return false;
            }

            strMsg = string.Format("Loading NV DataTypeDictinary: {0}", nvDefFile);
            this.OnNVOperation(new NVOperationEventArgs(strMsg));

            Int32 nvLoadedNumber = -1;
            Int32 resultCode = -1;

            try
            {
                byte result = QLIB_NV_LoadNVDataTypeDictinary(this.phoneHandle, nvDefFile, ref nvLoadedNumber, ref resultCode);
                if (result == 0)
                {
                    // The library's result code is cast to the enum only for display. A code with
                    // no enum member prints as its number.
                    QMSL_NV_RESULT_CODE err = (QMSL_NV_RESULT_CODE)resultCode;
                    NV_ErrorMsg = "Failed LoadNVDataTypeDictinary: " + err.ToString();
                    this.OnNVOperation(new NVOperationEventArgs(NV_ErrorMsg));
                    return false;
                }
                strMsg = string.Format("NVDataTypeDictinary {0} loaded.", nvLoadedNumber);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }

        }


        bool isNVdefLoaded = false;

        /// <summary>
        /// Load NV definition file
        /// </summary>
        public bool LoadNVDefinitionFile(string nvDefFile)
        {
            string strMsg;

            if (!File.Exists(nvDefFile))
            {
                strMsg = string.Format("File not exists: {0}", nvDefFile);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return false;
            }


            strMsg = string.Format("Loading NVDefinitionFile: {0}", nvDefFile);
            this.OnNVOperation(new NVOperationEventArgs(strMsg));
            // After the first successful load on a connection this returns true without calling
            // the library again. The "Loading" message above is still raised every time.
            if (isNVdefLoaded)
                return true;

            Int32 nvLoadedNumber = -1;
            Int32 resultCode = -1;

            try
            {
                byte result = QLIB_NV_LoadNVDefinitionFile(this.phoneHandle, nvDefFile, ref nvLoadedNumber, ref resultCode);
                if (result == 0)
                {
                    QMSL_NV_RESULT_CODE err = (QMSL_NV_RESULT_CODE)resultCode;
                    NV_ErrorMsg = "Failed LoadNVDefinitionFile: " + err.ToString();
                    this.OnNVOperation(new NVOperationEventArgs(NV_ErrorMsg));
                    return false;
                }
                strMsg = string.Format("NVDefinition {0} loaded.", nvLoadedNumber);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                this.isNVdefLoaded = true;
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }

        }

        /// <summary>
        /// Load NV filter in NV read case
        /// </summary>
        private bool LoadReadFilter(string nvFilterPath)
        {
            string strMsg;

            if (!File.Exists(nvFilterPath))
            {
                strMsg = string.Format("File not exists: {0}", nvFilterPath);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return false;
            }

            strMsg = string.Format("LoadReadFilter: {0}",nvFilterPath);
            Int32 resultCode = -1;

            try
            {
                byte result = QLIB_NV_LoadReadFilter(this.phoneHandle, nvFilterPath, ref resultCode);

                if (result == 0)
                {
                    QMSL_NV_RESULT_CODE err = (QMSL_NV_RESULT_CODE)resultCode;
                    NV_ErrorMsg = "Failed LoadReadFilter: " + err.ToString();
                    this.OnNVOperation(new NVOperationEventArgs(NV_ErrorMsg));
                    return false;
                }
                strMsg = string.Format("ReadFilter loaded.");
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }

        /// <summary>
        /// load NVs from mobile
        /// </summary>
        private bool LoadNVsFromMobile()
        {
            string strMsg;


            strMsg = string.Format("Load NVs From Mobile");
            this.OnNVOperation(new NVOperationEventArgs(strMsg));

            Int32 nvLoadedNumber = -1;
            Int32 resultCode = -1;

            try
            {
                byte result = QLIB_NV_LoadNVsFromMobile(this.phoneHandle, ref nvLoadedNumber, ref resultCode);
                if (result == 0)
                {
                    QMSL_NV_RESULT_CODE err = (QMSL_NV_RESULT_CODE)resultCode;
                    // The message text names a different step, but the result code comes from the
                    // load-from-mobile call.
                    NV_ErrorMsg = "Failed LoadNVDefinitionFile: " + err.ToString();
                    this.OnNVOperation(new NVOperationEventArgs(NV_ErrorMsg));
                    return false;
                }
                strMsg = string.Format("NVDefinNVItemValues {0} loaded.", nvLoadedNumber);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }

        /// <summary>
        /// Save mobile NVs to XML file
        /// </summary>
        private bool WriteNVsToSource(string nvBackupPath)
        {
            string strMsg;



            strMsg = string.Format("Write NVs To Source");
            this.OnNVOperation(new NVOperationEventArgs(strMsg));

            Int32 resultCode = -1;

            try
            {
                byte result = QLIB_NV_WriteNVsToSource(this.phoneHandle, nvBackupPath, ref resultCode);

                if (result == 0)
                {
                    QMSL_NV_RESULT_CODE err = (QMSL_NV_RESULT_CODE)resultCode;
                    // The message text names a different step, but the result code comes from the
                    // write-to-file call.
                    NV_ErrorMsg = "Failed LoadReadFilter: " + err.ToString();
                    this.OnNVOperation(new NVOperationEventArgs(NV_ErrorMsg));
                    return false;
                }
                strMsg = string.Format("WriteNVsToSource {0} OK.", nvBackupPath);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }

        }

        /// <summary>
        /// Load NV filter in NV write case
        /// </summary>
        private bool LoadWriteFilter(string nvFilterPath)
        {
            string strMsg;

            if (!File.Exists(nvFilterPath))
            {
                strMsg = string.Format("File not exists: {0}", nvFilterPath);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return false;
            }

            Int32 resultCode = -1;
            try
            {
                byte result = QLIB_NV_LoadWriteFilter(this.phoneHandle, nvFilterPath, ref resultCode);
                if (result == 0)
                {
                    QMSL_NV_RESULT_CODE err = (QMSL_NV_RESULT_CODE)resultCode;
                    NV_ErrorMsg = "Failed LoadWriteFilter: " + err.ToString();
                    this.OnNVOperation(new NVOperationEventArgs(NV_ErrorMsg));
                    return false;
                }
                strMsg = string.Format("WriteFilter loaded.");
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }


        /// <summary>
        /// Load NV items from source
        /// </summary>
        private bool LoadNVsFromSource(string nvSourceFile)
        {
            string strMsg;

            if (!File.Exists(nvSourceFile))
            {
                strMsg = string.Format("File not exists: {0}", nvSourceFile);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return false;
            }


            strMsg = string.Format("Load NVs From Source");
            this.OnNVOperation(new NVOperationEventArgs(strMsg));

            Int32 nvLoadedNumber = -1;
            Int32 resultCode = -1;

            try
            {
                byte result = QLIB_NV_LoadNVsFromSource(this.phoneHandle, nvSourceFile, ref nvLoadedNumber, ref resultCode);
                if (result == 0)
                {
                    QMSL_NV_RESULT_CODE err = (QMSL_NV_RESULT_CODE)resultCode;
                    // The message text names a different step, but the result code comes from the
                    // load-from-file call.
                    NV_ErrorMsg = "Failed LoadNVDefinitionFile: " + err.ToString();
                    this.OnNVOperation(new NVOperationEventArgs(NV_ErrorMsg));
                    return false;
                }
                strMsg = string.Format("NV from source {0} loaded.", nvLoadedNumber);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }

        /// <summary>
        /// Write NV items to mobile
        /// </summary>
        private bool WriteNVsToMobile()
        {
            Int32 resultCode = -1;
            string strMsg;

            strMsg = string.Format("Write NVs To Mobile");
            this.OnNVOperation(new NVOperationEventArgs(strMsg));

            try
            {
                byte result = QLIB_NV_WriteNVsToMobile(this.phoneHandle, ref resultCode);
                if (result == 0)
                {
                    QMSL_NV_RESULT_CODE err = (QMSL_NV_RESULT_CODE)resultCode;
                    // The message text names a different step, but the result code comes from the
                    // write-to-mobile call.
                    NV_ErrorMsg = "Failed LoadReadFilter: " + err.ToString();
                    this.OnNVOperation(new NVOperationEventArgs(NV_ErrorMsg));
                    return false;
                }

                strMsg = string.Format("Write NVs To Mobile OK");
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }


        /// <summary>
        /// load NV filter xml
        /// </summary>
        private List<ushort> LoadNVFilter(string nvFilterPath)
        {
            string strMsg;
            if (!File.Exists(nvFilterPath))
            {
                strMsg = string.Format("{0} not exists.", nvFilterPath);
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return null;
            }

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(nvFilterPath);
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return null;
            }

            List<ushort> nvlist = new List<ushort>();
            // The file must have an NvFilter root element. Without one, root is null and the next
            // line throws NullReferenceException, which is not caught here.
            XmlNode root = doc.SelectSingleNode("NvFilter");
            XmlNodeList nodeList = root.SelectNodes("NV");

            foreach (XmlNode xn in nodeList)
            {
                string nvStr = xn.InnerText;
                // Each NV element may list several ids separated by commas, for example
                // "550,20100". An empty entry, such as one left by a trailing comma, makes
                // ushort.Parse throw FormatException.
                string[] nvs = nvStr.Split(',');
                foreach (string nv in nvs)
                {
                    ushort nvItem = ushort.Parse(nv);
                    nvlist.Add(nvItem);
                }
            }

            return nvlist;

        }


        /// <summary>
        /// Save nv items to file with XML format
        /// </summary>
        private bool SaveNVItemsData(string path, Hashtable table)
        {
            XmlDocument doc = new XmlDocument();
            doc.CreateXmlDeclaration("1.0", null, null);
            XmlNode root = doc.CreateElement("NvSource");

            foreach (DictionaryEntry de in table)
            {
                ushort nvId = (ushort)de.Key;
                XmlNode node = doc.CreateElement("NvItem");
                XmlAttribute attr = doc.CreateAttribute("id");
                attr.Value = nvId.ToString();
                node.Attributes.Append(attr);
                // The id range decides the value type: ids below 20000 hold raw bytes, all others
                // hold a string path. LoadNVItemsData applies the same split when reading back.
                if (nvId < 20000)
                {
                    node.InnerText = Encoding.UTF8.GetString((byte[])de.Value);
                }
                else
                {
                    node.InnerText = (string)de.Value;
                }
                root.AppendChild(node);
            }
            doc.AppendChild(root);

            try
            {
                doc.Save(path);
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }


            return true;
        }


        /// <summary>
        /// Save nv items to file with binary format
        /// </summary>
        private bool SaveNVItemsDataBin(string path, Hashtable table)
        {
            // FileMode.Create truncates any existing backup. An exception while writing leaves the
            // stream open.
            FileStream fs = new FileStream(path, FileMode.Create);
            BinaryWriter writer = new BinaryWriter(fs);

            // File layout: an Int32 entry count, then for each entry a UInt16 id and a Boolean
            // flag. A true flag is followed by an Int32 length and that many bytes. A false flag
            // is followed by a length-prefixed string. LoadNVItemsDataBin must read exactly this
            // order.
            writer.Write(table.Count);
            foreach (DictionaryEntry de in table)
            {
                writer.Write((ushort)de.Key);
                byte[] data = de.Value as byte[];
                if (data != null)
                {
                    writer.Write(true);
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                else
                {
                    writer.Write(false);
                    writer.Write((string)de.Value);
                }
            }

            writer.Flush();
            fs.Close();
            return true;
        }


        /// <summary>
        /// Load NV items from file with XML format
        /// </summary>
        private bool LoadNVItemsData(string path)
        {
            string msg = string.Format("Load Nv data from file");
            if (!File.Exists(path))
            {
                msg = string.Format("File  not exists :{0}", path);
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return false;
            }

            this.nvBackupTable.Clear();
            XmlDocument doc = new XmlDocument();

            try
            {
                doc.Load(path);
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }

            // The file must have an NvSource root element whose NvItem children each carry an id
            // attribute. Otherwise a NullReferenceException is thrown here or at the attribute
            // lookup.
            XmlNode root = doc.SelectSingleNode("NvSource");
            XmlNodeList nodeList = root.SelectNodes("NvItem");

            foreach (XmlNode xn in nodeList)
            {
                XmlAttribute attr = xn.Attributes["id"];
                ushort nvId = ushort.Parse(attr.Value);
                if (nvId < 20000)
                {
                    // Hashtable.Add throws ArgumentException when an id appears twice in the file.
                    this.nvBackupTable.Add(nvId, Encoding.UTF8.GetBytes(xn.InnerText));
                }
                else
                {
                    this.nvBackupTable.Add(nvId, xn.InnerText);
                }
            }

            return true;
        }


        /// <summary>
        /// Load nv items from file with binary format
        /// </summary>
        private bool LoadNVItemsDataBin(string path)
        {
            this.nvBackupTable.Clear();
            // A missing file or one that ends early returns false, and the stream is closed either
            // way.
            FileStream fs = null;
            try
            {
                fs = new FileStream(path, FileMode.Open);
                BinaryReader reader = new BinaryReader(fs);

                // Reads in the exact order SaveNVItemsDataBin writes. A duplicate id in the file
                // makes Hashtable.Add throw ArgumentException.
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    ushort nvId = reader.ReadUInt16();
                    if (reader.ReadBoolean())
                    {
                        int length = reader.ReadInt32();
                        byte[] data = reader.ReadBytes(length);
                        if (data.Length < length)
                            throw new EndOfStreamException();
                        this.nvBackupTable.Add(nvId, data);
                    }
                    else
                    {
                        this.nvBackupTable.Add(nvId, reader.ReadString());
                    }
                }
            }
            catch (IOException ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }

            return true;
        }




        /// <summary>
        /// Backup NVs to XML file
        /// </summary>
        public bool BackupNVToXML(string nvDefPath, string nvFilterPath, string nvBackupPath)
        {
            // The security code is sent before any definition or item access. If it is rejected,
            // nothing else runs.
            if (false == this.SendSPC(Encoding.Default.GetBytes("000000")))
            {
                return false;
            }


            Thread.Sleep(100);
            // The same file is loaded first as the data-type dictionary and then as the item
            // definitions, so it must serve both calls.
            if (false == this.LoadNVDataTypeDictinary(nvDefPath))
            {
                return false;
            }

            Thread.Sleep(300);
            // This skips the library call when definitions are already loaded on this connection.
            if (false == this.LoadNVDefinitionFile(nvDefPath))
            {
                return false;
            }

            Thread.Sleep(1000);
            if (false == this.LoadReadFilter(nvFilterPath))
            {
                return false;
            }

            Thread.Sleep(200);
            if (false == this.LoadNVsFromMobile())
            {
                return false;
            }

            Thread.Sleep(200);
            if (false == this.WriteNVsToSource(nvBackupPath))
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Restore NVs from XML file
        /// </summary>
        public bool RestoreNVFromXML(string nvDefPath, string nvFilterPath, string nvSourcePath)
        {

            if (false == this.SendSPC(Encoding.Default.GetBytes("000000")))
            {
                return false;
            }

            ////Step1:Load NV definition file
            Thread.Sleep(100);
            if (false == this.LoadNVDataTypeDictinary(nvDefPath))
            {
                return false;
            }

            Thread.Sleep(300);
            if (false == this.LoadNVDefinitionFile(nvDefPath))
            {
                return false;
            }

            ////Step2:Load NV filter
            Thread.Sleep(1000);
            // The restore path also loads the read filter, not the write filter, so the same
            // filter file limits the items in both backup and restore.
            if (false == this.LoadReadFilter(nvFilterPath))
            {
                return false;
            }

            ////Step3:Read NV items from XML files
            Thread.Sleep(200);
            if (false == this.LoadNVsFromSource(nvSourcePath))
            {
                return false;
            }

            ////Step4:Write NVs to mobile phone
            Thread.Sleep(200);
            if (false == this.WriteNVsToMobile())
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Return the lastest NV error message.
        /// </summary>
        public string GetNVOperationErrorMsg()
        {
            return this.NV_ErrorMsg;
        }
        #endregion


        #region NV Item

        public bool SendSPC(byte[] spcBytes)
        {
            // Pre-set to 4, so the failure message reports 4 when the library leaves the result
            // untouched.
            UInt16 spcResult = 4;
            byte bOK = 0;

            bOK = QLIB_DIAG_SPC_F(this.phoneHandle, spcBytes, ref spcResult);
            if (bOK == 1)
            {
                this.msg = string.Format("Send SPC:{0} OK", Encoding.Default.GetString(spcBytes));
                this.OnNVOperation(new NVOperationEventArgs(this.msg));
                return true;
            }
            else
            {
               this.msg=string.Format("Failed to set SPC.  Error Code = {0}", spcResult.ToString());
               this.OnNVOperation(new NVOperationEventArgs(this.msg));
                return false;
            }
        }


        public bool EFS_SyncWithWait(int SyncTimeout)
        {
            // The path "/" and the zero that ends it.
            byte[] filePath = new byte[2];
            filePath[0] = 0x2F;
            byte status = 0x04;

            UInt16 returnvalue = 0;

            try
            {
                returnvalue = QLIB_EFS2_SyncWithWait(this.phoneHandle, ref filePath[0], (uint)SyncTimeout, ref status);

                // A status of 0x02 returns false without raising a message, and it is checked
                // before the call's own return value.
                if (status == 0x02)
                {
                    // this implies file element not found.
                    return false;
                }
                else if (returnvalue == 0)
                {
                    this.msg = string.Format("Error syncing NV");
                    this.OnNVOperation(new NVOperationEventArgs(this.msg));
                    return false;
                }

                // Only statuses 0x00 and 0x05 count as success. Any other status raises "NV status
                // error".
                switch (status)
                {
                    case 0x00:
                    case 0x05:
                        break;
                    default:
                        this.msg = string.Format("NV status error");
                        this.OnNVOperation(new NVOperationEventArgs(this.msg));
                        return false;
                }
            }
            catch (Exception e)
            {
                this.msg = string.Format("Error in EFS_syncWithWait :{0}", e.Message);
                this.OnNVOperation(new NVOperationEventArgs(this.msg));
                return false;
            }

            this.msg = string.Format("syncing NV OK");
            this.OnNVOperation(new NVOperationEventArgs(this.msg));
            return true;
        }

        /// <summary>
        /// Read NV item, add 128 bytes at the end to check the operation status of the NV item read. 
        /// </summary>
        public bool NVReadItem(ushort nvItemID, ref byte[] nvItemData)
        {
           string msg = string.Format("Read NV Item {0}",nvItemID);
           this.OnNVOperation(new NVOperationEventArgs(msg));

            // Ids of 20000 and above are stored as filesystem files and go through NVReadEFSItem
            // instead.
            if (nvItemID >= 20000)
            {
                msg = string.Format("NV item is bigger than 20000");
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return false;
            }


            // BitConverter uses the host byte order, which is little-endian on x86 and x64
            // Windows. For example, id 550 becomes bytes 0x26, 0x02.
            byte[] iid = BitConverter.GetBytes(nvItemID);
            byte[] reqBuffer = new byte[512];
            byte[] respBuff = new byte[512];
            int index = 0;
            {
                ////Configure the request
                reqBuffer[index++] = 0x26; //Request the type is 38 in dec, means to read a NV item
                for (int i = 0; i < iid.Length; i++)
                {
                    reqBuffer[index++] = iid[i];
                }
            }

            // Response data starts after the echoed request header. Here that is 1 command byte
            // plus 2 id bytes, so data starts at offset 3.
            int dataIndex = index; ////get the NV data start index in response


            Int16 respBuffSize = 0;

            try
            {
                // The whole 512-byte buffer is sent as the request. Bytes after the 3-byte header
                // are zero.
                bool bOK = SendSync((Int16)reqBuffer.Length, reqBuffer, ref respBuffSize, respBuff);
                if (!bOK)
                {
                    msg = string.Format("Get NV Item value: Failed.");
                    this.OnNVOperation(new NVOperationEventArgs(msg));
                    return false;
                }


                // The status bytes follow a fixed 128-byte data field: 1 + 2 + 128 = 131 for the
                // status, and 132 for the byte after it. Both must be zero for success. Status 5
                // and status 7 get their own messages.
                if (respBuff[1+iid.Length+128] != 0x00 || respBuff[1 + iid.Length + 128 + 1] != 0x00)
                {
                    if (respBuff[1 + iid.Length + 128] == 5)
                    {
                        msg = string.Format("Get NV Item value Failed, NV not actived.");
                    }
                    else if (respBuff[1 + iid.Length + 128] == 7)
                    {
                        msg = string.Format("Get NV Item value Failed, NV is Ready Only.");
                    }
                    else
                    {
                        msg = string.Format("Get NV Item value Failed.");
                    }
                    

                    this.OnNVOperation(new NVOperationEventArgs(msg));
                    return false;
                }

                // Only the 128-byte data field is copied: bytes 3 to 130 of the response, without
                // the status bytes after it.
                nvItemData = new byte[128];
                for (int i = dataIndex; i < dataIndex + 128; i++)
                {
                    nvItemData[i-dataIndex] = respBuff[i];
                }

                msg = string.Format("Get NV Item value: OK");
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }

        public bool NVReadItemEx(ushort nvItemID, ushort SubScription, ref byte[] nvItemData)
        {
            string msg = string.Format("Read NV Item EX {0}, SubScription{1}", nvItemID, SubScription);
            this.OnNVOperation(new NVOperationEventArgs(msg));

            if (nvItemID >= 20000)
            {
                msg = string.Format("NV item is bigger than 20000");
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return false;
            }


            byte[] iid = BitConverter.GetBytes(nvItemID);
            byte[] subScription = BitConverter.GetBytes(SubScription);
            byte[] reqBuffer = new byte[512];
            byte[] respBuff = new byte[512];
            int index = 0;
            {
                ////Configure the request
                reqBuffer[index++] = 0x4B;
                reqBuffer[index++] = 0x30;              
                reqBuffer[index++] = 0x01;
                reqBuffer[index++] = 0x00;

                for (int i = 0; i < iid.Length; i++)
                {
                    reqBuffer[index++] = iid[i];
                }

                for (int i = 0; i < subScription.Length; i++)
                {
                    reqBuffer[index++] = subScription[i];
                }
            }

            // Data starts after a 4-byte header, 2 id bytes and 2 subscription bytes, so at offset
            // 8.
            int dataIndex = index; ////get the NV data start index in response


            Int16 respBuffSize = 0;

            try
            {
                bool bOK = SendSync((Int16)reqBuffer.Length, reqBuffer, ref respBuffSize, respBuff);
                if (!bOK)
                {
                    msg = string.Format("Get NV Item value: Failed.");
                    this.OnNVOperation(new NVOperationEventArgs(msg));
                    return false;
                }

                // Status offset = 4 + 2 + 2 + 128 = 136. The following byte, at 137, must also be
                // zero.
                int statusIndex = 4 + iid.Length + subScription.Length + 128;
                int op_statusIndex = 4 + iid.Length + subScription.Length + 128 + 1;
                if (respBuff[statusIndex] != 0x00 || respBuff[op_statusIndex] != 0x00)
                {
                    if (respBuff[statusIndex] == 5)
                    {
                        msg = string.Format("Get NV Item value Failed, NV not actived.");
                    }
                    else if (respBuff[statusIndex] == 7)
                    {
                        msg = string.Format("Get NV Item value Failed, NV is Ready Only.");
                    }
                    else
                    {
                        msg = string.Format("Get NV Item value Failed.");
                    }


                    this.OnNVOperation(new NVOperationEventArgs(msg));
                    return false;
                }

                nvItemData = new byte[128];
                for (int i = dataIndex; i < dataIndex + 128; i++)
                {
                    nvItemData[i- dataIndex] = respBuff[i];
                }

                msg = string.Format("Get NV Item value: OK");
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }

        public bool NVReadEFSItem(ushort nvItemID, string localPath)
        {
            string strMsg = string.Format("Read NV EFS Item {0}", nvItemID);
            this.OnNVOperation(new NVOperationEventArgs(strMsg));

            // Only ids of 20000 and above are stored as filesystem files. Lower ids go through
            // NVReadItem.
            if (nvItemID < 20000)
            {
                strMsg = string.Format("NV item is smaller than 20000");
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return false;
            }


            // The id is appended after a literal "000". For example, 20100 gives
            // "nv//item_files//rfnv//00020100".
            string efsPath = string.Format(@"nv//item_files//rfnv//000{0}", nvItemID);

            byte bOk = 0;
            try
            {
                bOk = QLIB_EfsRead(this.phoneHandle, efsPath, localPath);
                if (bOk == 0)
                {
                    strMsg = string.Format("Read efs NV Item Failed.");
                    this.OnNVOperation(new NVOperationEventArgs(strMsg));
                    return false;
                }
                else
                {
                    strMsg = string.Format("Read efs NV Item OK.");
                    this.OnNVOperation(new NVOperationEventArgs(strMsg));
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }



        public bool NVWriteItem(ushort nvItemID, byte[] nvItemData)
        {
            string msg = string.Format("Write NV Item {0}", nvItemID);
            this.OnNVOperation(new NVOperationEventArgs(msg));

            if (nvItemID >= 20000)
            {
                msg = string.Format("NV item is bigger than 20000");
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return false;
            }


            var iid = BitConverter.GetBytes(nvItemID);
            byte[] reqBuffer = new byte[512];
            byte[] respBuff = new byte[512];
            int index = 0;
            {
                ////Configure the request
                reqBuffer[index++] = 0x27;
                for (int i = 0; i < iid.Length; i++)
                {
                    reqBuffer[index++] = iid[i];
                }

                // nvItemData must fit after the 3-byte header in the 512-byte buffer, so at most
                // 509 bytes. A longer array throws IndexOutOfRangeException here, outside the try
                // block.
                for (int i = 0; i < nvItemData.Length; i++)
                {
                    reqBuffer[index++] = nvItemData[i];
                }
            }

            // Only the used prefix is sent. For example, 128 data bytes give 1 + 2 + 128 = 131
            // bytes.
            var length = 1 + iid.Length + nvItemData.Length;


            Int16 respBuffSize = 0;

            try
            {
                // Success here means only that the request was exchanged. Unlike NVWriteItemEx,
                // the status bytes in the response are not checked.
                bool bOK = SendSync((Int16)length, reqBuffer, ref respBuffSize, respBuff);
                if (!bOK)
                {
                    msg = string.Format("Write NV Item value: Fail");
                    this.OnNVOperation(new NVOperationEventArgs(msg));
                    return false;
                }

                msg = string.Format("Write NV Item value: OK");
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }

        public bool NVWriteItemEx(ushort nvItemID, ushort subScription, byte[] nvItemData)
        {
            string msg = string.Format("Write NV Item EX {0}, SubScription: {1}", nvItemID, subScription);
            this.OnNVOperation(new NVOperationEventArgs(msg));

            if (nvItemID >= 20000)
            {
                msg = string.Format("NV item is bigger than 20000");
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return false;
            }


            var iid = BitConverter.GetBytes(nvItemID);
            var subsc = BitConverter.GetBytes(subScription);
            byte[] reqBuffer = new byte[512];
            byte[] respBuff = new byte[512];
            int index = 0;
            {
                ////Configure the request
                reqBuffer[index++] = 0x4B;
                reqBuffer[index++] = 0x30;
                reqBuffer[index++] = 0x02;
                reqBuffer[index++] = 0x00;
                for (int i = 0; i < iid.Length; i++)
                {
                    reqBuffer[index++] = iid[i];
                }

                for (int i = 0; i < subsc.Length; i++)
                {
                    reqBuffer[index++] = subsc[i];
                }

                // nvItemData must fit after the 8-byte header, so at most 504 bytes. A longer
                // array throws IndexOutOfRangeException outside the try block.
                for (int i = 0; i < nvItemData.Length; i++)
                {
                    reqBuffer[index++] = nvItemData[i];
                }
            }

            // For example, 128 data bytes give 4 + 2 + 2 + 128 = 136 bytes sent.
            var length = 4 + iid.Length + subsc.Length + nvItemData.Length;


            Int16 respBuffSize = 0;

            try
            {
                bool bOK = SendSync((Int16)length, reqBuffer, ref respBuffSize, respBuff);
                if (!bOK)
                {
                    msg = string.Format("Write NV Item value: Fail");
                    this.OnNVOperation(new NVOperationEventArgs(msg));
                    return false;
                }

                // Same layout as the extended read: status at 4 + 2 + 2 + 128 = 136, and the next
                // byte at 137.
                int statusIndex = 4 + iid.Length + subsc.Length + 128;
                int op_statusIndex = 4 + iid.Length + subsc.Length + 128 + 1;
                if (respBuff[statusIndex] != 0x00 || respBuff[op_statusIndex] != 0x00)
                {
                    if (respBuff[statusIndex] == 5)
                    {
                        msg = string.Format("Write NV Item value Failed, NV not actived.");
                    }
                    else if (respBuff[statusIndex] == 7)
                    {
                        msg = string.Format("Write NV Item value Failed, NV is Ready Only.");
                    }
                    else
                    {
                        msg = string.Format("Write NV Item value Failed.");
                    }


                    this.OnNVOperation(new NVOperationEventArgs(msg));
                    return false;
                }

                msg = string.Format("Write NV Item value: OK");
                this.OnNVOperation(new NVOperationEventArgs(msg));
                return true;
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }

        public bool NVWriteEFSItem(ushort nvItemID, string localPath)
        {
            string strMsg = string.Format("Write NV EFS Item {0}", nvItemID);
            this.OnNVOperation(new NVOperationEventArgs(strMsg));

            // The same 20000 split as the read side: only ids of 20000 and above are written as
            // filesystem files.
            if (nvItemID < 20000)
            {
                strMsg = string.Format("NV item is smaller than 20000");
                this.OnNVOperation(new NVOperationEventArgs(strMsg));
                return false;
            }


            string efsPath = string.Format(@"nv//item_files//rfnv//000{0}", nvItemID);

            byte bOk = 0;
            try
            {
                bOk = QLIB_EfsWrite(this.phoneHandle, localPath, efsPath);
                if (bOk == 0)
                {
                    strMsg = string.Format("Write efs NV Item Failed.");
                    this.OnNVOperation(new NVOperationEventArgs(strMsg));
                    return false;
                }
                else
                {
                    strMsg = string.Format("Write efs NV Item OK.");
                    this.OnNVOperation(new NVOperationEventArgs(strMsg));
                    return true;
                }
            }
            catch (Exception ee)
            {
                this.OnNVOperation(new NVOperationEventArgs(ee.Message));
                return false;
            }
        }


        public bool NVBackupToFile(string nvFilterPath, string nvItemBackupPath, string nvEfsBackupFolder)
        {
            string firstMsg = string.Format("Backup NV to file: {0}", nvItemBackupPath);
            this.OnNVOperation(new NVOperationEventArgs(firstMsg));

            ////Get all nv item id from filter.
            if (this.nvItemIDs != null)
                this.nvItemIDs.Clear();
            // The filter is re-read on every backup, and the list is replaced rather than appended
            // to. A null result means the file was missing or could not be loaded as XML.
            this.nvItemIDs = LoadNVFilter(nvFilterPath);
            if (this.nvItemIDs == null)
            {
                firstMsg = string.Format("Load NV Filter failed.");
                this.OnNVOperation(new NVOperationEventArgs(firstMsg));
                return false;
            }
            // Sorted, so items are read in ascending id order whatever their order in the filter
            // file.
            this.nvItemIDs.Sort();

            ////Step1:Send SPC after connect to CDMA phone.
            this.SendSPC(Encoding.Default.GetBytes("000000"));

            ////Step2:Read all nv items.
            this.nvBackupTable.Clear();
            foreach (ushort nvId in this.nvItemIDs)
            {
                // Stops at the first lost connection. In that case nothing is written to the
                // backup file, so a partial backup never overwrites an earlier one.
                if (false == this.IsPhoneConnected())
                {
                    return false;
                }
                // Item 550 is also read per subscription, 0 and 1, and stored under 60550 and
                // 60551. It then falls through and is read again as a plain item under its own id.
                if (nvId == 550)
                {
                    ////Backup IMEI, need to backup IMEI for GSM too.
                    byte[] nvData00 = new byte[512];
                    if (this.NVReadItemEx(nvId, 0, ref nvData00))
                    {
                        this.nvBackupTable.Add(NV_IMEI_1_INDEX, nvData00);
                    }

                    if (this.NVReadItemEx(nvId, 1, ref nvData00))
                    {
                        this.nvBackupTable.Add(NV_IMEI_2_INDEX, nvData00);
                    }
                }

                // Items that fail to read are left out of the table, not stored empty. The backup
                // still succeeds with fewer entries.
                if (nvId < 20000)
                {
                    byte[] nvData0 = new byte[512];
                    if (this.NVReadItem(nvId, ref nvData0))
                    {
                        this.nvBackupTable.Add(nvId, nvData0);
                    }
                }
                else if (nvId >= 20000 && nvId < 60000)
                {
                    // For example, folder "C:\bk" and id 20100 give "C:\bk\00020100.efs".
                    string nvItemPath = string.Format("{0}\\000{1}.efs", nvEfsBackupFolder, nvId);
                    if (this.NVReadEFSItem(nvId, nvItemPath))
                    {
                        // The full local path is stored, but restore uses only its file name. The
                        // folder can therefore be moved between backup and restore.
                        this.nvBackupTable.Add(nvId, nvItemPath);
                    }
                }
            }

            ////Save the backup data to file.
            if (false == this.SaveNVItemsDataBin(nvItemBackupPath, this.nvBackupTable))
            {
                return false;
            }

            return true;
        }

        public bool NVRestoreFromFile(string nvItemBackupPath, string nvEfsBackupFolder)
        {
            string firstMsg = string.Format("Restore NV from file: {0}", nvItemBackupPath);
            this.OnNVOperation(new NVOperationEventArgs(firstMsg));

            ////Load NV items for backup file to nvBackupTable
            if (false == this.LoadNVItemsDataBin(nvItemBackupPath))
            {
                return false;
            }

            ////Send SPC
            // As in backup, the security-code result is ignored.
            this.SendSPC(Encoding.Default.GetBytes("000000"));



            // Hashtable enumeration order is unspecified, so items are written back in no
            // guaranteed order.
            foreach (DictionaryEntry de in this.nvBackupTable)
            {
                if (false == this.IsPhoneConnected())
                {
                    return false;
                }

                ushort nvId = (ushort)de.Key;

                if (nvId == NV_IMEI_1_INDEX)
                {
                    byte[] nvItemData0 = (byte[])de.Value;
                    // Write results are not checked. A failed item does not stop the loop, and the
                    // method still returns true.
                    this.NVWriteItemEx(550, 0, nvItemData0);
                }
                if (nvId == NV_IMEI_2_INDEX)
                {
                    byte[] nvItemData1 = (byte[])de.Value;
                    this.NVWriteItemEx(550, 1, nvItemData1);
                }


                // The keys 60550 and 60551 fall in neither range, so they are written only by the
                // two subscription branches above.
                if (nvId < 20000)
                {
                    byte[] nvItemData = (byte[])de.Value;
                    this.NVWriteItem(nvId, nvItemData);
                }
                else if (nvId >= 20000 && nvId < 60000)
                {
                    string sourceEfsPath = (string)de.Value;
                    string fileName = Path.GetFileName(sourceEfsPath);
                    // The file is looked up by name in the folder given now, not at the path
                    // recorded during backup.
                    string newEfsPath = Path.Combine(nvEfsBackupFolder, fileName);
                    this.NVWriteEFSItem(nvId, newEfsPath);
                }

            }

            return true;
        }
        #endregion



        #region NVOperationEvent

        public event EventHandler<NVOperationEventArgs> NVOperationCallback;

        protected void OnNVOperation(NVOperationEventArgs e)
        {
            EventHandler<NVOperationEventArgs> handler = this.NVOperationCallback;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion
    }
}
