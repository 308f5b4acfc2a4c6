/*
 * RAS data records: country entries chain through dwNextCountryID, and RASEAPINFO pairs an EAP
 * data size with its value.
 */
namespace CyreZo
{
   public struct RASCTRYINFO
    {
        public uint dwSize;
        public uint dwCountryID;
        public uint dwNextCountryID;
        public uint dwCountryCode;
        public uint dwCountryNameOffset;
    }
    internal struct RASEAPINFO
    {
        public uint dwSizeofEapInfo;
        public int pbEapInfo;
    }
}
