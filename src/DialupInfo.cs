namespace CyreZo
{
    /// <summary>
    /// What is dialled: the phone number, or the host name or address of a VPN server.
    /// </summary>
    public class DialupInfo
    {
        public string Phone;
    }
}
