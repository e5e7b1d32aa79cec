/*
 * Builds .NET classes through the bridge's export calls and checks both the written assembly and
 * how its instances call back into a Session. Build drives one fixed order: workspace, namespace,
 * members, namespace finalize, workspace finalize, then loads the written dll and returns class C.
 * All tests share one static Session and bridge, so registered handlers and Fields values carry
 * over between tests. Tests that create instances set Module1.Bridge first, because the generated
 * class reaches the session through it.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using TelsalinHost;
using TelsalinNet;
using Xunit;

// Module1.Bridge is static: these tests run alone, never beside another class's.
[CollectionDefinition("Export", DisableParallelization = true)]
public class ExportCollection { }

[Collection("Export")]
public unsafe class ExportTests
{
  /// <summary>
  /// Shared by every test here, so a handler registered under a name replaces the one a previous
  /// test left.
  /// </summary>
  static Session session = new Session();
  static ToTelsalinDelegates bridge = new ToTelsalinDelegates(session.Table);
  /// <summary>
  /// A new temp directory on each run holds the .ws and .dll files written by Build.
  /// </summary>
  static string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

  /// <summary>
  /// Passes null through as a null pointer, so optional arguments such as the base class can be
  /// left out.
  /// </summary>
  static char* S(string s) { return null == s ? null : Module1.StringToHGlobal(s); }

  // Describes class C (on base) with Add(a, b), Take(xs, f, c), field Count (4 at first) and event
  // Changed, writes the assembly asm and loads it.
  static Type Build(string asm, string @base, Type result, out object typeBuilder)
  {
    sTelsalinInterfaces* sd = session.Table;
    string wsFile = Path.Combine(dir, asm + ".ws");
    File.WriteAllBytes(wsFile, new byte[] { 1, 2, 3 });
    // The class's constructor runs this handler, and TheClassCallsBackIntoTheSession checks the
    // stored value against Instances.Count.
    session.Register("Init", (inst, cls, args) => session.Fields["inited"] = inst);
    void* ws = bridge.NewWorkspace(sd, S(asm), S(wsFile), S(Path.Combine(dir, asm + ".dll")), 0, 0, 1);
    void* ns = bridge.NewNamespace(sd, ws, null, LOCALP.Make(new object[] { null, "Init" }), 1, S("C"), S(@base), null, S("calc.apl"), null, 2);
    bridge.EmitFunction(sd, ws, ns, LOCALP.Make(new object[] { "Add", result, new object[] { typeof(double), typeof(double) }, new object[] { "a", "b" }, (int)MethodAttributes.Public }));
    bridge.EmitFunction(sd, ws, ns, LOCALP.Make(new object[] { "Take", null, new object[] { typeof(int[]), typeof(bool), typeof(char) }, new object[] { "xs", "f", "c" }, (int)MethodAttributes.Public }));
    bridge.EmitField(sd, ws, ns, LOCALP.Make(new object[] { "Count", typeof(int), 4 }), 0);
    bridge.EmitEvent(sd, ws, ns, LOCALP.Make(new object[] { "Changed", typeof(EventHandler) }));
    // Taken before FinalizeNamespace, while the namespace still holds its TypeBuilder.
    typeBuilder = Module1.GetSavedObject(bridge.GetTypeBuilder(sd, ns));
    Assert.Equal(1, bridge.FinalizeNamespace(sd, ns));
    // The workspace finalize returns the path of the written dll, which is loaded from disk next.
    string file = (string)Module1.GetSavedObject(bridge.FinalizeWorkspace(sd, ws, S(asm), null, S(wsFile)));
    return Assembly.LoadFrom(file).GetType("C");
  }

  static object Add(Type c, object o, double a, double b)
  {
    return c.GetMethod("Add", new[] { typeof(double), typeof(double) }).Invoke(o, new object[] { a, b });
  }

  [Fact]
  public void ExportWritesTheDescribedClass()
  {
    object tb;
    // Each test passes its own assembly name, so each writes and loads separate files.
    Type c = Build("ExportA", null, typeof(double), out tb);
    Assert.Equal("C", ((TypeBuilder)tb).Name);
    MethodInfo add = c.GetMethod("Add");
    Assert.Equal(typeof(double), add.ReturnType);
    Assert.Equal(new[] { "a", "b" }, Array.ConvertAll(add.GetParameters(), p => p.Name));
    Assert.Equal(typeof(double), add.GetParameters()[1].ParameterType);
    PropertyInfo count = c.GetProperty("Count");
    Assert.True(typeof(int) == count.PropertyType && count.CanRead && count.CanWrite);
    Assert.NotNull(count.GetCustomAttribute<InitialFieldValue>());
    Assert.Equal(typeof(EventHandler), c.GetEvent("Changed").EventHandlerType);
    Assert.Equal("calc.apl", c.GetCustomAttribute<TelsalinSourceFileAttribute>().file);
    Assert.Equal(2, c.GetCustomAttribute<TelsalinDebugAttribute>().debug);
    Assert.Equal(1, c.Assembly.GetCustomAttribute<TelsalinIsolationAttribute>().isolation);
    Assert.Equal(new byte[] { 1, 2, 3 }, c.Assembly.GetCustomAttribute<BinaryAttribute>()._ws);
  }

  [Fact]
  public void TheClassCallsBackIntoTheSession()
  {
    object tb;
    Type c = Build("ExportB", null, typeof(double), out tb);
    // With the arguments 2 and 3 this handler returns 2*10+3 = 23, which proves the order of the
    // arguments.
    session.Register("Add", (inst, cls, args) => (double)((object[])args)[0] * 10 + (double)((object[])args)[1]);
    Module1.Bridge = bridge;
    // Reset to 0 so that the 4 read after construction can only come from the field's initial
    // value.
    session.Fields["Count"] = 0;
    object o = Activator.CreateInstance(c);
    Assert.Equal("C", session.Instances[session.Instances.Count - 1]);
    Assert.Equal(session.Instances.Count, session.Fields["inited"]);
    Assert.Equal(4, session.Fields["Count"]);
    Assert.Equal(23.0, Add(c, o, 2, 3));
    // Reads and writes of the property go to session.Fields, in both directions.
    session.Fields["Count"] = 7;
    Assert.Equal(7, c.GetProperty("Count").GetValue(o));
    c.GetProperty("Count").SetValue(o, 9);
    Assert.Equal(9, session.Fields["Count"]);

    object seen = null;
    c.GetEvent("Changed").AddEventHandler(o, new EventHandler((s, e) => seen = s));
    Assert.Equal(1, bridge.RaiseEvent(session.Table, Module1.SaveObject(o), S("Changed"), LOCALP.Make(new object[] { o, EventArgs.Empty })));
    Assert.Same(o, seen);

    // The hidden per-instance link; its unload handler reports the domain name and the assembly
    // name to Shown.
    ToTelsalin t = (ToTelsalin)c.GetField("_telsalin", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    t.unload_domain(null, EventArgs.Empty);
    Assert.Contains("unload " + AppDomain.CurrentDomain.FriendlyName + " ExportB", session.Shown.ToString());
  }

  [Fact]
  public void AplReceivesAplValues()
  {
    object tb;
    Type c = Build("ExportE", null, typeof(double), out tb);
    object got = null;
    session.Register("Take", (inst, cls, args) => got = args);
    Module1.Bridge = bridge;
    // An int[], a bool and a char go out, and the handler receives an object[] of ints, 1 and the
    // string "z".
    c.GetMethod("Take").Invoke(Activator.CreateInstance(c), new object[] { new[] { 1, 2, 3 }, true, 'z' });
    Assert.Equal(new object[] { new object[] { 1, 2, 3 }, 1, "z" }, got);
  }

  [Fact]
  public void ResultTypeDotNetBaseAndAplError()
  {
    object tb;
    // A .NET base class is used and the result type is int, so the handler's double 5.0 must come
    // back as int 5.
    Type c = Build("ExportC", "System.Collections.ArrayList", typeof(int), out tb);
    session.Register("Add", (inst, cls, args) => 2.0 + 3.0);
    Module1.Bridge = bridge;
    ArrayList o = (ArrayList)Activator.CreateInstance(c);
    // The inherited ArrayList behaviour still works on the generated class.
    o.Add("x");
    Assert.Single(o);
    Assert.Equal(5, Add(c, o, 2, 3));
    session.Register("Add", (inst, cls, args) => { throw new ArgumentException("DOMAIN ERROR"); });
    // Reflection wraps the error, and the inner exception keeps the message thrown by the handler.
    Exception e = Assert.Throws<TargetInvocationException>(() => Add(c, o, 2, 3)).InnerException;
    Assert.Equal("DOMAIN ERROR", e.Message);
  }

  [Fact]
  public void NoInterpreterInTheProcess()
  {
    object tb;
    Type c = Build("ExportD", null, typeof(double), out tb);
    ToTelsalinDelegates was = Module1.Bridge;
    // The bridge is absent only while the instance is built, and the finally block puts it back so
    // that later tests still have it.
    Module1.Bridge = null;
    object o;
    try
    {
      o = Activator.CreateInstance(c);
    }
    finally
    {
      Module1.Bridge = was;
    }
    // The bridge is restored by now, yet the call still fails: the instance keeps what it found
    // when it was built.
    Exception e = Assert.Throws<TargetInvocationException>(() => Add(c, o, 1, 2)).InnerException;
    Assert.IsType<TelsalinLoadException>(e);
    Assert.Contains("no Telsalin interpreter", e.Message);
    Assert.IsType<TelsalinLoadException>(Assert.Throws<TargetInvocationException>(() => c.GetProperty("Count").GetValue(o)).InnerException);
  }
}
