using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using TelsalinNet;

namespace TelsalinNet
{
  // APL classes exported as a .NET assembly, and .NET calling back into APL.
  public static unsafe partial class Module1
  {
    // <summary>
    // Emitter - what a workspace or class handle of the Emit calls holds: the assembly and the file
    // it is written to; for a class, its full name, type, the field of its ToTelsalin and its
    // constructor.
    // </summary>
    private class Emitter
    {
      public AssemblyBuilder Ass;
      public ModuleBuilder Mod;
      public string Out;
      public string Name;
      public TypeBuilder Type;
      public FieldBuilder Link;
      public ConstructorBuilder Ctor;
    }

    // The classes built so far, by full name; NewNamespace looks base types up here first.
    private static Hashtable built = new Hashtable();

    // <summary>
    // _NewWorkspace - starts the assembly named name that FinalizeWorkspace writes to the file file,
    // with a TelsalinIsolationAttribute of isolation; the handle to give the other Emit calls.
    // wsid, flags and ptrs are not needed here (the workspace's bytes are read when finalized).
    // </summary>
    public static void* _NewWorkspace(sTelsalinInterfaces* sd, char* name, char* wsid, char* file, int flags, int ptrs, int isolation)
    {
      Emitter ws = new Emitter();
      ws.Out = Path.GetFullPath(new string(file));
      ws.Ass = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(new string(name)), AssemblyBuilderAccess.Save, Path.GetDirectoryName(ws.Out));
      ws.Mod = ws.Ass.DefineDynamicModule(new string(name), Path.GetFileName(ws.Out));
      ws.Ass.SetCustomAttribute(Attr(typeof(TelsalinIsolationAttribute), isolation));
      return SaveObject(ws);
    }

    // <summary>
    // _NewNamespace - starts the public class name (named hNS's class name, a dot and name when hNS
    // is given) of the workspace hWS. Its base is the type named base (a class built so far, else
    // one found by _IsType in asms; object when empty); it implements the interfaces named in ints,
    // separated by commas. It carries a TelsalinSourceFileAttribute of file and a
    // TelsalinDebugAttribute of dbg. Its public constructor runs the base's constructor with no
    // arguments, then makes its ToTelsalin: new ToTelsalin(assembly, name, dbg, type, cctor, init).
    // cls holds object[] { cctor, init }: the names of those APL functions, null for none.
    // id is not needed here. The handle to give the Emit calls of the class's members.
    // </summary>
    public static void* _NewNamespace(void* hWS, void* hNS, LOCALP* cls, int id, char* name, char* @base, char* ints, char* file, void* asms, int dbg)
    {
      Emitter ws = (Emitter)GetSavedObject(hWS);
      Emitter ns = new Emitter();
      object[] d = Desc(cls);
      string b = new string(@base);
      ns.Name = (null == hNS ? "" : ((Emitter)GetSavedObject(hNS)).Name + ".") + new string(name);
      ns.Type = ws.Mod.DefineType(ns.Name, TypeAttributes.Public | TypeAttributes.Class, "" == b ? typeof(object) : FindType(asms, b));
      foreach (string i in new string(ints).Split(','))
        if ("" != i)
          ns.Type.AddInterfaceImplementation(FindType(asms, i));
      ns.Type.SetCustomAttribute(Attr(typeof(TelsalinSourceFileAttribute), new string(file)));
      ns.Type.SetCustomAttribute(Attr(typeof(TelsalinDebugAttribute), dbg));
      ns.Link = ns.Type.DefineField("_telsalin", typeof(ToTelsalin), FieldAttributes.Private);
      ns.Ctor = ns.Type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, Type.EmptyTypes);
      Emitter e = built[b] as Emitter;
      ILGenerator il = ns.Ctor.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Call, null != e ? e.Ctor : ns.Type.BaseType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null));
      il.Emit(OpCodes.Ldarg_0);
      TypeOf(il, ns.Type);
      il.Emit(OpCodes.Callvirt, typeof(Type).GetProperty("Assembly").GetGetMethod());
      il.Emit(OpCodes.Ldstr, ns.Name);
      il.Emit(OpCodes.Ldc_I4, dbg);
      TypeOf(il, ns.Type);
      Str(il, d[0] as string);
      Str(il, d[1] as string);
      il.Emit(OpCodes.Newobj, typeof(ToTelsalin).GetConstructor(new Type[] { typeof(Assembly), typeof(string), typeof(int), typeof(Type), typeof(string), typeof(string) }));
      il.Emit(OpCodes.Stfld, ns.Link);
      il.Emit(OpCodes.Ret);
      built[ns.Name] = ns;
      return SaveObject(ns);
    }

    // <summary>
    // _EmitFunction - adds to the class ns a method that runs the APL function through the class's
    // ToTelsalin: Call(name, null, 0, its arguments as object[], its result type or null for none).
    // fn holds object[] { name, result type (null: none), argument types, argument names,
    // attributes (a MethodAttributes number) }, the types as .NET Types. 1 when done.
    // </summary>
    public static int _EmitFunction(void* ws, void* ns, LOCALP* fn)
    {
      Emitter e = (Emitter)GetSavedObject(ns);
      object[] d = Desc(fn);
      FunctionDefinition f = new FunctionDefinition();
      f.Name = (string)d[0];
      f.ReturnType = null == d[1] ? typeof(void) : (Type)d[1];
      f.ArgTypes = new Type[((object[])d[2]).Length];
      Array.Copy((object[])d[2], f.ArgTypes, f.ArgTypes.Length);
      f.ArgNames = new string[f.ArgTypes.Length];
      Array.Copy((object[])d[3], f.ArgNames, f.ArgNames.Length);
      f.atts = (MethodAttributes)Convert.ToInt32(d[4]);
      MethodBuilder m = e.Type.DefineMethod(f.Name, f.atts, f.ReturnType, f.ArgTypes);
      ILGenerator il = m.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, e.Link);
      il.Emit(OpCodes.Ldstr, f.Name);
      il.Emit(OpCodes.Ldnull);
      il.Emit(OpCodes.Ldc_I4_0);
      ArgArray(il, f.ArgTypes);
      int i = 0;
      while (i < f.ArgTypes.Length)
      {
        m.DefineParameter(i + 1, ParameterAttributes.None, f.ArgNames[i]);
        i++;
      }
      TypeOf(il, f.ReturnType);
      il.Emit(OpCodes.Callvirt, typeof(ToTelsalin).GetMethod("Call"));
      Return(il, f.ReturnType);
      return 1;
    }

    // <summary>
    // _EmitField - adds to the class ns a public property that reads and writes the APL field through
    // the class's ToTelsalin: GetTriggeredField(0, name, type), SetTriggeredField(0, name, value,
    // type). fld holds object[] { name, type } or object[] { name, type, initial value }; an initial
    // value is kept, serialized, in an InitialFieldValue attribute of the property. flags is not
    // needed here. 1 when done.
    // </summary>
    public static int _EmitField(void* ws, void* ns, LOCALP* fld, ulong flags)
    {
      Emitter e = (Emitter)GetSavedObject(ns);
      object[] d = Desc(fld);
      string name = (string)d[0];
      Type t = (Type)d[1];
      PropertyBuilder p = e.Type.DefineProperty(name, PropertyAttributes.None, t, null);
      if (2 < d.Length)
      {
        MemoryStream s = new MemoryStream();
        new BinaryFormatter().Serialize(s, d[2]);
        p.SetCustomAttribute(Attr(typeof(InitialFieldValue), s.ToArray()));
      }
      MethodBuilder m = Accessor(e, "get_" + name, t, Type.EmptyTypes);
      ILGenerator il = m.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, e.Link);
      il.Emit(OpCodes.Ldc_I4_0);
      il.Emit(OpCodes.Ldstr, name);
      TypeOf(il, t);
      il.Emit(OpCodes.Callvirt, typeof(ToTelsalin).GetMethod("GetTriggeredField"));
      Return(il, t);
      p.SetGetMethod(m);
      m = Accessor(e, "set_" + name, typeof(void), new Type[] { t });
      il = m.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, e.Link);
      il.Emit(OpCodes.Ldc_I4_0);
      il.Emit(OpCodes.Ldstr, name);
      il.Emit(OpCodes.Ldarg_1);
      Box(il, t);
      TypeOf(il, t);
      il.Emit(OpCodes.Callvirt, typeof(ToTelsalin).GetMethod("SetTriggeredField"));
      il.Emit(OpCodes.Ret);
      p.SetSetMethod(m);
      return 1;
    }

    // <summary>
    // _EmitEvent - adds to the class ns a public event whose delegate is kept in a private field of
    // the event's own name, where RaiseEvent finds it. ev holds object[] { name, delegate type }.
    // 1 when done.
    // </summary>
    public static int _EmitEvent(void* ws, void* ns, LOCALP* ev)
    {
      Emitter e = (Emitter)GetSavedObject(ns);
      object[] d = Desc(ev);
      FieldBuilder f = e.Type.DefineField((string)d[0], (Type)d[1], FieldAttributes.Private);
      EventBuilder b = e.Type.DefineEvent((string)d[0], EventAttributes.None, (Type)d[1]);
      b.SetAddOnMethod(Handlers(e, f, "add_", "Combine"));
      b.SetRemoveOnMethod(Handlers(e, f, "remove_", "Remove"));
      return 1;
    }

    // <summary>
    // _FinalizeNamespace - completes the class; 1.
    // </summary>
    public static int _FinalizeNamespace(void* hEmit)
    {
      ((Emitter)GetSavedObject(hEmit)).Type.CreateType();
      return 1;
    }

    // <summary>
    // _FinalizeWorkspace - writes the assembly to its file, with the bytes of the workspace file wsid
    // in a BinaryAttribute and the Win32 resource file resource when given; the handle of the file's
    // full name. name is not needed here (NewWorkspace named the file).
    // </summary>
    public static void* _FinalizeWorkspace(void* hEmit, char* name, char* resource, char* wsid)
    {
      Emitter ws = (Emitter)GetSavedObject(hEmit);
      ws.Ass.SetCustomAttribute(Attr(typeof(BinaryAttribute), File.ReadAllBytes(new string(wsid))));
      if (null != resource)
        ws.Ass.DefineUnmanagedResource(new string(resource));
      ws.Ass.Save(Path.GetFileName(ws.Out));
      return SaveObject(ws.Out);
    }

    // <summary>
    // _GetTypeBuilder - the TypeBuilder of a class handle (null for a workspace).
    // </summary>
    public static object _GetTypeBuilder(void* handle)
    {
      return ((Emitter)GetSavedObject(handle)).Type;
    }

    // <summary>
    // _EmitClearAppDomain - forgets the classes built so far.
    // </summary>
    public static void _EmitClearAppDomain()
    {
      built.Clear();
    }

    // <summary>
    // SyncCall - runs the APL function name (the property propName when given) of instance t_idx,
    // class idx_class, through the interface table with the arguments args; its result as rsltType
    // (as it is when null). An APL error is thrown with its message; with no interpreter (sd null) a
    // TelsalinLoadException says so. thunks is not needed: the table is sd.
    // </summary>
    public static object SyncCall(sTelsalinInterfaces* sd, int t_idx, int idx_class, Int64 thunks, string name, string propName, object args, Type rsltType)
    {
      if (null == sd)
        throw NoInterpreter();
      Pocket* a = ObjectToPock(sd, args);
      Pocket* r = null;
      int err;
      fixed (char* n = name)
      fixed (char* p = propName)
        err = ((CallFunctionFn)Marshal.GetDelegateForFunctionPointer(sd->CallFunction, typeof(CallFunctionFn)))(sd, t_idx, idx_class, n, p, a, &r);
      Pocket.Free(a);
      return Result(sd, err, &r, rsltType);
    }

    // <summary>
    // SyncAccessField - reads (value null) or writes the APL field of instance idx (0: idx_class's),
    // class idx_class, through the interface table; its value as type. Errors as SyncCall's.
    // </summary>
    public static object SyncAccessField(sTelsalinInterfaces* sd, int idx, int idx_class, Int64 thunks, string field, object value, Type type)
    {
      if (null == sd)
        throw NoInterpreter();
      Pocket* v = null == value ? null : ObjectToPock(sd, value);
      Pocket* r = null;
      int err;
      fixed (char* f = field)
        err = ((AccessFieldFn)Marshal.GetDelegateForFunctionPointer(sd->AccessField, typeof(AccessFieldFn)))(sd, 0 != idx ? idx : idx_class, idx_class, f, v, &r);
      Pocket.Free(v);
      return Result(sd, err, &r, type);
    }

    // <summary>
    // SyncUnloadDomain - tells the interpreter that the domain holding the assembly ass unloads.
    // </summary>
    public static void SyncUnloadDomain(sTelsalinInterfaces* sd, Int64 thunks, char* domain, char* ass)
    {
      ((UnloadDomainFn)Marshal.GetDelegateForFunctionPointer(sd->UnloadDomain, typeof(UnloadDomainFn)))(sd, domain, ass);
    }

    // <summary>
    // Result - the APL result of a call as the type, the array freed; a non-zero err is an APL error,
    // thrown with its number and message.
    // </summary>
    private static object Result(sTelsalinInterfaces* sd, int err, Pocket** r, Type type)
    {
      object v = PockToType(sd, r, (int)tagNET_TO_APL.YIELD_CLEANUP, 0 != err ? typeof(string) : type);
      if (0 != err)
        fixed (char* m = (string)v)
          throw new TelsalinErrorException(err, m, null, null);
      return v;
    }

    private static Exception NoInterpreter()
    {
      fixed (char* m = "no Telsalin interpreter runs in this process")
        return new TelsalinLoadException(m);
    }

    // <summary>
    // FindType - the class built so far, else the type _IsType finds in asms, of that name.
    // </summary>
    private static Type FindType(void* asms, string name)
    {
      Emitter e = built[name] as Emitter;
      if (null != e)
        return e.Type;
      fixed (char* p = name)
        return _IsType(asms, p);
    }

    // Desc - the object[] that describes a member in a LOCALP.
    private static object[] Desc(LOCALP* lp)
    {
      return (object[])PockToType(null, lp->pp, 0, typeof(object[]));
    }

    private static CustomAttributeBuilder Attr(Type t, object arg)
    {
      return new CustomAttributeBuilder(t.GetConstructors()[0], new object[] { arg });
    }

    private static MethodBuilder Accessor(Emitter e, string name, Type type, Type[] args)
    {
      return e.Type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, type, args);
    }

    // <summary>
    // Handlers - the add or remove method of the event kept in f: f = (its type)Delegate.how(f, value).
    // </summary>
    private static MethodBuilder Handlers(Emitter e, FieldBuilder f, string prefix, string how)
    {
      MethodBuilder m = Accessor(e, prefix + f.Name, typeof(void), new Type[] { f.FieldType });
      ILGenerator il = m.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldfld, f);
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Call, typeof(Delegate).GetMethod(how, new Type[] { typeof(Delegate), typeof(Delegate) }));
      il.Emit(OpCodes.Castclass, f.FieldType);
      il.Emit(OpCodes.Stfld, f);
      il.Emit(OpCodes.Ret);
      return m;
    }

    // TypeOf - pushes the Type t, or null for none (void).
    private static void TypeOf(ILGenerator il, Type t)
    {
      if (Utils.IsVoid(t))
      {
        il.Emit(OpCodes.Ldnull);
        return;
      }
      il.Emit(OpCodes.Ldtoken, t);
      il.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle"));
    }

    private static void Str(ILGenerator il, string s)
    {
      if (null == s)
        il.Emit(OpCodes.Ldnull);
      else
        il.Emit(OpCodes.Ldstr, s);
    }

    // ArgArray - pushes an object[] of the arguments 1 to n, of the types given, boxed.
    private static void ArgArray(ILGenerator il, Type[] types)
    {
      il.Emit(OpCodes.Ldc_I4, types.Length);
      il.Emit(OpCodes.Newarr, typeof(object));
      int i = 0;
      while (i < types.Length)
      {
        il.Emit(OpCodes.Dup);
        il.Emit(OpCodes.Ldc_I4, i);
        il.Emit(OpCodes.Ldarg, (short)(i + 1));
        Box(il, types[i]);
        il.Emit(OpCodes.Stelem_Ref);
        i++;
      }
    }

    private static void Box(ILGenerator il, Type t)
    {
      if (t.IsValueType)
        il.Emit(OpCodes.Box, t);
    }

    // Return - returns the object on the stack as t, or drops it for none (void).
    private static void Return(ILGenerator il, Type t)
    {
      if (Utils.IsVoid(t))
        il.Emit(OpCodes.Pop);
      else
        il.Emit(OpCodes.Unbox_Any, t);
      il.Emit(OpCodes.Ret);
    }
  }
}

public partial class ToTelsalin
{
  // <summary>
  // _ToTelsalin - attaches a new instance of the APL class to the interpreter that runs in this
  // process; non-zero on success. The interpreter is the one that created the bridge (Module1.Bridge):
  // its NewInstance makes an instance of class name from the workspace in the assembly's
  // BinaryAttribute, whose index (non-zero) is kept and returned; a failure throws a
  // TelsalinCreateInstanceException. The fields with an InitialFieldValue are then set, a failure
  // throwing a TelsalinInitFieldException. With no interpreter, 0 and every call throws.
  // </summary>
  private unsafe int _ToTelsalin(Assembly ass, string name, int dbg, Type t)
  {
    ToTelsalinDelegates bridge = Module1.Bridge;
    debug = dbg;
    _AssemblyName = new MetadataReader().GetAssemblyName(ass);
    _ptrs = null == bridge ? 0 : bridge.GetThunks();
    delegates = new ToTelsalinDelegates(_ptrs);
    sdyalog = null == bridge ? null : bridge._sdyalog;
    if (null == sdyalog)
      return 0;
    BinaryAttribute ws = (BinaryAttribute)Attribute.GetCustomAttribute(ass, typeof(BinaryAttribute));
    Pocket* w = Module1.ObjectToPock(sdyalog, ws._ws);
    Pocket* r = null;
    int err;
    fixed (char* n = name)
      err = ((NewInstanceFn)Marshal.GetDelegateForFunctionPointer(sdyalog->NewInstance, typeof(NewInstanceFn)))(sdyalog, n, w, &r);
    Pocket.Free(w);
    object v = Module1.PockToType(sdyalog, &r, (int)tagNET_TO_APL.YIELD_CLEANUP, 0 != err ? typeof(string) : typeof(int));
    if (0 != err)
      fixed (char* m = (string)v)
        throw new TelsalinCreateInstanceException(m);
    idx_class = (int)v;
    AppDomain.CurrentDomain.DomainUnload += unload_domain;
    foreach (PropertyInfo p in t.GetProperties())
    {
      InitialFieldValue iv = (InitialFieldValue)Attribute.GetCustomAttribute(p, typeof(InitialFieldValue));
      try
      {
        if (null != iv)
          SetTriggeredField(0, p.Name, new BinaryFormatter().Deserialize(new MemoryStream(iv._bytes)), p.PropertyType);
      }
      catch (Exception e)
      {
        throw new TelsalinInitFieldException("cannot initialise field " + p.Name, e);
      }
    }
    return idx_class;
  }
}
