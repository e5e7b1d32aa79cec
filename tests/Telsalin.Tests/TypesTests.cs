/*
 * Checks the bridge's type lookup and type description calls against real .NET types and against a
 * small assembly compiled at run time. Make compiles a class W (a field, an event and Dispose)
 * under a chosen namespace. T resolves a type name to a saved handle through IsType. Saved and O
 * turn handles back into objects. The static handles SB, LIST and DISP are resolved once and used
 * by every test.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using TelsalinHost;
using TelsalinNet;
using Xunit;

public unsafe class TypesTests
{
  static Session session = new Session();
  static ToTelsalinDelegates br = new ToTelsalinDelegates(session.Table);
  static sTelsalinInterfaces* sd = session.Table;
  static string made = Make("Made");
  /// <summary>
  /// Resolved when the class loads, before any test has loaded the Made assembly, so only framework
  /// types are used here.
  /// </summary>
  static void* SB = T("System.Text.StringBuilder"), LIST = T("System.Collections.Generic.List`1"), DISP = T("System.IDisposable");

  static string Make(string ns)
  {
    string f = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
    new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new string[0], f),
      "namespace " + ns + " { public class W : System.IDisposable { public int Size; public event System.EventHandler Changed; public void Dispose() {} } }");
    return f;
  }

  static char* S(string s) => Module1.StringToHGlobal(s);
  static object O(void* h) => Module1.GetSavedObject(h);
  static Type Saved(void* h) => (Type)O(h);
  static void* T(string name)
  {
    void* h = null;
    br.IsType(sd, null, S(name), &h);
    return h;
  }

  [Fact]
  public void Lookup()
  {
    string bytes = Make("Bytes");
    // The results join into a string: loading by path gives 1, loading with mode 1 gives 1, and a
    // missing file gives 0.
    Assert.Equal("110", "" + br.LoadAssembly(sd, S(made), 0) + br.LoadAssembly(sd, S(bytes), 1) + br.LoadAssembly(sd, S("/no.dll"), 0));
    File.Delete(bytes);
    Assert.Equal(made, Saved(T("Made.W")).Assembly.Location);
    // The file is deleted above, and the empty Location shows that Bytes was loaded from its bytes
    // rather than from the path.
    Assert.Equal("", Saved(T("Bytes.W")).Assembly.Location);
    void* list = br.LoadAssemblies(sd, null, null, S("System.Xml.dll; " + made));
    Assert.True(br.IsNamespace(sd, list, S("Made")) && br.IsNamespace(sd, null, S("System.Collections")));
    // The first character of each string is the expected result: 2 for a namespace, 1 for a type
    // (here from a list that starts with an unknown name), and 0 for a partial namespace name.
    foreach (string s in new[] { "2System.Text", "1No.Such;System.IDisposable", "0System.Collection" })
      Assert.Equal(s[0] - '0', br.IsTypeOrNamespace(sd, S(s.Substring(1))));
    Assert.Equal("XmlDocument", Saved(br.GetMyType(sd, null, list, S("System.Xml.XmlDocument"))).Name);
    // A nested type is found by its short name inside the type handle passed as the parent.
    Assert.Equal(typeof(Environment.SpecialFolder), Saved(br.GetMyType(sd, T("System.Environment"), null, S("SpecialFolder"))));
  }

  [Fact]
  public void Description()
  {
    br.LoadAssembly(sd, S(made), 0);
    void* w = T("Made.W"), sb = Module1.SaveObject(new System.Text.StringBuilder()), wi = Module1.SaveObject(Activator.CreateInstance(Saved(w)));
    int syn;
    void* found;
    // 8 is MemberTypes.Method; Append has several overloads, so the member list found holds more
    // than one.
    Assert.Equal(8, br.IsMember(sd, sb, null, S("Append"), &syn, &found, 0));
    Assert.True(7 == syn && 1 < ((MemberInfo[])O(found)).Length);
    // 4 is MemberTypes.Field for the public Size field of W.
    Assert.True(4 == br.IsMember(sd, wi, null, S("Size"), &syn, &found, 0) && 5 == syn);
    Assert.True(1 == br.NameIsEvent(sd, wi, null, S("Changed")) && 0 == br.NameIsEvent(sd, wi, null, S("Size")));
    char* buf = stackalloc char[64];
    // The returned 33 is the length of the full name written to the buffer, so the two joined give
    // "33" followed by the name.
    Assert.Equal("33System.Collections.Generic.List`1", br.GetDesc(sd, null, LIST, buf, 64, 1) + new string(buf));
    LOCALP* lp = LOCALP.Make(null);
    // W's tree holds two entries, W and object; an interface handle gives a tree of one.
    Assert.Equal(2, br.GetClassTree(sd, wi, null, lp));
    Assert.Equal(new object[] { Saved(w), typeof(object) }, LOCALP.Value(lp));
    Assert.Equal(1, br.GetClassTree(sd, DISP, null, lp));
    Assert.Equal(0x46u, br.GetMemberFlags(sd, LIST, S("ToStringX"), 8) & 0x67u); // public virtual, not final
    Assert.Equal((uint)FieldAttributes.Public, br.GetMemberFlags(sd, w, S("Size"), 4));
    Assert.True(br.ClassImplementsMember(sd, w, DISP, S("Dispose"), 7));
    Assert.False(br.ClassImplementsMember(sd, SB, DISP, S("Dispose"), 7));
    lp = LOCALP.Make(new object[] { "ToString" });
    Assert.Equal(1u, br.FindOverrideTargets(sd, LIST, null, lp));
    Assert.Equal("ToString", ((MethodInfo)((object[])LOCALP.Value(lp))[0]).Name);
    // Append is not virtual, so no override targets are found for it.
    Assert.Equal(0u, br.FindOverrideTargets(sd, SB, null, LOCALP.Make("Append")));
    Assert.Equal(typeof(object), O(br.GetBaseImplementation(sd, sb, null)));
    Assert.True(null == br.GetBaseImplementation(sd, DISP, null));
    int flags;
    Assert.True(O(br.GetConstructors(sd, SB, &flags)) is ConstructorInfo[] && 3 == flags);
    Assert.True(null == br.GetConstructors(sd, DISP, &flags) && 0 == flags);
    uint fs;
    // Chars is the indexer that StringBuilder declares as its default member.
    Assert.Equal("Chars7", ((MemberInfo[])O(br.FindNetDefaultProp(sd, sb, null, &fs)))[0].Name + fs);
    Assert.True(null == br.FindNetDefaultProp(sd, DISP, null, &fs) && 0 == fs);
    Assert.True(3 < br.ListAllMetaData(sd) && session.Shown.ToString().Contains("mscorlib"));
    Assert.True(1 == br.InstallMetaDataForType(sd, S("System.Uri")) && 0 == br.InstallMetaDataForType(sd, S("No.Such")));
  }

  [Fact]
  public void NoMember()
  {
    int syn = -1;
    void* found = null;
    Assert.Equal(0, br.IsMember(sd, Module1.SaveObject(new System.Text.StringBuilder()), null, S("Nope"), &syn, &found, 0));
    Assert.Equal(0, br.IsMember(sd, SB, null, S("Append"), &syn, &found, 0));
    // MemberwiseClone is not public, so it is not found when only the type handle is given.
    Assert.Equal(0, br.IsMember(sd, null, SB, S("MemberwiseClone"), &syn, &found, 0));
    Assert.True(-1 == syn && null == found);
    // ReferenceEquals is static, so it is found by looking up the type handle alone.
    Assert.Equal(8, br.IsMember(sd, SB, null, S("ReferenceEquals"), &syn, &found, 0));
  }

  [Fact]
  public void GetMembersFlags()
  {
    // The kind argument takes MemberTypes values (8 methods, 16 properties); int.MinValue adds
    // instance members, and np set to 1 adds non-public ones.
    Func<int, int, object[]> names = (k, np) => (object[])Pocket.Value(br.GetMembers(sd, null, SB, k, np));
    Assert.Equal(new object[] { "Equals", "ReferenceEquals" }, names(8, 0));
    object[] inst = names(8 | int.MinValue, 0);
    Assert.True(Array.IndexOf(inst, "Append") >= 0 && Array.IndexOf(inst, "Length") < 0 && Array.IndexOf(inst, "MemberwiseClone") < 0);
    Assert.Contains("Length", names(16 | int.MinValue, 0));
    Assert.Contains("MemberwiseClone", names(8 | int.MinValue, 1));
  }

  [Fact]
  public void GetDescCut()
  {
    char* buf = stackalloc char[8];
    // The 8-char buffer gets only "StringB", but the return is still 13, the full length of
    // "StringBuilder".
    Assert.Equal("13StringB", br.GetDesc(sd, SB, null, buf, 8, 0) + new string(buf));
  }

  [Fact]
  public void BadAssemblyName()
  {
    // A separate Session, so Shown holds only the messages from this test.
    Session s = new Session();
    ToTelsalinDelegates b = new ToTelsalinDelegates(s.Table);
    Assert.True(null == b.LoadAssemblies(s.Table, null, null, S("System.Xml.dll;No.Such.Assembly")));
    Assert.Contains("FileNotFoundException", s.Shown.ToString());
    // A name with no .dll suffix fails without writing a message to Shown.
    Assert.True(null == b.LoadAssemblies(s.Table, null, null, S("Other.Bad")));
    Assert.DoesNotContain("Other.Bad", s.Shown.ToString());
  }
}
