using System.Windows.Forms;
using Microsoft.Win32;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ProtocolURL
    {
        public const string Scheme = "dsfigure";

        // Registers the scheme for the running executable, for the current user.
        public static void Reg()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + Scheme))
            {
                key.SetValue("", "URL:" + Scheme + " Protocol");
                key.SetValue("URL Protocol", "");
                using (RegistryKey command = key.CreateSubKey("shell\\open\\command"))
                {
                    command.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
                }
            }
        }
    }
}
