using Microsoft.Win32;

namespace Utils
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class RegistryHelper
    {
        // The value as text; "" when the key or the value is absent.
        public static string GetRegistryData(RegistryKey root, string subKey, string name)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? "" : value.ToString();
            }
        }
    }
}
