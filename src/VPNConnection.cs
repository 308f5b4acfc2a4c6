/*
 * Dials and monitors a single RAS VPN connection. ConnectSync writes a VPN entry into a rasphone
 * phonebook from the VPNEntry settings, dials it synchronously and, on success, starts a
 * background thread that polls the connection handle every two seconds. That thread raises
 * ConnectionStateChanged when the RAS state changes and TrafficOccurred with byte counts while
 * connected, invoking each handler asynchronously. Disconnect pauses polling, hangs up and clears
 * the handle, while Dispose only ends the polling thread. ptrConnection, canContinue and curState
 * are shared between the caller's thread and the polling thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.AccessControl;
using PelreRexBugHandler;
using System.Security;

namespace CyreZo
{
    public class VPNConnection : IDisposable
    {
        /// <summary>
        /// RAS connection handle filled by RasDial; IntPtr.Zero means no connection is held, and
        /// every status, statistics and hang-up call is skipped while it is zero.
        /// </summary>
        IntPtr ptrConnection;
        /// <summary>
        /// Base name of the phonebook file; ConnectSync replaces whatever the constructor stored
        /// with "rasphone".
        /// </summary>
        string strConName = string.Empty;
        Thread thrdConStatus;
        /// <summary>
        /// Polling switch read by runRASProcess and written under a lock on this instance by
        /// setThreadRunning.
        /// </summary>
        bool canContinue = false;
        /// <summary>
        /// Last RAS state reported to listeners; a change event fires only when a newly polled
        /// state differs from it.
        /// </summary>
        RASCONNSTATE curState = RASCONNSTATE.RASCS_Disconnected;
        private static BugsHandler bugHandler;
        /// <summary>
        /// Supplies the strategy, authentication and encryption choices that ConnectSync copies
        /// into the RAS entry.
        /// </summary>
        VPNEntry m_VPNObject = null;
        static VPNConnection()
        {
            
            // One logger shared by all instances for the exceptions swallowed in the polling,
            // status, statistics and dispose paths.
            bugHandler = BugsHandler.Instance;
        }
        /// <summary>
        /// Creates the polling thread without starting it and dials with a default VPNEntry; the
        /// thread starts only after the first successful ConnectSync.
        /// </summary>
        public VPNConnection(string connectionName)
        {
            
            this.strConName = connectionName;
            this.canContinue = false;
            this.thrdConStatus = new Thread(new ThreadStart(runRASProcess));
            this.ptrConnection = IntPtr.Zero;
            this.curState = RASCONNSTATE.RASCS_Disconnected;
            m_VPNObject = new VPNEntry();
        }
        /// <summary>
        /// Same as the other constructor, but dials with the caller's VPNEntry as given; a null
        /// entry fails only when ConnectSync reads its settings.
        /// </summary>
        public VPNConnection(string connectionName, VPNEntry objVPNEntry)
        {
            this.strConName = connectionName;
            this.canContinue = false;
            this.thrdConStatus = new Thread(new ThreadStart(runRASProcess));
            this.ptrConnection = IntPtr.Zero;
            this.curState = RASCONNSTATE.RASCS_Disconnected;
            m_VPNObject = objVPNEntry;
        }
        
        /// <summary>
        /// Body of the polling thread. It never returns on its own and leaves only through an
        /// exception, including the abort sent by Dispose.
        /// </summary>
        private void runRASProcess()
        {
            try
            {
                int err = -1;
                // This local shadows the field: it holds the freshly polled state, this.curState
                // holds the last reported one, and the comparison below is between the two.
                RASCONNSTATE curState = RASCONNSTATE.RASCS_Disconnected;
                int bps = 0, sent = 0, recd = 0, duration = 0;
                while (true)
                {
                    // Polls every 2 seconds while canContinue is set. When the switch is cleared,
                    // the outer loop idles in 5-second sleeps, so resuming can take up to 5
                    // seconds to be noticed.
                    while (this.canContinue)
                    {
                        if (ptrConnection != IntPtr.Zero)
                        {
                            getConStatus(ref err, ref curState);
                            // getConStatus leaves err at -1 unless RasGetConnectStatus succeeded,
                            // so this branch runs only on a real status reading.
                            if (err > -1)
                            {
                                if (this.curState != curState)
                                {
                                    this.curState = curState;
                                    try
                                    {
                                        
                                        // Connected and Disconnected carry their own codes, 40002
                                        // and 40003. Any other state is mapped by enum name and
                                        // reported with 40000; a state with no matching name
                                        // throws inside the try, so no event is raised even though
                                        // this.curState was already updated.
                                        if (this.curState == RASCONNSTATE.RASCS_Disconnected)
                                            this.onConnectionStateChanged(DialupConnectionState.Disconnected, 40003u);
                                        else if (this.curState == RASCONNSTATE.RASCS_Connected)
                                            this.onConnectionStateChanged(DialupConnectionState.Connected, 40002u);
                                        else
                                            this.onConnectionStateChanged((DialupConnectionState)Enum.Parse(typeof(DialupConnectionState),
                                                Enum.GetName(typeof(DialupConnectionState),
                                                this.curState), true), 40000u);
                                    }
                                    catch { }
                                }

                                // Statistics are read on every poll while connected, but traffic
                                // is reported only once the connection duration is positive.
                                if (curState == RASCONNSTATE.RASCS_Connected)
                                {
                                    getConStatistics(ref bps, ref sent, ref recd, ref duration);
                                    if (duration > 0)
                                        this.onTrafficOccurred(sent, recd);
                                }
                            }
                            else if (err == -1 && curState == RASCONNSTATE.RASCS_Disconnected)
                            {
                                //Do a disconnect cleanup this would mean that user has dialed out using RAS and direct connection Dial-Up 
                                //is keep the connection status check live.
                                Disconnect(true);
                            }
                        }
                        Thread.Sleep(2000);
                    }
                    //Put the thread in sleep mode for 5sec till there is ongoing R&C process of the VPN.
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the thread here after logging, including the
                // ThreadAbortException from Dispose, and polling does not restart afterwards.
                bugHandler.Log(ex, "CyreZo");
            }
        }
        /// <summary>
        /// Sets the polling switch inside a monitor on this instance; the finally releases the
        /// monitor even when the logging path runs.
        /// </summary>
        private void setThreadRunning(bool continueThread)
        {
            try
            {
                Monitor.Enter(this);
                this.canContinue = continueThread;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Enables polling, then starts the thread the first time or resumes it if stopThread
        /// suspended it; a thread in any other state just sees canContinue become true.
        /// </summary>
        private void startThread()
        {
            setThreadRunning(true);
            if (this.thrdConStatus.ThreadState == ThreadState.Unstarted)
                this.thrdConStatus.Start();
            else if (this.thrdConStatus.ThreadState == ThreadState.Suspended)
                this.thrdConStatus.Resume();
        }
        /// <summary>
        /// Clears the polling switch and suspends the thread only if it reports Running and is not
        /// the caller. When runRASProcess calls Disconnect on its own thread, this check keeps it
        /// from suspending itself. A sleeping thread reports WaitSleepJoin, so it is not suspended
        /// and instead drops into the idle wait.
        /// </summary>
        private void stopThread()
        {
            setThreadRunning(false);
            if (this.thrdConStatus.ThreadState == ThreadState.Running && Thread.CurrentThread != this.thrdConStatus)
                this.thrdConStatus.Suspend();
        }
        public event DialupConStateChangedDelegate ConnectionStateChanged;
        public event TrafficOccurredDelegate TrafficOccurred;

        /// <summary>
        /// Invokes each subscriber separately with BeginInvoke, so handlers run asynchronously and
        /// the polling thread does not wait for them.
        /// </summary>
        private void onConnectionStateChanged(DialupConnectionState newState, uint code)
        {
            if (ConnectionStateChanged != null)
                foreach (DialupConStateChangedDelegate handler in ConnectionStateChanged.GetInvocationList())
                    handler.BeginInvoke(newState, code, null, null);
        }

        /// <summary>
        /// Same asynchronous fan-out as for state changes, always tagged NetworkType.VPN; sent and
        /// recd are the byte counters read from the RAS statistics.
        /// </summary>
        private void onTrafficOccurred(int sent, int recd)
        {
            if (TrafficOccurred != null)
                foreach (TrafficOccurredDelegate handler in TrafficOccurred.GetInvocationList())
                    handler.BeginInvoke(NetworkType.VPN, sent, recd, null, null);
        }

        /// <summary>
        /// Sets -1 and Disconnected before the call, so a zero handle, a failed RasGetConnectStatus
        /// and an exception all report the same pair; only a zero return copies dwError and the
        /// state. RASCONNSTATUS is a class, so the native call fills this same object.
        /// </summary>
        private void getConStatus(ref int conError, ref RASCONNSTATE newStatus)
        {
            conError = -1;
            newStatus = RASCONNSTATE.RASCS_Disconnected;
            try
            {
                if (ptrConnection != IntPtr.Zero)
                {
                    RASCONNSTATUS objRASCONNSTATUS = new RASCONNSTATUS();
                    if (Win32RAS.RasGetConnectStatus(ptrConnection, objRASCONNSTATUS) == 0)
                    {
                        conError = objRASCONNSTATUS.dwError;
                        newStatus = objRASCONNSTATUS.rasconnstate;
                    }
                }
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
                conError = -1;
                newStatus = RASCONNSTATE.RASCS_Disconnected;
            }
        }

        /// <summary>
        /// Zeroes all four outputs first and again on exception, so callers see zeros whenever the
        /// statistics cannot be read; dwSize must hold the marshalled size of RasStats before the
        /// call.
        /// </summary>
        private void getConStatistics(ref int bps, ref int sent, ref int recd, ref int duration)
        {
            RasStats objRasStats = new RasStats();
            objRasStats.dwSize = Marshal.SizeOf(typeof(RasStats));
            bps = sent = recd = duration = 0;
            try
            {
                if (ptrConnection != IntPtr.Zero)
                {
                    if (Win32RAS.RasGetConnectionStatistics(ptrConnection, objRasStats) == 0)
                    {
                        bps = objRasStats.dwBps;
                        sent = objRasStats.dwBytesXmited;
                        recd = objRasStats.dwBytesRcved;
                        duration = objRasStats.dwConnectDuration;
                    }
                }
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
                bps = sent = recd = duration = 0;
            }
        }

        /// <summary>
        /// Runs on the calling thread and returns only after the dial finishes. On success the
        /// monitoring thread starts; on a dial failure the entry just written is deleted and a
        /// ZMException carrying the RAS code is thrown.
        /// </summary>
        public void ConnectSync(string deviceName, DialupInfo dialupDetails, UserSecurityInfo userDetails)
        {
            RASENTRY objRasEntry ;
            RASDIALPARAMS objDialParamInfo;
            uint iRas;
            string phfile = string.Empty;
            int errCode = 0;
            try
            {
                // The phonebook file name becomes rasphone regardless of the constructor argument.
                this.strConName = "rasphone";
                // Picks the all-users phonebook by default. The per-user file is chosen only when
                // the all-users file exists, does not contain deviceName and the per-user file
                // exists; if the all-users file is missing, its path is still used.
                phfile = Path.Combine(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Microsoft\Network\Connections\Pbk"), strConName) + ".pbk";
                if (File.Exists(phfile))
                {
                    string content;
                    using (TextReader tr = new StreamReader(phfile))
                        content = tr.ReadToEnd();
                    // A case-sensitive substring search of the whole file, so any occurrence of
                    // deviceName counts as present.
                    if (content.IndexOf(deviceName) < 0)
                    {
                        phfile = Path.Combine(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            @"Microsoft\Network\Connections\Pbk"), strConName) + ".pbk";
                        if (!File.Exists(phfile))
                            phfile = Path.Combine(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            @"Microsoft\Network\Connections\Pbk"), strConName) + ".pbk";
                    }
                    else
                        phfile = Path.Combine(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            @"Microsoft\Network\Connections\Pbk"), strConName) + ".pbk";
                }

                // A handle left from an earlier dial is hung up first, and errors from that
                // hang-up reach the caller.
                if (ptrConnection != IntPtr.Zero)
                    Disconnect(false);

                // Fields not set below keep their zero defaults in the entry written to the
                // phonebook.
                objRasEntry = new RASENTRY();

                objRasEntry.dwSize = Marshal.SizeOf(typeof(RASENTRY));
                objRasEntry.szDeviceName = deviceName;
                objRasEntry.szDeviceType = "vpn";
                objRasEntry.dwFramingProtocol = (int)EntryFramingProtocols.RASFP_Ppp;
                // Worked value: RemoteDefaultGateway 0x10, SwCompression 0x200, ModemLights 0x100,
                // ShowDialingProgress 0x04000000 and Custom 0x00100000 give 0x04100310 before any
                // authentication flags are ORed in.
                objRasEntry.dwfOptions = (uint)EntryOptions.RASEO_RemoteDefaultGateway;
                objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_SwCompression;
                objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_ModemLights;

                objRasEntry.dwType = EntryTypes.RASET_Vpn;

                objRasEntry.dwVpnStrategy = m_VPNObject.VPNStrategy;
                objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_ShowDialingProgress;
                objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_Custom;
                // Each enabled authentication choice adds its own flag, and several may be set
                // together.
                if (m_VPNObject.UseLogonCredential)
                    objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_UseLogonCredentials;
                if (m_VPNObject.CHAP)
                    objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_RequireCHAP;
                if (m_VPNObject.MSCHAP)
                    objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_RequireMsCHAP;
                if (m_VPNObject.MSCHAPV2)
                    objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_RequireMsCHAP2;
                if (m_VPNObject.OlderMSCHAP)
                    objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_RequireW95MSCHAP;
                if (m_VPNObject.PAP)
                    objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_RequirePAP;
                if (m_VPNObject.SPAP)
                    objRasEntry.dwfOptions = objRasEntry.dwfOptions | (uint)EntryOptions.RASEO_RequireSPAP;
                // Only the first true option counts, in the order None, Optional, Required, Max;
                // if none is set, dwEncryptionType keeps its default 0, which is ET_None.
                if (m_VPNObject.NoEncryption)
                    objRasEntry.dwEncryptionType = EncryptionTypes.ET_None;
                else if (m_VPNObject.OptionalEncryption)
                    objRasEntry.dwEncryptionType = EncryptionTypes.ET_Optional;
                else if (m_VPNObject.RequiredEncryption)
                    objRasEntry.dwEncryptionType = EncryptionTypes.ET_Require;
                else if (m_VPNObject.MaxEncryption)
                    objRasEntry.dwEncryptionType = EncryptionTypes.ET_RequireMax;
                objRasEntry.dwfNetProtocols = (int)EntryProtocols.RASNP_Ip;
                
                objDialParamInfo = new RASDIALPARAMS();

                // The entry name matches the one RasSetEntryProperties writes, so the dial uses
                // that entry's settings, with the phone number, domain and credentials taken from
                // the parameters.
                objDialParamInfo.szEntryName = deviceName;
                objDialParamInfo.szPhoneNumber = dialupDetails.Phone;
                objDialParamInfo.szDomain = userDetails.Domain;
                objDialParamInfo.szUserName = userDetails.UserName;
                objDialParamInfo.szPassword = userDetails.Password;

                Win32RAS.RasSetEntryProperties(phfile, deviceName, ref objRasEntry, objRasEntry.dwSize, null, 0);
                // With no notifier, RasDial returns only when the dial completes, and it fills
                // ptrConnection through the ref argument.
                iRas = Win32RAS.RasDial(null, phfile, objDialParamInfo, 1, null, ref ptrConnection);
                // The error code is saved before Disconnect(true) releases any handle without
                // throwing, and then the entry is removed from the phonebook.
                if (iRas != 0)
                {
                    errCode = (int)iRas;
                    Disconnect(true);
                    iRas = Win32RAS.RasDeleteEntry(phfile, deviceName);
                    throw new ZMException(errCode, RASUtil.GetRASErrorMessage((uint)errCode));
                }
                else
                    startThread();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Acts only when a handle is held. If the status call succeeds with a live state, or
        /// returns 6, polling stops, the connection is hung up, and pending window messages are
        /// dispatched while the status call repeats until it returns 6; then the handle is cleared.
        /// Any other status error, or a failed hang-up, clears the handle and throws unless
        /// cannotThrowException is true. A handle whose state already reads Disconnected is kept.
        /// </summary>
        public void Disconnect(bool cannotThrowException)
        {
            try
            {
                if (ptrConnection != IntPtr.Zero)
                {
                    RASCONNSTATUS objRASCONNSTATUS = new RASCONNSTATUS();
                    uint iRas = Win32RAS.RasGetConnectStatus(ptrConnection, objRASCONNSTATUS);
                    if (iRas == 0)
                    {
                        if (objRASCONNSTATUS.rasconnstate != RASCONNSTATE.RASCS_Disconnected)
                        {
                            MSG msg;
                            // Polling is paused before the hang-up; when this runs on the polling
                            // thread itself, the thread is only flagged, not suspended.
                            stopThread();
                            iRas = Win32RAS.RasHangUp(ptrConnection);
                            if (iRas == 0)
                            {
                                // The wait ends only when the status call returns 6; dispatching
                                // messages between polls keeps a window thread serviced while it
                                // waits.
                                while (iRas != 6)
                                {
                                    msg = new MSG();

                                    while (Win32Lib.PeekMessage(ref msg, 0, 0, 0, 1) != 0)
                                    {
                                        Win32Lib.TranslateMessage(ref msg);
                                        Win32Lib.DispatchMessage(ref msg);
                                    }
                                    iRas = Win32RAS.RasGetConnectStatus(ptrConnection, objRASCONNSTATUS);
                                }
                                ptrConnection = IntPtr.Zero;
                            }
                            else
                            {
                                ptrConnection = IntPtr.Zero;
                                if (!cannotThrowException)
                                    throw new ZMException((int)iRas, RASUtil.GetRASErrorMessage((uint)iRas));
                            }
                        }
                    }
                    else if (iRas == 6)
                    {
                        MSG msg;
                        stopThread();
                        iRas = Win32RAS.RasHangUp(ptrConnection);
                        if (iRas == 0)
                        {
                            while (iRas != 6)
                            {
                                msg = new MSG();

                                while (Win32Lib.PeekMessage(ref msg, 0, 0, 0, 1) != 0)
                                {
                                    Win32Lib.TranslateMessage(ref msg);
                                    Win32Lib.DispatchMessage(ref msg);
                                }
                                iRas = Win32RAS.RasGetConnectStatus(ptrConnection, objRASCONNSTATUS);
                            }
                            ptrConnection = IntPtr.Zero;
                        }
                        else
                        {
                            ptrConnection = IntPtr.Zero;
                            if (!cannotThrowException)
                                throw new ZMException((int)iRas, RASUtil.GetRASErrorMessage((uint)iRas));
                        }
                    }
                    else
                    {
                        // Any other status failure abandons the handle without hanging up.
                        ptrConnection = IntPtr.Zero;
                        if (!cannotThrowException)
                            throw new ZMException((int)iRas, RASUtil.GetRASErrorMessage((uint)iRas));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same as Disconnect, with errors passed on to the caller.
        /// </summary>
        public void AbortConnect()
        {
            Disconnect(false);
        }

        /// <summary>
        /// Pauses polling, then, if the thread was ever started, resumes it when it is suspended,
        /// because Abort on a suspended thread raises ThreadStateException. It then aborts the
        /// thread and waits at most 2 seconds for it to end. Failures are logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.stopThread();
                if (this.thrdConStatus != null && this.thrdConStatus.ThreadState != ThreadState.Unstarted)
                {
                    if (this.thrdConStatus.ThreadState == ThreadState.Suspended)
                        this.thrdConStatus.Resume();
                    this.thrdConStatus.Abort();
                    this.thrdConStatus.Join(2000);
                }
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }
    }
}
