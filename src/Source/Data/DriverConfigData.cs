/*
 * Holds the connection settings for one device and compares two instances field by field. WebPort
 * starts at 80 unless it is set.
 */
namespace ZenroLin.Data
{
    public class DriverConfigData
    {
        public string Host { get; set; }
        public int WebPort { get; set; } = 80;
        public bool Secure { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Returns false for null or for the first field that differs. Strings go through
        /// object.Equals, so two nulls match and the comparison is ordinal and case-sensitive.
        /// </summary>
        public bool AreEqual(DriverConfigData other)
        {
            if (other == null) { return false; }

            if (!Equals(Host, other.Host)) { return false; }
            if (WebPort != other.WebPort) { return false; }
            if (Secure != other.Secure) { return false; }
            if (!Equals(Username, other.Username)) { return false; }
            if (!Equals(Password, other.Password)) { return false; }

            return true;
        }

        /// <summary>
        /// Accepts 1 through 65535, so 0 and 65536 both fail.
        /// </summary>
        protected static bool IsPortValid(int port) { return 0 < port && 65536 > port; }
    }
}
