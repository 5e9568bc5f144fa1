// Stand-in for the licence dongle's SDK. No dongle exists on this machine: Find always reports it
// absent, and nothing here can report it present. ReadProviderData hands on what a dongle holds
// (the provider XML with its id) from UniKeyData.xml beside this assembly, so the program can start.
using System;
using System.IO;

namespace Unikey
{
    public enum UniKeyResult { SUCCESS = 0, NOT_FOUND = 1 }
}

namespace Unikey.Net
{
    public static class UniKeyApi
    {
        public static Unikey.UniKeyResult Find()
        {
            return Unikey.UniKeyResult.NOT_FOUND;
        }

        public static string ReadProviderData()
        {
            // CodeBase names the original file even when ASP.NET runs a shadow copy.
            string dir = Path.GetDirectoryName(new Uri(typeof(UniKeyApi).Assembly.CodeBase).LocalPath);
            return File.ReadAllText(Path.Combine(dir, "UniKeyData.xml"));
        }
    }
}
