namespace CyreZo
{
    public struct MIB_IFTABLE
    {
        public uint dwNumEntries;
        public MIB_IFROW[] table;
    }
}
