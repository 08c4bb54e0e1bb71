using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RalvaNex
{
    /// <summary>
    /// Registry accessor class
    /// </summary>
    public class Registry
    {
        /// <summary>
        /// Create the registry object
        /// </summary>
        private Registry()
        {
        }

        /// <summary>
        /// Get string from named value in registry
        /// </summary>
        /// <param name="rootKey">Root registry key object</param>
        /// <param name="keyName">Registry key path</param>
        /// <param name="valueName">Value name.  Empty means default value</param>
        /// <returns></returns>
        public static string GetString(RootKey rootKey, string keyName, string valueName)
        {
            // A missing key, missing value or read failure all give an empty string rather than an
            // exception.
            string data = string.Empty;
            try
            {
                byte[] valueData = GetValue(rootKey, keyName, valueName);
                if (valueData != null)
                {
                    // The whole buffer is decoded, and a stored terminating null is dropped.
                    data = Encoding.Unicode.GetString(valueData, 0, valueData.Length).TrimEnd('\0');
                }
            }
            catch
            {
            }

            return data;
        }

        /// <summary>
        /// Get integer from named value in the registry
        /// </summary>
        /// <param name="rootKey">Root registry key object</param>
        /// <param name="keyName">Registry key path</param>
        /// <param name="valueName">Value name.  Empty means default value</param>
        /// <returns></returns>
        public static int GetInt(RootKey rootKey, string keyName, string valueName)
        {
            // A missing value or read failure gives 0; a value shorter than 4 bytes makes the
            // conversion throw and is also reported as 0.
            int data = 0;
            try
            {
                byte[] valueData = GetValue(rootKey, keyName, valueName);
                if (valueData != null)
                {
                    data = BitConverter.ToInt32(valueData, 0);
                }
            }
            catch
            {
            }

            return data;
        }

        /// <summary>
        /// Returns null when the key cannot be opened or the value is empty.
        /// </summary>
        private static byte[] GetValue(RootKey rootKey, string keyName, string valueName)
        {
            byte[] valueData = null;
            uint handle = 0;

            try
            {
                if (Registry.WinApi.RegOpenKeyEx((uint)rootKey, keyName, 0, 0, ref handle) == 0)
                {
                    int type;
                    int size = 0;
                    // The first query passes no buffer and only learns the size, for example 8
                    // bytes for a three-letter string with its null; the second fills a buffer of
                    // that size.
                    Registry.WinApi.RegQueryValueEx(handle, valueName, 0, out type, null, ref size);
                    if (size != 0)
                    {
                        valueData = new byte[size];
                        Registry.WinApi.RegQueryValueEx(handle, valueName, 0, out type, valueData, ref size);
                    }
                }
            }
            finally
            {
                // A zero handle means the key was never opened, so there is nothing to close.
                if (handle != 0)
                {
                    Registry.WinApi.RegCloseKey(handle);
                }
            }

            return valueData;
        }

        /// <summary>
        /// Encodes as UTF-16 with no null appended, so "ab" becomes 4 bytes.
        /// </summary>
        private static byte[] ConvertStringToByteArray(string stringToConvert)
        {
            UnicodeEncoding encoding = new UnicodeEncoding();
            return encoding.GetBytes(stringToConvert);
        }

        /// <summary>
        /// Set a registry value
        /// </summary>
        /// <param name="rootKey">Predefined root key value</param>
        /// <param name="keyName">Name of registry key</param>
        /// <param name="valueName">Value of registry value whose value is to be set</param>
        /// <param name="valueData">New data value</param>
        /// <returns>Returns true on success.</returns>
        public static bool SetString(RootKey rootKey, string keyName, string valueName, string valueData)
        {
            // Creates the key if it does not exist.
            bool result = false;
            uint handle = 0;

            int disposition = 0;

            try
            {
                byte[] bytes = ConvertStringToByteArray(valueData);
                if (Registry.WinApi.RegCreateKeyEx((uint)rootKey, keyName, 0, null, 0, 0, null, out handle, out disposition) == 0)
                {
                    // Written as type 1, REG_SZ; success means the value was written.
                    result = Registry.WinApi.RegSetValueEx(handle, valueName, 0, 1, bytes, bytes.Length) == 0;
                }
            }
            finally
            {
                if (handle != 0)
                {
                    Registry.WinApi.RegCloseKey(handle);
                }
            }

            return result;
        }

        /// <summary>
        /// Registry root key objects
        /// </summary>
        public enum RootKey : uint
        {
            /// <summary>
            /// Registry group HKEY_CLASSES_ROOT
            /// </summary>
            ClassesRoot = 0x80000000,
            /// <summary>
            /// Registry group HKEY_CURRENT_USER
            /// </summary>
            CurrentUser = 0x80000001,
            /// <summary>
            /// Registry group HKEY_LOCAL_MACHINE
            /// </summary>
            LocalMachine = 0x80000002,
            /// <summary>
            /// Registry group HKEY_USERS
            /// </summary>
            Users = 0x80000003
        }

        #region WinApi

        private class WinApi
        {
            [DllImport("coredll.dll", EntryPoint = "RegOpenKeyEx")]
            public static extern int RegOpenKeyEx(uint hKey, string lpSubKey, int ulOptions, int samDesired, ref uint phkResult);

            [DllImport("coredll.dll", EntryPoint = "RegCloseKey")]
            public static extern int RegCloseKey(uint hKey);

            [DllImport("coredll.dll", EntryPoint = "RegQueryValueEx")]
            public static extern int RegQueryValueEx(uint hKey, string lpValueName, int lpReserved, out int lpType, byte[] lpData, ref int lpcbData);

            [DllImport("coredll.dll", EntryPoint = "RegSetValueEx")]
            public static extern int RegSetValueEx(uint hKey, string lpValueName, int Reserved, int dwType, byte[] lpData, int cbData);

            /// <summary>
            /// The security attributes argument is always passed as null.
            /// </summary>
            [DllImport("coredll.dll", EntryPoint = "RegCreateKeyEx")]
            public static extern int RegCreateKeyEx(uint hKey, string lpSubKey, int Reserved, string lpClass, int dwOptions, int samDesired, Type lpSecurityAttributes, out uint phkResult, out int lpdwDisposition);
        }

        #endregion
    }
}
