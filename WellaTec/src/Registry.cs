using System;
using System.Text;
using System.Runtime.InteropServices;

namespace WellaTec
{
	/// <summary>
	/// Windows Registry Class
	/// </summary>
	public class Registry
	{
		/// <summary>
		/// Registry Root Key
		/// </summary>
		public enum RootKey : uint
		{
			ClassesRoot = 0x80000000,
			CurrentUser = 0x80000001,
			LocalMachine = 0x80000002,
			Users = 0x80000003
		}

		/// <summary>
		/// Declare Windows API
		/// </summary>
		private class WinApi
		{
			[DllImport("coredll.dll")]
			public static extern Int32 RegOpenKeyEx(UInt32 hKey, String lpSubKey, Int32 ulOptions, Int32 samDesired, ref UInt32 phkResult);

			[DllImport("coredll.dll")]
			public static extern Int32 RegCloseKey(UInt32 hKey);

			[DllImport("coredll.dll")]
			public static extern Int32 RegQueryValueEx(UInt32 hKey, String lpValueName, Int32 lpReserved, out Int32 lpType, Byte[] lpData, ref Int32 lpcbData);

			[DllImport("coredll.dll")]
			public static extern Int32 RegSetValueEx(UInt32 hKey, String lpValueName, Int32 Reserved, Int32 dwType, Byte[] lpData, Int32 cbData);

			[DllImport("coredll.dll")]
			public static extern Int32 RegCreateKeyEx(UInt32 hKey, String lpSubKey, Int32 Reserved, String lpClass, Int32 dwOptions, Int32 samDesired, Type lpSecurityAttributes, out UInt32 phkResult, out Int32 lpdwDisposition);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		private Registry()
		{
		}

		/// <summary>
		/// Get the registry value as a string
		/// </summary>
		/// <param name="rootKey">Root Key (Registry.RootKey)</param>
		/// <param name="keyName">Sub Key</param>
		/// <param name="valueName">Name of the value to retrieve</param>
		/// <returns>Registry value as a string</returns>
		public static String GetString(RootKey rootKey, String keyName, String valueName)
		{
			Byte[] data;
			String sRet = String.Empty;

			try 
			{
				data = GetValue(rootKey, keyName, valueName);
				if (data != null) 
				{
					sRet = System.Text.Encoding.Unicode.GetString(data, 0, data.Length).TrimEnd('\0');
				} 
			} 
			catch 
			{
			}

			return sRet;
		}

		/// <summary>
		/// Get the registry value as an integer
		/// </summary>
		/// <param name="rootKey">Root Key (Registry.RootKey)</param>
		/// <param name="keyName">Sub Key</param>
		/// <param name="valueName">Name of the value to retrieve</param>
		/// <returns>Registry value as an integer</returns>
		public static Int32 GetInt(RootKey rootKey, String keyName, String valueName)
		{
			Byte[] data;
			Int32 iRet = 0;

			try 
			{
				data = GetValue(rootKey, keyName, valueName);
				if (data != null) 
				{
					iRet = BitConverter.ToInt32(data, 0);
				} 
			} 
			catch 
			{
			}

			return iRet;
		}

		private static Byte[] GetValue(RootKey rootKey, String keyName, String valueName)
		{
			UInt32 hKey = 0;
			Byte[] data = null;

			try 
			{
				if (WinApi.RegOpenKeyEx((UInt32)rootKey, keyName, 0, 0, ref hKey) == 0) 
				{
					Int32 lpType = new Int32();
					Int32 lpcbData = 0;

					WinApi.RegQueryValueEx(hKey, valueName, 0, out lpType, null, ref lpcbData);
					if (lpcbData != 0) 
					{
						data = new Byte[lpcbData];
						WinApi.RegQueryValueEx(hKey, valueName, 0, out lpType, data, ref lpcbData);
					}
				}
			} 
			finally 
			{
				if (hKey != 0) WinApi.RegCloseKey(hKey);
			}

			return data;
		}

		private static Byte[] ConvertStringToByteArray(String stringToConvert)
		{
			// Convert string to byte array
			UnicodeEncoding unicode = new UnicodeEncoding();
			Byte[] bData = unicode.GetBytes(stringToConvert);

			return bData;
		}

		/// <summary>
		/// Set the registry value
		/// </summary>
		/// <param name="rootKey">Root Key (Registry.RootKey)</param>
		/// <param name="keyName">Sub Key</param>
		/// <param name="valueName">Name of the value to retrieve</param>
		/// <param name="valueData">New value data</param>
		/// <returns>true if the value has been set, false if it was not set.</returns>
		public static Boolean SetString(RootKey rootKey, String keyName, String valueName, String valueData)
		{
			Boolean rc = false;
			UInt32 hKey = 0;
			Byte[] bData;
			Int32 disp;

			try 
			{
				bData = ConvertStringToByteArray(valueData); 

				if (WinApi.RegCreateKeyEx((UInt32)rootKey, keyName, 0, null, 0
						, 0, null, out hKey, out disp) == 0) 
				{
					// Type 1 is REG_SZ, a string value.
					rc = WinApi.RegSetValueEx(hKey, valueName, 0,1, bData, bData.Length) == 0;
				}
			} 
			finally 
			{
				if (hKey != 0) WinApi.RegCloseKey(hKey);
			}

			return rc;
		}
	}
}
