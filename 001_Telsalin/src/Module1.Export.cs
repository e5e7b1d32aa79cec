using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelsalinNet
{
  // APL classes exported as a .NET assembly, and .NET calling back into APL.
  public static unsafe partial class Module1
  {
    public static void* _NewWorkspace(sTelsalinInterfaces* sd, char* name, char* wsid, char* file, int flags, int ptrs, int isolation)
    {
      throw new NotImplementedException();
    }

    public static void* _NewNamespace(void* hWS, void* hNS, LOCALP* cls, int id, char* name, char* @base, char* ints, char* file, void* asms, int dbg)
    {
      throw new NotImplementedException();
    }

    public static int _EmitFunction(void* ws, void* ns, LOCALP* fn)
    {
      throw new NotImplementedException();
    }

    public static int _EmitField(void* ws, void* ns, LOCALP* fld, ulong flags)
    {
      throw new NotImplementedException();
    }

    public static int _EmitEvent(void* ws, void* ns, LOCALP* ev)
    {
      throw new NotImplementedException();
    }

    public static int _FinalizeNamespace(void* hEmit)
    {
      throw new NotImplementedException();
    }

    public static void* _FinalizeWorkspace(void* hEmit, char* name, char* resource, char* wsid)
    {
      throw new NotImplementedException();
    }

    public static object _GetTypeBuilder(void* handle)
    {
      throw new NotImplementedException();
    }

    public static void _EmitClearAppDomain()
    {
      throw new NotImplementedException();
    }

    public static object SyncCall(sTelsalinInterfaces* sd, int t_idx, int idx_class, Int64 thunks, string name, string propName, object args, Type rsltType)
    {
      throw new NotImplementedException();
    }

    public static object SyncAccessField(sTelsalinInterfaces* sd, int idx, int idx_class, Int64 thunks, string field, object value, Type type)
    {
      throw new NotImplementedException();
    }

    public static void SyncUnloadDomain(sTelsalinInterfaces* sd, Int64 thunks, char* domain, char* ass)
    {
      throw new NotImplementedException();
    }
  }
}

public partial class ToTelsalin
{
  // <summary>
  // _ToTelsalin - attaches a new instance of the APL class to the interpreter that runs in this
  // process; non-zero on success.
  // </summary>
  private int _ToTelsalin(Assembly ass, string name, int dbg, Type t)
  {
    throw new NotImplementedException();
  }
}
