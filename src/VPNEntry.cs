namespace CyreZo
{
    /// <summary>
    /// The options of a VPN phone-book entry: its strategy, the authentication it requires and its encryption.
    /// </summary>
    public class VPNEntry
    {
        public int VPNStrategy;
        public bool UseLogonCredential;
        public bool CHAP;
        public bool MSCHAP;
        public bool MSCHAPV2;
        public bool OlderMSCHAP;
        public bool PAP;
        public bool SPAP;
        public bool NoEncryption;
        public bool OptionalEncryption;
        public bool RequiredEncryption;
        public bool MaxEncryption;
    }
}
