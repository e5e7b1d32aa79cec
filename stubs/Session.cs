// Stand-in for a session of the Telsalin interpreter (host program, not rebuilt). It fills the
// interface table that the interpreter hands to the bridge; its APL functions are C# handlers
// registered by name, its fields a table of values, and what it shows is kept in Shown.
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;
using TelsalinNet;

namespace TelsalinHost
{
  public unsafe class Session
  {
    // An APL function of instance inst or class cls, called with its argument: an event's handler gets
    // object[] { sender, args }. RunThread calls the one registered as "RunThread" with the map.
    public delegate object AplFunction(int inst, int cls, object args);

    public sTelsalinInterfaces* Table;
    public Hashtable Functions = new Hashtable();
    public Hashtable Fields = new Hashtable();
    public StringBuilder Shown = new StringBuilder();
    public ArrayList Instances = new ArrayList();
    private Delegate[] keep;

    public Session()
    {
      CallFunctionFn call = CallFunction;
      AccessFieldFn field = AccessField;
      DisplayFn display = Display;
      RunThreadFn thread = RunThread;
      UnloadDomainFn unload = UnloadDomain;
      NewInstanceFn make = NewInstance;
      keep = new Delegate[] { call, field, display, thread, unload, make };
      Table = (sTelsalinInterfaces*)Marshal.AllocHGlobal(sizeof(sTelsalinInterfaces));
      Table->CallFunction = Marshal.GetFunctionPointerForDelegate(call);
      Table->AccessField = Marshal.GetFunctionPointerForDelegate(field);
      Table->Display = Marshal.GetFunctionPointerForDelegate(display);
      Table->RunThread = Marshal.GetFunctionPointerForDelegate(thread);
      Table->UnloadDomain = Marshal.GetFunctionPointerForDelegate(unload);
      Table->NewInstance = Marshal.GetFunctionPointerForDelegate(make);
    }

    public void Register(string name, AplFunction fn)
    {
      Functions[name] = fn;
    }

    // A handler that throws is an APL error: 11 and its message.
    private int CallFunction(sTelsalinInterfaces* sd, int inst, int cls, char* name, char* prop, Pocket* args, Pocket** result)
    {
      AplFunction fn = Functions[new string(name)] as AplFunction;
      try
      {
        if (null == fn)
          throw new MissingMethodException("VALUE ERROR: " + new string(name));
        *result = Pocket.Make(fn(inst, cls, Pocket.Value(args)));
        return 0;
      }
      catch (Exception e)
      {
        *result = Pocket.Make(e.Message);
        return 11;
      }
    }

    private int AccessField(sTelsalinInterfaces* sd, int inst, int cls, char* name, Pocket* value, Pocket** result)
    {
      string s = new string(name);
      if (null != value)
        Fields[s] = Pocket.Value(value);
      *result = Pocket.Make(Fields[s]);
      return 0;
    }

    private void Display(sTelsalinInterfaces* sd, char* text)
    {
      lock (Shown)
      {
        Shown.AppendLine(new string(text));
      }
    }

    private int RunThread(sTelsalinInterfaces* sd, void* map)
    {
      AplFunction fn = Functions["RunThread"] as AplFunction;
      return null == fn ? 0 : Convert.ToInt32(fn(0, 0, (long)map));
    }

    private void UnloadDomain(sTelsalinInterfaces* sd, char* domain, char* ass)
    {
      Display(sd, "unload " + new string(domain) + " " + new string(ass));
    }

    // A new instance is the class's name in Instances; its index counts from 1.
    private int NewInstance(sTelsalinInterfaces* sd, char* name, Pocket* ws, Pocket** result)
    {
      lock (Instances)
        *result = Pocket.Make(Instances.Add(new string(name)) + 1);
      return 0;
    }

    private void Display(sTelsalinInterfaces* sd, string text)
    {
      fixed (char* p = text)
        Display(sd, p);
    }
  }
}
