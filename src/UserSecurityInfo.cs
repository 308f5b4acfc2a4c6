namespace CyreZo
{
    /// <summary>
    /// The credentials that a connection is authenticated with.
    /// </summary>
    public class UserSecurityInfo
    {
        public string Domain;
        public string UserName;
        public string Password;
    }
}
