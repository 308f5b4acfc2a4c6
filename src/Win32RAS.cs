/*
 * Declares the rasapi32 calls used to dial, hang up, query status and statistics, write or delete
 * phone-book entries, and turn error codes into text. Each returns a code, with 0 meaning success.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CyreZo
{
    /// <summary>
    /// Declarations of the Remote Access Service calls (rasapi32) that VPNConnection and RASUtil use.
    /// </summary>
    internal class Win32RAS
    {
        /// <summary>
        /// The status and statistics objects are classes, so [In] or [In, Out] controls whether the
        /// filled-in values are copied back. The notifier delegate must stay referenced for as long
        /// as RAS may call it.
        /// </summary>
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto)]
        public static extern uint RasDial(byte[] lpRasDialExtensions, string lpszPhonebook, [In] RASDIALPARAMS lpRasDialParams,
            int dwNotifierType, Delegate lpvNotifier, ref IntPtr lphRasConn);
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto)]
        public static extern uint RasHangUp(IntPtr hrasconn);
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto)]
        public static extern uint RasGetConnectStatus(IntPtr hrasconn, [In, Out] RASCONNSTATUS lprasconnstatus);
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto)]
        public static extern uint RasGetConnectionStatistics(IntPtr hRasConn, [In, Out] RasStats lpStatistics);
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto)]
        public static extern uint RasSetEntryProperties(string lpszPhonebook, string lpszEntry, ref RASENTRY lpRasEntry,
            int dwEntryInfoSize, byte[] lpbDeviceInfo, int dwDeviceInfoSize);
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto)]
        public static extern uint RasDeleteEntry(string lpszPhonebook, string lpszEntry);
        /// <summary>
        /// cBufSize is the capacity of the builder. RASUtil passes 512.
        /// </summary>
        [DllImport("rasapi32.dll", CharSet = CharSet.Auto)]
        public static extern uint RasGetErrorString(uint uErrorValue, StringBuilder lpszErrorString, int cBufSize);
    }
}
