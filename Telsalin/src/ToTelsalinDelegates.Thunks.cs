using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using TelsalinNet;

public partial class ToTelsalinDelegates
{
  // <summary>
  // SetThunks - keeps the interface table, makes a delegate for each method that Fns names and lays
  // out their function pointers, in the order of Fns, in an unmanaged table whose address becomes
  // thunks. A field with no method stays null and its pointer zero.
  // </summary>
  public unsafe int SetThunks(sTelsalinInterfaces* sdyalog)
  {
    failed = 0;
    _sdyalog = sdyalog;
    Module1.Bridge = this;
    FieldInfo[] fields = typeof(delegates_DotNetFns).GetFields();
    object fns = new delegates_DotNetFns();
    IntPtr* table = (IntPtr*)Marshal.AllocHGlobal(fields.Length * IntPtr.Size);
    int i = 0;
    while (i < fields.Length)
    {
      table[i] = IntPtr.Zero;
      MethodInfo m = GetType().GetMethod(fields[i].Name, BindingFlags.Public | BindingFlags.Instance);
      if (null != m)
      {
        Delegate d;
        lock (made)
          d = Delegate.CreateDelegate(DelegateType(m), this, m);
        fields[i].SetValue(fns, d);
        table[i] = Marshal.GetFunctionPointerForDelegate(d);
      }
      i++;
    }
    Fns = (delegates_DotNetFns)fns;
    thunks = (Int64)table;
    return 1;
  }

  private static ModuleBuilder thunkTypes;
  private static System.Collections.Hashtable made = new System.Collections.Hashtable();

  // <summary>
  // DelegateType - a delegate type with the method's signature, one that native code can call.
  // </summary>
  private static Type DelegateType(MethodInfo m)
  {
    if (made.ContainsKey(m.Name))
      return (Type)made[m.Name];
    if (null == thunkTypes)
      thunkTypes = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("TelsalinThunks"), AssemblyBuilderAccess.Run).DefineDynamicModule("TelsalinThunks");
    TypeBuilder tb = thunkTypes.DefineType("Thunk_" + m.Name, TypeAttributes.Public | TypeAttributes.Sealed, typeof(MulticastDelegate));
    tb.DefineConstructor(MethodAttributes.Public | MethodAttributes.RTSpecialName | MethodAttributes.SpecialName | MethodAttributes.HideBySig, CallingConventions.Standard, new Type[] { typeof(object), typeof(IntPtr) }).SetImplementationFlags(MethodImplAttributes.Runtime);
    tb.DefineMethod("Invoke", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot, m.ReturnType, Module1.ParamTypes(m)).SetImplementationFlags(MethodImplAttributes.Runtime);
    made[m.Name] = tb.CreateType();
    return (Type)made[m.Name];
  }
}
