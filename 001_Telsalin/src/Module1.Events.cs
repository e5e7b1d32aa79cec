using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelsalinNet
{
  // Events, exceptions, threads and the small services.
  public static unsafe partial class Module1
  {
    public static int _SetEventHandler(sTelsalinInterfaces* sd, Type type, object o, int idx, Hashtable events, int inst, int cls, char* name, char* fn)
    {
      throw new NotImplementedException();
    }

    public static void _RemoveAllEvents(object o, Hashtable events)
    {
      throw new NotImplementedException();
    }

    public static int _RaiseEvent(sTelsalinInterfaces* sd, void* handle, char* name, LOCALP* args)
    {
      throw new NotImplementedException();
    }

    public static int _GetEventArgs(sTelsalinInterfaces* sd, void* handle, char* name, LOCALP* args, void** iargs, void** imethod)
    {
      throw new NotImplementedException();
    }

    public static void* _CreateTelsalinException(int error, char* msg, char* stack, char* source)
    {
      throw new NotImplementedException();
    }

    public static void* _CreateException(LOCALP* lp)
    {
      throw new NotImplementedException();
    }

    public static void _DisplayException(sTelsalinInterfaces* sd, Exception e, int debug)
    {
      throw new NotImplementedException();
    }

    public static Pocket* _GetNthStackSection(sTelsalinInterfaces* sd, int n)
    {
      throw new NotImplementedException();
    }

    public static void _InSysError()
    {
      throw new NotImplementedException();
    }

    public static void _BridgeStop()
    {
      throw new NotImplementedException();
    }

    public static int _CreateNetThread(sTelsalinInterfaces* sd, void* map)
    {
      throw new NotImplementedException();
    }

    public static int _AbortNetThread(void* map)
    {
      throw new NotImplementedException();
    }

    public static Pocket* _ReadUnicodeFile(sTelsalinInterfaces* sd, string file, int bytes)
    {
      throw new NotImplementedException();
    }

    public static IntPtr WinFormsGetControlHandle(object o)
    {
      throw new NotImplementedException();
    }
  }
}
