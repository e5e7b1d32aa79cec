using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace TelsalinNet
{
  // <summary>
  // Module1 - the bridge's work. This part holds the handle table and the small services the other
  // parts rest on.
  // </summary>
  public static unsafe partial class Module1
  {
    // Handles are numbers from 1 up; each live one maps to the object it keeps alive.
    private static Hashtable handles = new Hashtable();
    private static long lastHandle = 0;

    // The bridge that the interpreter of this process created, set by SetThunks.
    public static ToTelsalinDelegates Bridge;

    // <summary>
    // SaveObject - keeps the object alive and returns its handle.
    // </summary>
    public static void* SaveObject(object o)
    {
      lock (handles)
      {
        lastHandle++;
        handles[lastHandle] = o;
        return (void*)lastHandle;
      }
    }

    // <summary>
    // GetSavedObject - the object saved under a handle; null for a null or deleted handle.
    // </summary>
    public static object GetSavedObject(void* handle)
    {
      lock (handles)
      {
        return handles[(long)handle];
      }
    }

    // <summary>
    // GetSavedType - the Type saved under type when given, else the object if it is a Type, else its
    // type; null for neither.
    // </summary>
    public static Type GetSavedType(object o, void* type)
    {
      if (null != type)
        return GetSavedObject(type) as Type;
      if (o is Type)
        return (Type)o;
      return null != o ? o.GetType() : null;
    }

    public static void DeleteSavedObject(void* handle)
    {
      lock (handles)
      {
        handles.Remove((long)handle);
      }
    }

    // <summary>
    // DupSavedObject - a second handle to the same object; it lives on when the first is deleted.
    // </summary>
    public static void* DupSavedObject(void* handle)
    {
      return SaveObject(GetSavedObject(handle));
    }

    // <summary>
    // IsAllocated - 1 while the handle is live, else 0.
    // </summary>
    public static int IsAllocated(void* handle)
    {
      lock (handles)
      {
        return handles.ContainsKey((long)handle) ? 1 : 0;
      }
    }

    public static char* StringToHGlobal(string s)
    {
      return (char*)Marshal.StringToHGlobalUni(s);
    }

    public static void FreeHGlobal(char* p)
    {
      Marshal.FreeHGlobal((IntPtr)p);
    }
  }

  public static class Utils
  {
    public static bool IsVoid(Type t)
    {
      return typeof(void) == t;
    }

    public static bool ObjectIsArray(object o)
    {
      return o is Array;
    }
  }

  public enum TypeFlags : uint
  {
    IsInterface = 1,
    IsSealed = 2
  }

  // Debug bits of DisplayException: DUMP shows the stack and the inner exceptions too.
  public static class ADOC
  {
    public const int DUMP = 1;
  }

  public enum tagNET_TO_APL
  {
    YIELD_CLEANUP = 1   // PockToType frees the array once converted
  }

  public class ByRefException : Exception
  {
  }
}
