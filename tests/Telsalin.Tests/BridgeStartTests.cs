/*
 * Checks the bridge from outside, through its public calls and the handles Module1 saves. The
 * session and the bridge are static, so every test in the class shares one interface table and the
 * one thunk table the bridge built. Each test compares what the bridge gives with fixed expected
 * values.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using TelsalinHost;
using TelsalinNet;
using Xunit;

public unsafe class BridgeStartTests
{
  static Session session = new Session();
  static ToTelsalinDelegates bridge = new ToTelsalinDelegates(session.Table);

  [Fact]
  public void EachThunkCallsItsMethod()
  {
    FieldInfo[] fields = typeof(ToTelsalinDelegates.delegates_DotNetFns).GetFields();
    // SetThunks fills Fns and this table in the same field order, so table[i] belongs to
    // fields[i].
    IntPtr* table = (IntPtr*)bridge.thunks;
    void* h = Module1.SaveObject("x");
    for (int i = 0; i < fields.Length; i++)
    {
      Delegate d = (Delegate)fields[i].GetValue(bridge.Fns);
      // A pointer must be zero exactly when no public method bears the field's name.
      Assert.Equal(null == typeof(ToTelsalinDelegates).GetMethod(fields[i].Name), IntPtr.Zero == table[i]);
      if (null == d) continue;
      // Turns the native pointer back into a delegate of the generated type, so the call really
      // goes through the thunk.
      Delegate called = Marshal.GetDelegateForFunctionPointer(table[i], d.GetType());
      // InUse is actually called, with a saved string's handle, and must give 1; Equality is left
      // out of the name check.
      if ("InUse" == fields[i].Name)
        Assert.Equal(1, called.DynamicInvoke((IntPtr)h));
      else if ("Equality" != fields[i].Name)
        Assert.Equal(fields[i].Name, called.Method.Name);
    }
    Assert.Null(bridge.Fns.GetTypeOf);
  }

  [Fact]
  public void HandleRules()
  {
    void* t = Module1.SaveObject(typeof(int));
    Assert.Equal(typeof(int), Module1.GetSavedType("s", t));
    // With no handle the type comes from the first argument: a Type as it stands, otherwise the
    // type of the object; null gives null.
    Assert.Equal(typeof(string), Module1.GetSavedType(typeof(string), null));
    Assert.Equal(typeof(string), Module1.GetSavedType("s", null));
    Assert.Null(Module1.GetSavedType(null, null));
    void* dup = bridge.DupHandle(session.Table, t);
    // Destroying the original must leave the duplicate in use and still holding typeof(int).
    bridge.EmitDestroy(session.Table, t);
    Assert.Equal(0, bridge.InUse(t));
    Assert.Equal(1, bridge.InUse(dup));
    Assert.Equal(typeof(int), Module1.GetSavedObject(dup));
  }

  [Fact]
  public void TypesAndTheirFlags()
  {
    void* h = null;
    fixed (char* n = "System.IDisposable")
    {
      Assert.Equal(1, bridge.IsType(session.Table, null, n, null));
      Assert.Equal(1, bridge.IsType(session.Table, null, n, &h));
    }
    fixed (char* n = "No.Such.Type")
      Assert.Equal(0, bridge.IsType(session.Table, null, n, null));
    // Flags and match codes are compared as fixed values: 1 for the interface, 2 for string, 7 for
    // Insert on string.
    Assert.Equal(1u, bridge.GetTypeFlags(session.Table, h));
    Assert.Equal(2u, bridge.GetTypeFlags(session.Table, Module1.SaveObject(typeof(string))));
    fixed (char* m = "Dispose")
      Assert.Equal(1, bridge.IsInterfaceMethod(session.Table, h, m));
    fixed (char* m = "Insert")
      Assert.Equal(7, bridge.IsInterfaceMethod(session.Table, Module1.SaveObject(typeof(string)), m));
  }

  [Fact]
  public void TempCopiesOfALibrary()
  {
    string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    Directory.CreateDirectory(dir);
    string copy = Path.Combine(dir, "x_ad_1telsalin120.so");
    // The machine's own zlib, in the folder of its kind (x86_64-linux-gnu, aarch64-linux-gnu).
    string lib = Path.Combine(Array.Find(Directory.GetDirectories("/lib"), d => File.Exists(Path.Combine(d, "libz.so.1"))), "libz.so.1");
    // MakeTempCopy must give a result, yet leave nothing at the copy's path afterwards.
    Assert.True(null != ToTelsalin.MakeTempCopy(lib, copy));
    Assert.False(File.Exists(copy));
    File.WriteAllText(copy, "");
    File.WriteAllText(Path.Combine(dir, "keep.so"), "");
    // The file named like a temp copy is removed and keep.so stays.
    ToTelsalin.DeleteOld(dir);
    Assert.Equal(new[] { Path.Combine(dir, "keep.so") }, Directory.GetFiles(dir));
  }
}
