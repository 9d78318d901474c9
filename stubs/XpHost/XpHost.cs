// Stand-in for the Windows XP host: sets Mono's cached OS to Windows NT 5.1.2600 and runs the
// entry point of the program whose path is the first argument.
using System;
using System.Reflection;

namespace XpHost
{
    class XpHost
    {
        static void Main(String[] args)
        {
            typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(5, 1, 2600)));
            Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, null);
        }
    }
}
