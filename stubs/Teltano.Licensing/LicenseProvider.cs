// Stand-in for Teltano.Licensing, the maker's licence service, which no machine here can reach.
// It always refuses: no secret, key, server, setting, variable or date makes a feature valid.
using System;

namespace Teltano.Licensing
{
    public static class LicenseProvider
    {
        public static Exception exception;

        public static void Initialize(string secret, string server)
        {
            //the licence server cannot be reached from here: nothing to initialize
        }

        public static bool ValidateFeature(string feature)
        {
            exception = new Exception("The licence of feature " + feature + " could not be validated.");
            return false;
        }
    }
}
