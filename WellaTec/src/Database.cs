/*
 * Finds or creates the password-protected SQL Server CE database file and keeps its path in the
 * registry between runs. Connect first tries the stored path. Failing that, it falls back to a
 * copy of a template file, either at the stored path or in a default folder. Every route
 * test-opens the file before DataSource and ConnString are set, and Attach writes the chosen path
 * back to the registry.
 */
using System;
using System.IO;

using System.Data;
using System.Data.SqlServerCe;
using Microsoft.Win32;

namespace WellaTec
{
 class Database
 {
    public static string DefaultName =    "torsalio.sdf";
    private static string StorageCardDir = @"\Storage Card\Program Files\TorsaLio";
    private static string DeviceDir = @"\Program Files\TorsaLio";
    /// <summary>
    /// The same password is placed in every connection string, including the test opens, so the
    /// template file must accept it.
    /// </summary>
    private static string Password =      "DATABASE_PASSWORD_PLACEHOLDER";
    /// <summary>
    /// File name looked up under App.Path and copied whenever a fresh database file is needed.
    /// </summary>
    private static string Template =      "temp.dat";
    public static string DataSource =     String.Empty;
    /// <summary>
    /// Every branch that returns true sets ConnString first, so it is usable once Connect has
    /// succeeded.
    /// </summary>
    public static string ConnString =     String.Empty;

    /// <summary>
    /// Returns true as soon as some file opens with Password, and false when no candidate file
    /// opens.
    /// </summary>
    public static bool Connect()
    {
     DataSource = Registry.GetString(Registry.RootKey.LocalMachine, App.RegKey, "DataSource");

     if (DataSource != string.Empty)
     {
      if (Connect(DataSource))
      {
       ConnString = "Data Source='" + DataSource + "'; Password='" + Password + "';";
       return true;
      }
      else
      {
       if (File.Exists(DataSource))
       {
        if (Connect(DataSource))
        {
         ConnString = "Data Source='" + DataSource + "'; Password='" + Password + "';";
         return true;
        }
        else
        {
         // An existing file is only attached, never overwritten with the template: its data
         // stays, and the caller reports the database as not found.
         if (Create(DataSource, false)) return true;
         else return false;
        }
       }
       else
       {
        // The stored file is gone, so a template copy is written to the same path; if that fails
        // too, a default folder is used.
        if (Create(DataSource, true)) return true;
        else return CreateNew();
       }
      }
     }
     else return CreateNew();
    }

    /// <summary>
    /// Prefers the storage card when its root folder exists, otherwise the device folder. An
    /// existing default file is tried as it is before the template is copied over it.
    /// </summary>
    private static bool CreateNew()
    {
     if (Directory.Exists(@"\Storage Card"))
     {
      if (!Directory.Exists(StorageCardDir))
      {
       Directory.CreateDirectory(StorageCardDir);
      }

      if (Create((StorageCardDir + "\\" + DefaultName), false)) return true;
      else return Create((StorageCardDir + "\\" + DefaultName), true);
     }
     else
     {
      if (!Directory.Exists(DeviceDir))
      {
       Directory.CreateDirectory(DeviceDir);
      }

      if (Create((DeviceDir + "\\" + DefaultName), false)) return true;
      else return Create((DeviceDir + "\\" + DefaultName), true);
     }
    }

    /// <summary>
    /// Copies the template over file when overwrite is set or the file is missing, then test-opens
    /// and attaches it. Any exception, from the copy or the attach, gives false.
    /// </summary>
    public static bool Create(string file, bool overwrite)
    {
     try
     {
      if (overwrite || (!System.IO.File.Exists(file)))
      {
       System.IO.File.Copy((App.Path + "\\" + Template), file, true);
      }

      return Attach(file);
     }
     catch
     {
      return false;
     }
    }

    /// <summary>
    /// After a good open, the path becomes current and is saved under DataSource in the registry,
    /// so the next Connect starts from it.
    /// </summary>
    public static bool Attach(string file)
    {
     if (Connect(file))
     {
      DataSource = file;
      ConnString = "Data Source='" + DataSource + "'; Password='" + Password + "';";
      Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "DataSource", DataSource);

      return true;
     }

     return false;
    }

    private static bool Connect(string file)
    {
     // Opens and closes a throwaway connection only to learn whether the file opens with this
     // password; any failure gives false.
     SqlCeConnection conn = new SqlCeConnection("Data Source='" + file + "'; Password='" + Password + "';");
     try
     {
      conn.Open();
      conn.Close();

      return true;
     }
     catch
     {
      return false;
     }
    }
 }
}
