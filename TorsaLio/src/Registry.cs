using System;
using System.Text;
using System.Runtime.InteropServices;

namespace TorsaLio
{
	public class Registry
	{
		// constructor
		private Registry() {}

		// Mark the methods as static so that they can be called directly
		public static string GetString(RootKey rootKey, string keyName, string valueName)
		{
			// Returned when the value is missing, empty or cannot be read, so callers never get
			// null from this method.
			string value = string.Empty;

			try
			{
				byte[] b = GetValue(rootKey, keyName, valueName);
				if (b != null)
				{
					// Registry strings are read as UTF-16 bytes, and a terminating null
					// character the data holds is dropped.
					value = Encoding.Unicode.GetString(b, 0, b.Length).TrimEnd('\0');
				}
			}
			catch
			{
			}

			// Every failure, including an exception from the native calls, comes back as an empty
			// string.
			return value;
		}

		public static int GetInt(RootKey rootKey, string keyName, string valueName)
		{
			int value = 0;

			try
			{
				byte[] b = GetValue(rootKey, keyName, valueName);
				if (b != null)
				{
					// Reads the first four bytes as a little-endian int. Data shorter than four
					// bytes throws and the method returns 0.
					value = BitConverter.ToInt32(b, 0);
				}
			}
			catch
			{
			}

			return value;
		}

		///<summary> 
		/// Read Registry value using win32 api 
		///</summary> 
		/// <param name="rootKey">Registry root or parent key</param> 
		/// <param name="keyName">The name of the key to be opened</param> 
		/// <param name="valueName">The name of the value to retrieve</param>
		/// <returns>Registry value</returns> 
		private static byte[] GetValue(RootKey rootKey, string keyName, string valueName)
		{
			// Stays null when the key cannot be opened or the value is absent or has zero length.
			byte[] value = null;
			uint hKey = 0;

			// open the registry key 
			try
			{
				// A zero result means success. Any other code leaves hKey at 0, and then the
				// finally block does not close it.
				if (WinApi.RegOpenKeyEx((uint)rootKey, keyName, 0, 0, ref hKey) == 0)
				{
					// get registry data type and size 
					int type;
					int cbData = 0;
					// The first query passes a null buffer only to learn the size in cbData. The
					// second query fills a buffer of exactly that size.
					WinApi.RegQueryValueEx(hKey, valueName, 0, out type, null, ref cbData);

					// if size greater then zero then only we have something to read 
					if (cbData != 0)
					{
						// initialize byte array as per the data size 
						value = new byte[cbData];
					
						// now read the data 
						WinApi.RegQueryValueEx(hKey, valueName, 0, out type, value, ref cbData);
					}
				}
			}
			finally
			{
				// close opened key 
				// Note: This will execute even if return statement used in try block
				if (hKey != 0)
				{
					WinApi.RegCloseKey(hKey);
				}
			}

			return value;
		}


		///<summary>
		/// Converts string to byte array
		///</summary>
		/// <param name="stringToConvert">String to convert into byte array</param>
		/// <returns>Byte array</returns>
		private static byte[] ConvertStringToByteArray(string stringToConvert)
		{
			UnicodeEncoding encoding = new UnicodeEncoding();
			return (encoding.GetBytes(stringToConvert));
		}


		///<summary>
		/// Writes new value to the registry
		///</summary>
		///<param name="rootKey">Registry root or parent key</param>
		///<param name="keyName">Registry key name to be created</param>
		///<param name="valueName">Registry value name</param>
		///<param name="valueData">New value</param>
		///<returns>True if succeeded, otherwise false to indicate failure</returns> 
		public static bool SetString(RootKey rootKey, string keyName, string valueName, string valueData)
		{
			// This becomes true only when RegSetValueEx writes the value.
			bool success = false;
			uint hKey = 0;
			int dwDisp = 0;

			try
			{
				// convert specified value data into byte array 
				byte[] data = ConvertStringToByteArray(valueData);

				// create a new registry key 
				if (WinApi.RegCreateKeyEx((uint)rootKey, keyName, 0, null, 0, 0, null, out hKey, out dwDisp) == 0)
				{
					// write data to the registry as type 1, REG_SZ; the result is true only if
					// the value was written
					success = WinApi.RegSetValueEx(hKey, valueName, 0, 1, data, data.Length) == 0;
				}
			}
			finally
			{
				// The handle is closed here even when the conversion or the native call throws.
				if (hKey != 0)
				{
					WinApi.RegCloseKey(hKey);
				}
			}

			return success;
		}


		/// <summary>
		/// Predefined registry keys start here
		/// </summary>
		public enum RootKey : uint
		{
			/// <summary>
			/// These are the predefined root handles, and they are cast to uint when passed to the
			/// native calls.
			/// </summary>
			ClassesRoot = 0x80000000,
			CurrentUser = 0x80000001,
			LocalMachine = 0x80000002,
			Users = 0x80000003
		}

		/// <summary>
		/// These P/Invoke declarations bind to coredll.dll, the Windows CE system library. They
		/// take handles as uint rather than IntPtr.
		/// </summary>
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

			[DllImport("coredll.dll", EntryPoint = "RegCreateKeyEx")]
			public static extern int RegCreateKeyEx(uint hKey, string lpSubKey, int Reserved, string lpClass, int dwOptions, int samDesired, Type lpSecurityAttributes, out uint phkResult, out int lpdwDisposition);
		}
	}
}
