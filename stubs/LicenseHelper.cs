// Stand-in for the add-on vendor's licence library, which is not part of this source: it refuses every key.
using System;

namespace SilverlightCRMHelper
{
    public static class LicenseHelper
    {
        public static bool CheckLicense(string licenseKey, string licensedUsers, string product)
        {
            return false;
        }

        public static string Decrypt(string licenseKey)
        {
            throw new NotSupportedException("The licence library is not part of this source: no key can be read.");
        }
    }
}
