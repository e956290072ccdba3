using Microsoft.Win32;

namespace Ixledor.Library
{
    public class Registry
    {
        // the value as text, or null when the key or the value is absent
        public static string ReadString(RegistryKey root, string subKey, string name)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }
    }
}
