/*
 * Registers a file extension with the Windows shell so that files of that type open and edit with
 * a given executable, then tells Explorer that associations changed. The extension key names a
 * ProgID key, and that key holds the description, the icon and the open and edit commands.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace Updater___Installer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
    }

    public class FileAssociation
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
        public static void SetAssociation(string Extension, string KeyName, string OpenWith, string FileDescription)
        {
            RegistryKey ExtensionKey;
            RegistryKey BaseKey;
            RegistryKey Shell;

            // CreateSubKey opens the key if it already exists, so calling this again overwrites
            // the same values rather than failing.
            ExtensionKey = Registry.ClassesRoot.CreateSubKey(Extension);
            ExtensionKey.SetValue("", KeyName);

            BaseKey = Registry.ClassesRoot.CreateSubKey(KeyName);

            BaseKey.SetValue("", FileDescription);
            // The ",0" suffix selects the first icon resource inside the executable, and the
            // quotes keep paths that contain spaces intact.
            BaseKey.CreateSubKey("DefaultIcon").SetValue("", "\"" + OpenWith + "\",0");
            Shell = BaseKey.CreateSubKey("Shell");
            // For a target such as C:\Program Files\Scene Flow\Scene Flow.exe, the stored command
            // is "C:\Program Files\Scene Flow\Scene Flow.exe" "%1", and the shell replaces %1 with
            // the clicked file's path.
            Shell.CreateSubKey("edit").CreateSubKey("command").SetValue("", "\"" + OpenWith + "\" " + "\"%1\"");
            Shell.CreateSubKey("open").CreateSubKey("command").SetValue("", "\"" + OpenWith + "\" " + "\"%1\"");

            ExtensionKey.Close();
            BaseKey.Close();
            Shell.Close();

            // 0x08000000 is the shell's association-changed event, so Explorer refreshes file
            // icons and verbs without a restart.
            SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero); // need to import shell32.dll
        }
    }
}
