// Replacement of the Windows calls that Module1 exposes (there is no kernel32 here): files through
// System.IO, libraries through dlopen.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TelsalinNet
{
  public struct HINSTANCE__
  {
    public int unused;
  }

  public static unsafe partial class Module1
  {
    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string file, int mode);

    public static int CopyFileW(char* src, char* dst, int failIfExists)
    {
      try
      {
        File.Copy(new string(src), new string(dst), 0 == failIfExists);
        return 1;
      }
      catch (Exception)
      {
        return 0;
      }
    }

    // Only the delete-on-close flag (0x04000000) is honoured; the file is opened for reading.
    public static void* CreateFileW(char* name, uint access, uint share, void* security, uint disposition, uint flags, void* template)
    {
      FileOptions options = 0 != (flags & 0x04000000u) ? FileOptions.DeleteOnClose : FileOptions.None;
      try
      {
        return SaveObject(new FileStream(new string(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, options));
      }
      catch (Exception)
      {
        return (void*)-1;
      }
    }

    public static HINSTANCE__* LoadLibraryW(char* file)
    {
      return (HINSTANCE__*)dlopen(new string(file), 2 /*RTLD_NOW*/);
    }

    /// <summary>
    /// Windows CloseHandle closes any kernel handle; this stub only disposes a saved IDisposable
    /// and gives 0 for any other saved object.
    /// </summary>
    public static int CloseHandle(void* handle)
    {
      IDisposable d = GetSavedObject(handle) as IDisposable;
      if (null == d) return 0;
      d.Dispose();
      DeleteSavedObject(handle);
      return 1;
    }

    public static int DeleteFileW(char* file)
    {
      try
      {
        File.Delete(new string(file));
        return 1;
      }
      catch (Exception)
      {
        return 0;
      }
    }
  }
}
