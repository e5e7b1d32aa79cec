using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelsalinNet
{
  // Values, calls, handles and enumerators: .NET objects made and used with APL values.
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
      if (null == a || o is object[])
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
      if ((type.IsPrimitive || typeof(decimal) == type) && (v is IConvertible) && !(v is string))
        return Convert.ChangeType(v, type);
      throw new InvalidCastException("cannot convert " + v.GetType() + " to " + type);
    }

    public static void* _Load(sTelsalinInterfaces* sd, void* ass, char* name, void* type, LOCALP* args, int flags)
    {
      throw new NotImplementedException();
    }

    public static int _CallMethod(sTelsalinInterfaces* sd, void* handle, void* methods, LOCALP* args, int baseref, int flags)
    {
      throw new NotImplementedException();
    }

    public static int _GetProperty(sTelsalinInterfaces* sd, void* handle, void* method, LOCALP* args, int flags)
    {
      throw new NotImplementedException();
    }

    public static int _SetProperty(sTelsalinInterfaces* sd, void* handle, void* method, LOCALP* args, int flags, int indexable)
    {
      throw new NotImplementedException();
    }

    public static int _GetField(sTelsalinInterfaces* sd, void* handle, void* field, LOCALP* args, int flags)
    {
      throw new NotImplementedException();
    }

    public static int _SetField(sTelsalinInterfaces* sd, void* handle, void* field, LOCALP* args, int flags)
    {
      throw new NotImplementedException();
    }

    public static int _GetDefaultProperty(sTelsalinInterfaces* sd, object obj, Type type, LOCALP* lp)
    {
      throw new NotImplementedException();
    }

    public static int _SetDefaultProperty(sTelsalinInterfaces* sd, object obj, Type type, LOCALP* lp)
    {
      throw new NotImplementedException();
    }

    public static int _FindMethodMatch(sTelsalinInterfaces* sd, tagNET_FROM_APL* from_apl)
    {
      throw new NotImplementedException();
    }

    public static int _FindPropMatch(sTelsalinInterfaces* sd, tagNET_FROM_APL* from_apl)
    {
      throw new NotImplementedException();
    }

    public static void* _Cast(sTelsalinInterfaces* sd, int code, void* type, void* handle, LOCALP* args)
    {
      throw new NotImplementedException();
    }

    public static int _CallBaseConstructor(sTelsalinInterfaces* sd, void* handle, void* type, Pocket** args)
    {
      throw new NotImplementedException();
    }

    public static int __ToString(sTelsalinInterfaces* sd, void* handle, void* type, LOCALP* lp)
    {
      throw new NotImplementedException();
    }

    public static int _Destroy(void* handle, int dispose)
    {
      throw new NotImplementedException();
    }

    public static int _Equality(void* id1, void* id2)
    {
      throw new NotImplementedException();
    }

    public static int _SortRefArray(sTelsalinInterfaces* sd, void** handles, int len, int up)
    {
      throw new NotImplementedException();
    }

    public static int _Compact()
    {
      throw new NotImplementedException();
    }

    public static void* _EnumeratorCreate(void* handle)
    {
      throw new NotImplementedException();
    }

    public static int _EnumeratorGetNext(sTelsalinInterfaces* sd, void* handle, LOCALP* lp)
    {
      throw new NotImplementedException();
    }

    public static int _EnumeratorGetAll(sTelsalinInterfaces* sd, void* handle, LOCALP* lp)
    {
      throw new NotImplementedException();
    }
  }
}
