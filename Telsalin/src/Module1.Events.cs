using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TelsalinNet
{
  // Events, exceptions, threads and the small services.
  public static unsafe partial class Module1
  {
    // The .NET threads that run the interpreter's threads, by map.
    private static Hashtable threads = new Hashtable();

    // <summary>
    // Callback - runs APL for .NET: Fire runs APL function fn of inst/cls with the arguments as one
    // nested vector; Run runs the interpreter's thread of map.
    // </summary>
    private class Callback
    {
      public sTelsalinInterfaces* sd;
      public int inst;
      public int cls;
      public string fn;
      public Type rslt;
      public void* map;

      // <summary>
      // Fire - the APL result as the delegate's result type, through SyncCall (an APL error is thrown
      // as a TelsalinErrorException with its number and message).
      // </summary>
      public object Fire(object[] args)
      {
        return SyncCall(sd, inst, cls, 0, fn, null, args, Utils.IsVoid(rslt) ? null : rslt);
      }

      // <summary>
      // Run - runs the thread of map through RunThread; a thread that ends leaves the table.
      // </summary>
      public void Run()
      {
        ((RunThreadFn)Marshal.GetDelegateForFunctionPointer(sd->RunThread, typeof(RunThreadFn)))(sd, map);
        lock (threads)
          threads.Remove((long)map);
      }
    }

    // <summary>
    // Handler - a delegate of the event's type that hands all its arguments, as object[], to cb.Fire.
    // </summary>
    private static Delegate Handler(Type type, Callback cb)
    {
      MethodInfo invoke = type.GetMethod("Invoke");
      Type[] pars = ParamTypes(invoke);
      Type[] types = new Type[pars.Length + 1];
      types[0] = typeof(Callback);
      pars.CopyTo(types, 1);
      cb.rslt = invoke.ReturnType;
      DynamicMethod dm = new DynamicMethod("Fire", invoke.ReturnType, types, typeof(Callback), true);
      ILGenerator il = dm.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      ArgArray(il, pars);
      il.Emit(OpCodes.Call, typeof(Callback).GetMethod("Fire"));
      Return(il, cb.rslt);
      return dm.CreateDelegate(type, cb);
    }

    // <summary>
    // SetEventHandler - attaches to event name a handler that runs APL function fn of inst/cls with
    // the event's arguments (object[] { sender, e }), recorded in events under the event's name in place
    // of the one recorded before; an empty fn only takes that one off. 1, or 0 for no such event.
    // idx is not needed: the handler reaches APL through inst and cls.
    // </summary>
    public static int _SetEventHandler(sTelsalinInterfaces* sd, Type type, object o, int idx, Hashtable events, int inst, int cls, char* name, char* fn)
    {
      EventInfo ev = type.GetEvent(new string(name));
      if (null == ev)
        return 0;
      if (null != events[ev.Name])
        ev.RemoveEventHandler(o, (Delegate)events[ev.Name]);
      events.Remove(ev.Name);
      Callback cb = new Callback();
      cb.sd = sd;
      cb.inst = inst;
      cb.cls = cls;
      cb.fn = new string(fn);
      if (0 == cb.fn.Length)
        return 1;
      Delegate d = Handler(ev.EventHandlerType, cb);
      ev.AddEventHandler(o, d);
      events[ev.Name] = d;
      return 1;
    }

    // <summary>
    // RemoveAllEvents - takes every handler recorded in events off the object and empties the table.
    // </summary>
    public static void _RemoveAllEvents(object o, Hashtable events)
    {
      foreach (DictionaryEntry e in events)
        o.GetType().GetEvent((string)e.Key).RemoveEventHandler(o, (Delegate)e.Value);
      events.Clear();
    }

    // <summary>
    // ArgsFor - the arguments in lp (null none, object[] the list, else one) as m's parameter types.
    // </summary>
    private static object[] ArgsFor(sTelsalinInterfaces* sd, LOCALP* lp, MethodInfo m)
    {
      Type[] types = ParamTypes(m);
      object[] rslt = Args(sd, PP(lp));
      int i = 0;
      while (i < rslt.Length)
      {
        rslt[i] = ToType(ToApl(rslt[i]), types[i]);
        i++;
      }
      return rslt;
    }

    // <summary>
    // RaiseEvent - invokes the delegate kept in the field of the event's name (public or not, in the
    // type or a base; static when the handle holds a Type) with the arguments in args converted to its
    // parameter types. 1 when raised, 0 when no handler is attached.
    // </summary>
    public static int _RaiseEvent(sTelsalinInterfaces* sd, void* handle, char* name, LOCALP* args)
    {
      object o = GetSavedObject(handle);
      FieldInfo f = null;
      for (Type t = GetSavedType(o, null); null == f && null != t; t = t.BaseType)
        f = t.GetField(new string(name), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      Delegate d = null != f ? f.GetValue(o is Type ? null : o) as Delegate : null;
      if (null == d)
        return 0;
      d.DynamicInvoke(ArgsFor(sd, args, f.FieldType.GetMethod("Invoke")));
      return 1;
    }

    // <summary>
    // GetEventArgs - the handles of the arguments in args, converted for event name's delegate, and of
    // its Invoke method. 1, or 0 for no such event.
    // </summary>
    public static int _GetEventArgs(sTelsalinInterfaces* sd, void* handle, char* name, LOCALP* args, void** iargs, void** imethod)
    {
      EventInfo ev = GetSavedType(GetSavedObject(handle), null).GetEvent(new string(name));
      if (null == ev)
        return 0;
      MethodInfo m = ev.EventHandlerType.GetMethod("Invoke");
      *iargs = SaveObject(ArgsFor(sd, args, m));
      *imethod = SaveObject(m);
      return 1;
    }

    // <summary>
    // CreateTelsalinException - the handle of a TelsalinErrorException with the APL error's number (its
    // HResult), message, stack and source.
    // </summary>
    public static void* _CreateTelsalinException(int error, char* msg, char* stack, char* source)
    {
      return SaveObject(new TelsalinErrorException(error, msg, stack, source));
    }

    // <summary>
    // CreateException - the handle of the exception object in lp, or of an Exception with its text.
    // </summary>
    public static void* _CreateException(LOCALP* lp)
    {
      object v = PockToType(Bridge._sdyalog, lp->pp, 0, null);
      return SaveObject(v as Exception ?? new Exception(Convert.ToString(v)));
    }

    // <summary>
    // DisplayException - shows "type: message" in the session; with the ADOC.DUMP bit of debug, its
    // stack too, then each inner exception the same way.
    // </summary>
    public static void _DisplayException(sTelsalinInterfaces* sd, Exception e, int debug)
    {
      StringBuilder s = new StringBuilder();
      while (null != e)
      {
        s.AppendLine(e.GetType().FullName + ": " + e.Message);
        if (0 == (debug & ADOC.DUMP))
          break;
        s.AppendLine(e.StackTrace);
        e = e.InnerException;
      }
      fixed (char* p = s.ToString().TrimEnd())
        ((DisplayFn)Marshal.GetDelegateForFunctionPointer(sd->Display, typeof(DisplayFn)))(sd, p);
    }

    // <summary>
    // GetNthStackSection - frame n (from 0) of the .NET stack that called the bridge, as
    // "Type.Method"; null past its end.
    // </summary>
    public static Pocket* _GetNthStackSection(sTelsalinInterfaces* sd, int n)
    {
      StackTrace st = new StackTrace(1);
      int i = 0;
      while (i < st.FrameCount && typeof(ToTelsalinDelegates) == st.GetFrame(i).GetMethod().DeclaringType)
        i++;
      if (i + n >= st.FrameCount)
        return null;
      MethodBase m = st.GetFrame(i + n).GetMethod();
      return ObjectToPock(sd, m.DeclaringType.FullName + "." + m.Name);
    }

    // <summary>
    // InSysError - the interpreter has met a system error: as BridgeStop, no .NET thread goes on
    // running its threads.
    // </summary>
    public static void _InSysError()
    {
      _BridgeStop();
    }

    // <summary>
    // BridgeStop - the interpreter stops using the bridge: ends every thread CreateNetThread started.
    // </summary>
    public static void _BridgeStop()
    {
      Thread[] all;
      lock (threads)
      {
        all = new Thread[threads.Count];
        threads.Values.CopyTo(all, 0);
        threads.Clear();
      }
      foreach (Thread t in all)
        t.Abort();
    }

    // <summary>
    // CreateNetThread - starts a background .NET thread that runs the interpreter's thread of map
    // through RunThread; its managed id.
    // </summary>
    public static int _CreateNetThread(sTelsalinInterfaces* sd, void* map)
    {
      Callback cb = new Callback();
      cb.sd = sd;
      cb.map = map;
      Thread t = new Thread(cb.Run);
      t.IsBackground = true;
      lock (threads)
        threads[(long)map] = t;
      t.Start();
      return t.ManagedThreadId;
    }

    // <summary>
    // AbortNetThread - ends the thread that runs map: 1, or 0 when map has no running thread.
    // </summary>
    public static int _AbortNetThread(void* map)
    {
      Thread t;
      lock (threads)
      {
        t = threads[(long)map] as Thread;
        threads.Remove((long)map);
      }
      if (null == t)
        return 0;
      t.Abort();
      return 1;
    }

    // <summary>
    // ReadUnicodeFile - at most bytes bytes of the file as a character vector: UTF-16 (either order) or
    // UTF-8 by the byte-order mark, UTF-8 without one.
    // </summary>
    public static Pocket* _ReadUnicodeFile(sTelsalinInterfaces* sd, string file, int bytes)
    {
      using (FileStream fs = File.OpenRead(file))
      {
        byte[] buf = new BinaryReader(fs).ReadBytes((int)Math.Min(bytes, fs.Length));
        return ObjectToPock(sd, new StreamReader(new MemoryStream(buf), Encoding.UTF8, true).ReadToEnd());
      }
    }

    // <summary>
    // WinFormsGetControlHandle - the Control's window handle (made when it has none yet).
    // </summary>
    public static IntPtr WinFormsGetControlHandle(object o)
    {
      return ((Control)o).Handle;
    }
  }
}
