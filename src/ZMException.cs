using System;

namespace CyreZo
{
    /// <summary>
    /// A failure of a connection, with its error code in HResult.
    /// </summary>
    public class ZMException : Exception
    {
        public ZMException(int code, string message) : base(message)
        {
            HResult = code;
        }
    }
}
