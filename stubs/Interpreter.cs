// Stand-in for the structures of the Telsalin interpreter, the host program that loads the bridge.
// The interpreter is not rebuilt: these hold just what the bridge reads and writes.
using System;
using System.Runtime.InteropServices;

namespace TelsalinNet
{
  // <summary>
  // Pocket - an APL array. The stand-in keeps the array's value as a .NET value behind a GCHandle:
  // a number, a string for a character vector, object[] for a nested vector, the object itself for a
  // .NET reference.
  // </summary>
  public unsafe struct Pocket
  {
    public IntPtr value;

    public static Pocket* Make(object o)
    {
      Pocket* p = (Pocket*)Marshal.AllocHGlobal(sizeof(Pocket));
      p->value = GCHandle.ToIntPtr(GCHandle.Alloc(o));
      return p;
    }

    public static object Value(Pocket* p)
    {
      return null == p ? null : GCHandle.FromIntPtr(p->value).Target;
    }

    public static void Free(Pocket* p)
    {
      if (null == p) return;
      GCHandle.FromIntPtr(p->value).Free();
      Marshal.FreeHGlobal((IntPtr)p);
    }
  }

  // <summary>
  // LOCALP - a local pointer. Its first field is the Pocket** through which arguments are read and
  // results are stored; here it points at the slot that follows it.
  // </summary>
  public unsafe struct LOCALP
  {
    public Pocket** pp;
    public Pocket* slot;

    public static LOCALP* Make(object o)
    {
      LOCALP* lp = (LOCALP*)Marshal.AllocHGlobal(sizeof(LOCALP));
      lp->pp = &lp->slot;
      lp->slot = Pocket.Make(o);
      return lp;
    }

    public static object Value(LOCALP* lp)
    {
      return Pocket.Value(*lp->pp);
    }
  }

  // <summary>
  // tagNET_FROM_APL - the block that FindMethodMatch and FindPropMatch read and fill.
  // </summary>
  public unsafe struct tagNET_FROM_APL
  {
    public void* handle;   // the object or type whose member is looked for
    public void* type;     // its type when given
    public char* name;     // the member's name
    public LOCALP* args;   // the APL arguments
    public void* match;    // the handle of the member that fits, filled by the bridge
  }

  // Entries of the interface table. A non-zero result is an APL error number, with its message in
  // *result.
  public unsafe delegate int CallFunctionFn(sTelsalinInterfaces* sd, int inst, int cls, char* name, char* prop, Pocket* args, Pocket** result);
  public unsafe delegate int AccessFieldFn(sTelsalinInterfaces* sd, int inst, int cls, char* name, Pocket* value, Pocket** result);
  public unsafe delegate void DisplayFn(sTelsalinInterfaces* sd, char* text);
  public unsafe delegate int RunThreadFn(sTelsalinInterfaces* sd, void* map);
  public unsafe delegate void UnloadDomainFn(sTelsalinInterfaces* sd, char* domain, char* ass);
  public unsafe delegate int NewInstanceFn(sTelsalinInterfaces* sd, char* name, Pocket* ws, Pocket** result);

  // <summary>
  // sTelsalinInterfaces - the interpreter's interface table: what the bridge calls back.
  // CallFunction runs an APL function, or a property when prop is given, of an instance or class;
  // AccessField reads (value null) or writes a field; Display shows text in the session; RunThread
  // runs an APL thread; UnloadDomain tells the interpreter that a domain unloads; NewInstance makes an
  // instance of the named class of the workspace ws (its bytes), its index in *result.
  // </summary>
  public struct sTelsalinInterfaces
  {
    public IntPtr CallFunction;
    public IntPtr AccessField;
    public IntPtr Display;
    public IntPtr RunThread;
    public IntPtr UnloadDomain;
    public IntPtr NewInstance;
  }
}
