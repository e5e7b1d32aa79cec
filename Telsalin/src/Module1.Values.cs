using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace TelsalinNet
{
  // Values, calls, handles and enumerators: .NET objects made and used with APL values. The flags
  // that the callers pass (always 0) are not used.
  public static unsafe partial class Module1
  {
    // <summary>
    // ObjectToPock - a .NET value as an APL array: numbers and .NET references as they are, a
    // character or a character array as a character vector, other arrays as nested vectors.
    // </summary>
    public static Pocket* ObjectToPock(sTelsalinInterfaces* sd, object o)
    {
      return Pocket.Make(ToApl(o));
    }

    private static object ToApl(object o)
    {
      if (o is char)
        return o.ToString();
      if (o is char[])
        return new string((char[])o);
      if (o is bool)
        return (bool)o ? 1 : 0;
      Array a = o as Array;
      if (null == a)
        return o;
      object[] rslt = new object[a.Length];
      int i = 0;
      foreach (object e in a)
      {
        rslt[i] = ToApl(e);
        i++;
      }
      return rslt;
    }

    // <summary>
    // PockToType - the APL array as a value of the type: numbers between numeric types, character
    // vectors to string or char[], nested vectors to typed arrays; the array is freed when how holds
    // YIELD_CLEANUP. A value that cannot be converted throws InvalidCastException.
    // </summary>
    public static object PockToType(sTelsalinInterfaces* sd, Pocket** pp, int how, Type type)
    {
      object v = Pocket.Value(*pp);
      if (0 != (how & (int)tagNET_TO_APL.YIELD_CLEANUP))
      {
        Pocket.Free(*pp);
        *pp = null;
      }
      return ToType(v, type);
    }

    private static object ToType(object v, Type type)
    {
      if (null == type || null == v || type.IsInstanceOfType(v))
        return v;
      if (typeof(string) == type && (v is char || v is char[]))
        return v is char ? v.ToString() : new string((char[])v);
      if (v is string && (typeof(char[]) == type || typeof(char) == type && 1 == ((string)v).Length))
        return typeof(char) == type ? (object)((string)v)[0] : ((string)v).ToCharArray();
      Array a = v as Array;
      if (type.IsArray && null != a)
      {
        Array rslt = Array.CreateInstance(type.GetElementType(), a.Length);
        int i = 0;
        foreach (object e in a)
        {
          rslt.SetValue(ToType(e, type.GetElementType()), i);
          i++;
        }
        return rslt;
      }
      if (type.IsEnum && (v is IConvertible))
        return Enum.ToObject(type, v);
      // Numbers only: a number does not become a char, nor a char a number.
      if ((type.IsPrimitive && typeof(char) != type || typeof(decimal) == type) && (v is IConvertible) && !(v is string) && !(v is char))
        return Convert.ChangeType(v, type);
      throw new InvalidCastException("cannot convert " + v.GetType() + " to " + type);
    }

    // <summary>
    // Args - the arguments held in an APL array: none for no array or a null value, the list for
    // object[], else the one argument.
    // </summary>
    private static object[] Args(sTelsalinInterfaces* sd, Pocket** pp)
    {
      object v = null == pp ? null : PockToType(sd, pp, 0, null);
      if (null == v)
        return new object[0];
      return v is object[] ? (object[])v : new object[] { v };
    }

    private static Pocket** PP(LOCALP* lp)
    {
      return null == lp ? null : lp->pp;
    }

    // <summary>
    // Method - what runs for the member: a property's getter, or its setter when set.
    // </summary>
    private static MethodBase Method(MemberInfo m, int set)
    {
      PropertyInfo p = m as PropertyInfo;
      if (null == p)
        return m as MethodBase;
      return 0 != set ? p.GetSetMethod(true) : p.GetGetMethod(true);
    }

    // <summary>
    // Pick - of the candidates (one MemberInfo or a MemberInfo[]) the one whose parameters fit the
    // arguments with the least cost (see Fit); the arguments converted in conv; null when none fits.
    // </summary>
    private static MemberInfo Pick(object cands, int set, object[] args, out object[] conv)
    {
      MemberInfo[] ms = cands as MemberInfo[];
      if (null == ms)
        ms = new MemberInfo[] { (MemberInfo)cands };
      MemberInfo best = null;
      int least = int.MaxValue;
      conv = null;
      foreach (MemberInfo m in ms)
      {
        MethodBase mb = Method(m, set);
        if (null == mb || mb.ContainsGenericParameters || mb.GetParameters().Length != args.Length)
          continue;
        ParameterInfo[] ps = mb.GetParameters();
        object[] c = new object[args.Length];
        int cost = 0;
        for (int i = 0; 0 <= cost && i < ps.Length; i++)
        {
          int k = Fit(args[i], ps[i].ParameterType, out c[i]);
          cost = k < 0 ? -1 : cost + k;
        }
        if (0 <= cost && cost < least)
        {
          best = m;
          least = cost;
          conv = c;
        }
      }
      return best;
    }

    // <summary>
    // Fit - the cost of passing the value as the type: 0 of that very type, 1 an instance of it
    // (null for a reference type), 2 converted by the PockToType rules (in c), -1 it does not fit.
    // A ByRef fits a ref/out parameter by its Value.
    // </summary>
    private static int Fit(object v, Type t, out object c)
    {
      if (t.IsByRef)
      {
        t = t.GetElementType();
        if (v is Telsalin.ByRef)
          v = ((Telsalin.ByRef)v).Value;
      }
      c = v;
      if (null == v)
        return t.IsValueType ? -1 : 1;
      if (v.GetType() == t)
        return 0;
      if (t.IsInstanceOfType(v))
        return 1;
      try
      {
        c = ToType(v, t);
        return 2;
      }
      catch (Exception)
      {
        return -1;
      }
    }

    private static readonly object NoFit = new object();

    // <summary>
    // Call - runs the candidate that fits the arguments on obj (without it when static; a
    // constructor on a null obj makes a new one). When baseref is set it runs non-virtually, and an
    // override declared by obj's own class gives way to its base class's method. What it leaves in a
    // ref/out parameter is set back into the ByRef given for it. Its result; NoFit when no candidate
    // fits. The member's exception is thrown as it is.
    // </summary>
    private static object Call(object obj, object cands, int set, object[] args, int baseref)
    {
      object[] conv;
      MemberInfo m = Pick(cands, set, args, out conv);
      if (null == m)
        return NoFit;
      MethodBase mb = Method(m, set);
      object r;
      try
      {
        if (0 != baseref && mb.DeclaringType == obj.GetType())
          mb = obj.GetType().BaseType.GetMethod(mb.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, ParamTypes(mb), null);
        if (0 != baseref)
          r = CallNonVirtual((MethodInfo)mb, obj, conv);
        else if (mb is ConstructorInfo && null == obj)
          r = ((ConstructorInfo)mb).Invoke(conv);
        else
          r = mb.Invoke(mb.IsStatic ? null : obj, conv);
      }
      catch (TargetInvocationException e)
      {
        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        throw;
      }
      ParameterInfo[] ps = mb.GetParameters();
      for (int i = 0; i < ps.Length; i++)
        if (ps[i].ParameterType.IsByRef && args[i] is Telsalin.ByRef)
          ((Telsalin.ByRef)args[i]).Value = conv[i];
      return r;
    }

    // <summary>
    // Store - the result of Call stored through lp when given: 1; 0 for NoFit.
    // </summary>
    private static int Store(sTelsalinInterfaces* sd, LOCALP* lp, object r)
    {
      if (NoFit == r)
        return 0;
      if (null != lp)
        *lp->pp = ObjectToPock(sd, r);
      return 1;
    }

    internal static Type[] ParamTypes(MethodBase mb)
    {
      ParameterInfo[] ps = mb.GetParameters();
      Type[] ts = new Type[ps.Length];
      for (int i = 0; i < ps.Length; i++)
        ts[i] = ps[i].ParameterType;
      return ts;
    }

    // <summary>
    // CallNonVirtual - the method run on the object as it is declared (IL call, not callvirt).
    // </summary>
    private static object CallNonVirtual(MethodInfo m, object obj, object[] args)
    {
      DynamicMethod dm = new DynamicMethod(m.Name, typeof(object), new Type[] { typeof(object), typeof(object[]) }, typeof(Module1).Module, true);
      ILGenerator il = dm.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(m.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, m.DeclaringType);
      Type[] ts = ParamTypes(m);
      for (int i = 0; i < ts.Length; i++)
      {
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldc_I4, i);
        il.Emit(OpCodes.Ldelem_Ref);
        il.Emit(OpCodes.Unbox_Any, ts[i]);
      }
      il.Emit(OpCodes.Call, m);
      if (Utils.IsVoid(m.ReturnType))
        il.Emit(OpCodes.Ldnull);
      else if (m.ReturnType.IsValueType)
        il.Emit(OpCodes.Box, m.ReturnType);
      il.Emit(OpCodes.Ret);
      return dm.Invoke(null, new object[] { obj, args });
    }

    // <summary>
    // _Load - a new instance of the type saved under type, else named name (in the assembly saved
    // under ass), made with the constructor that fits the arguments; its handle. Throws
    // TelsalinLoadException for no such type, TelsalinCreateInstanceException when no constructor fits.
    // </summary>
    public static void* _Load(sTelsalinInterfaces* sd, void* ass, char* name, void* type, LOCALP* args, int flags)
    {
      Type t = null != type ? GetSavedType(null, type) : _IsType(ass, name);
      if (null == t)
        throw new TelsalinLoadException(name);
      object o = Call(null, t.GetConstructors(), 0, Args(sd, PP(args)), 0);
      if (NoFit == o)
        fixed (char* m = "no constructor of " + t + " fits the arguments")
          throw new TelsalinCreateInstanceException(m);
      return SaveObject(o);
    }

    // <summary>
    // _CallMethod - the method (of those saved under methods) that fits the arguments, run on the
    // object saved under handle, its result stored through args: 1; 0 when none fits.
    // </summary>
    public static int _CallMethod(sTelsalinInterfaces* sd, void* handle, void* methods, LOCALP* args, int baseref, int flags)
    {
      return Store(sd, args, Call(GetSavedObject(handle), GetSavedObject(methods), 0, Args(sd, PP(args)), baseref));
    }

    // <summary>
    // _GetProperty - the property (args: its indexes) read into args: 1; 0 when none fits.
    // </summary>
    public static int _GetProperty(sTelsalinInterfaces* sd, void* handle, void* method, LOCALP* args, int flags)
    {
      return Store(sd, args, Call(GetSavedObject(handle), GetSavedObject(method), 0, Args(sd, PP(args)), 0));
    }

    // <summary>
    // _SetProperty - the property set to the last argument, the others being its indexes when
    // indexable (else they are dropped): 1; 0 when no setter fits.
    // </summary>
    public static int _SetProperty(sTelsalinInterfaces* sd, void* handle, void* method, LOCALP* args, int flags, int indexable)
    {
      object[] a = Args(sd, PP(args));
      if (0 == indexable)
        a = new object[] { a[a.Length - 1] };
      return Store(sd, null, Call(GetSavedObject(handle), GetSavedObject(method), 1, a, 0));
    }

    private static FieldInfo Field(void* field)
    {
      object f = GetSavedObject(field);
      return f is MemberInfo[] ? (FieldInfo)((MemberInfo[])f)[0] : (FieldInfo)f;
    }

    // <summary>
    // _GetField - the field's value stored through args: 1.
    // </summary>
    public static int _GetField(sTelsalinInterfaces* sd, void* handle, void* field, LOCALP* args, int flags)
    {
      FieldInfo f = Field(field);
      *args->pp = ObjectToPock(sd, f.GetValue(f.IsStatic ? null : GetSavedObject(handle)));
      return 1;
    }

    // <summary>
    // _SetField - the field set to the last argument, converted to its type: 1.
    // </summary>
    public static int _SetField(sTelsalinInterfaces* sd, void* handle, void* field, LOCALP* args, int flags)
    {
      FieldInfo f = Field(field);
      object[] a = Args(sd, PP(args));
      f.SetValue(f.IsStatic ? null : GetSavedObject(handle), ToType(a[a.Length - 1], f.FieldType));
      return 1;
    }

    // <summary>
    // _GetDefaultProperty - the type's default member (indexer) read with the indexes in lp, into
    // lp: 1; 0 when none fits (the caller returns 0 either way).
    // </summary>
    public static int _GetDefaultProperty(sTelsalinInterfaces* sd, object obj, Type type, LOCALP* lp)
    {
      return Store(sd, lp, Call(obj, type.GetDefaultMembers(), 0, Args(sd, PP(lp)), 0));
    }

    // <summary>
    // _SetDefaultProperty - the default member set: lp holds the indexes, then the value. 1; 0 when
    // no setter fits (the caller returns 0 either way).
    // </summary>
    public static int _SetDefaultProperty(sTelsalinInterfaces* sd, object obj, Type type, LOCALP* lp)
    {
      return Store(sd, null, Call(obj, type.GetDefaultMembers(), 1, Args(sd, PP(lp)), 0));
    }

    // <summary>
    // Match - the public member of that name and kind whose parameters fit the block's arguments,
    // saved in from_apl->match: 1; 0 when none fits.
    // </summary>
    private static int Match(sTelsalinInterfaces* sd, tagNET_FROM_APL* from_apl, MemberTypes kind)
    {
      Type t = GetSavedType(GetSavedObject(from_apl->handle), from_apl->type);
      MemberInfo[] ms = t.GetMember(new string(from_apl->name), kind, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
      object[] conv;
      MemberInfo m = Pick(ms, 0, Args(sd, PP(from_apl->args)), out conv);
      if (null == m)
        return 0;
      from_apl->match = SaveObject(m);
      return 1;
    }

    // <summary>
    // _FindMethodMatch - see Match.
    // </summary>
    public static int _FindMethodMatch(sTelsalinInterfaces* sd, tagNET_FROM_APL* from_apl)
    {
      return Match(sd, from_apl, MemberTypes.Method);
    }

    // <summary>
    // _FindPropMatch - see Match; the arguments are the property's indexes.
    // </summary>
    public static int _FindPropMatch(sTelsalinInterfaces* sd, tagNET_FROM_APL* from_apl)
    {
      return Match(sd, from_apl, MemberTypes.Property);
    }

    // <summary>
    // _Cast - the object saved under handle (else the APL value in args) as the type saved under
    // type, by the PockToType rules; its handle. code is not used.
    // </summary>
    public static void* _Cast(sTelsalinInterfaces* sd, int code, void* type, void* handle, LOCALP* args)
    {
      object v = null != handle ? GetSavedObject(handle) : PockToType(sd, args->pp, 0, null);
      return SaveObject(ToType(v, GetSavedType(null, type)));
    }

    // <summary>
    // _CallBaseConstructor - the constructor of the base of type (else of the object's type) that
    // fits the arguments, run on the existing object: 1; 0 when none fits.
    // </summary>
    public static int _CallBaseConstructor(sTelsalinInterfaces* sd, void* handle, void* type, Pocket** args)
    {
      object o = GetSavedObject(handle);
      ConstructorInfo[] cs = GetSavedType(o, type).BaseType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      return Store(sd, null, Call(o, cs, 0, Args(sd, args), 0));
    }

    // <summary>
    // __ToString - ToString() of the object as the type saved under type (else its own type) has
    // it, called non-virtually, into lp: 1.
    // </summary>
    public static int __ToString(sTelsalinInterfaces* sd, void* handle, void* type, LOCALP* lp)
    {
      object o = GetSavedObject(handle);
      Type t = null != type ? GetSavedType(o, type) : o.GetType();
      *lp->pp = ObjectToPock(sd, CallNonVirtual(t.GetMethod("ToString", Type.EmptyTypes), o, new object[0]));
      return 1;
    }

    // <summary>
    // _Destroy - deletes the handle, after Dispose() when dispose is set and the object is
    // IDisposable: 1 when the handle was live, else 0.
    // </summary>
    public static int _Destroy(void* handle, int dispose)
    {
      int live = IsAllocated(handle);
      IDisposable d = GetSavedObject(handle) as IDisposable;
      if (0 != dispose && null != d)
        d.Dispose();
      DeleteSavedObject(handle);
      return live;
    }

    // <summary>
    // _Equality - 1 when the two handles hold equal objects (object.Equals: the same reference, or
    // equal values), else 0.
    // </summary>
    public static int _Equality(void* id1, void* id2)
    {
      return object.Equals(GetSavedObject(id1), GetSavedObject(id2)) ? 1 : 0;
    }

    // <summary>
    // _SortRefArray - sorts the handles in place by their objects (Comparer.Default), ascending
    // when up is set, else descending: 1.
    // </summary>
    public static int _SortRefArray(sTelsalinInterfaces* sd, void** handles, int len, int up)
    {
      object[] keys = new object[len];
      long[] hs = new long[len];
      for (int i = 0; i < len; i++)
      {
        hs[i] = (long)handles[i];
        keys[i] = GetSavedObject(handles[i]);
      }
      Array.Sort(keys, hs);
      if (0 == up)
        Array.Reverse(hs);
      for (int i = 0; i < len; i++)
        handles[i] = (void*)hs[i];
      return 1;
    }

    // <summary>
    // _Compact - a full garbage collection (the heap compacted, finalizers run): 1. The handle table
    // keeps only live handles already.
    // </summary>
    public static int _Compact()
    {
      GC.Collect();
      GC.WaitForPendingFinalizers();
      return 1;
    }

    // <summary>
    // _EnumeratorCreate - a handle to an enumerator of the object; null when it is not IEnumerable.
    // </summary>
    public static void* _EnumeratorCreate(void* handle)
    {
      IEnumerable e = GetSavedObject(handle) as IEnumerable;
      return null != e ? SaveObject(e.GetEnumerator()) : null;
    }

    // <summary>
    // _EnumeratorGetNext - 1 and the next item into lp while items remain, 0 at the end.
    // </summary>
    public static int _EnumeratorGetNext(sTelsalinInterfaces* sd, void* handle, LOCALP* lp)
    {
      IEnumerator e = (IEnumerator)GetSavedObject(handle);
      if (!e.MoveNext())
        return 0;
      *lp->pp = ObjectToPock(sd, e.Current);
      return 1;
    }

    // <summary>
    // _EnumeratorGetAll - the remaining items as one vector into lp; their number (0 at the end).
    // </summary>
    public static int _EnumeratorGetAll(sTelsalinInterfaces* sd, void* handle, LOCALP* lp)
    {
      IEnumerator e = (IEnumerator)GetSavedObject(handle);
      ArrayList all = new ArrayList();
      while (e.MoveNext())
        all.Add(e.Current);
      *lp->pp = ObjectToPock(sd, all.ToArray());
      return all.Count;
    }
  }
}
