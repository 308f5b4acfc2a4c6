using System.Text;

namespace CyreZo
{
    /// <summary>
    /// Helpers for the Remote Access Service.
    /// </summary>
    public class RASUtil
    {
        /// <summary>
        /// Returns the text that the Remote Access Service gives for an error code.
        /// </summary>
        public static string GetRASErrorMessage(uint errorCode)
        {
            StringBuilder message = new StringBuilder(512);
            Win32RAS.RasGetErrorString(errorCode, message, message.Capacity);
            return message.ToString();
        }
    }
}
