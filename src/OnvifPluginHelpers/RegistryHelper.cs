/*
 * Reads a typed value from a subkey under a fixed machine-wide registry root. It returns the
 * default when the key is absent, when the stored value is of another type, or when any other
 * exception occurs.
 */
using Microsoft.Win32;

namespace OnvifPluginHelpers
{
   internal static class RegistryHelper
   {
      public static readonly string BaseKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\CYTETIX\LuxRiot\Server\ManagedDevices\Onvif";

      public static T ReadValue<T>(string keyName, string valueName, T defaultValue)
      {
         try
         {
            string key = keyName;
            if (keyName.StartsWith("\\"))
            {
               key = BaseKeyName + keyName;
            }
            else
            {
               key = BaseKeyName + "\\" + keyName;
            }

            var value = (T)Registry.GetValue(key, valueName, defaultValue);
            if (null != value)
            {
               return value;
            }
         }
         catch { }

         return defaultValue;
      }
   }
}
