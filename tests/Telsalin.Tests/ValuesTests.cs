/*
 * Checks how the bridge creates .NET objects, calls their members and turns values back and forth
 * between interpreter and .NET form. Most tests go through Call, which finds a method or property
 * by name from the arguments and then runs it. The result comes back in the same LOCALP that
 * carried the arguments. Handles come from Module1.SaveObject, and V turns them back into objects.
 * ByRef wrappers stand in for ref and out arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using TelsalinHost;
using TelsalinNet;
using Xunit;

public unsafe class ValuesTests
{
  static Session session = new Session();
  static ToTelsalinDelegates b = new ToTelsalinDelegates(session.Table);
  static sTelsalinInterfaces* sd = session.Table;

  public class Base { public int N; public Base(int n) { N = n; } public override string ToString() { return "base"; } }
  /// <summary>
  /// Kid and Base both override ToString with different results, so the tests can tell a virtual
  /// call from a base-class call.
  /// </summary>
  public class Kid : Base { public string S = "s"; public Kid() : base(0) { } public override string ToString() { return "kid"; } }

  static void* H(object o) { return Module1.SaveObject(o); }
  static object V(void* h) { return Module1.GetSavedObject(h); }

  // The method (or property when prop is set) found by FindMethodMatch (FindPropMatch) run with the
  // arguments; its result.
  static object Call(void* h, string name, object args, int prop = 0)
  {
    tagNET_FROM_APL f = new tagNET_FROM_APL();
    f.handle = h;
    // The match call and the invoke call share this LOCALP, and its value is replaced by the
    // result.
    f.args = LOCALP.Make(args);
    // The name pointer is valid only inside this fixed block, so the match lookup must run in
    // here.
    fixed (char* n = name)
    {
      f.name = n;
      Assert.Equal(1, 0 != prop ? b.FindPropMatch(sd, &f) : b.FindMethodMatch(sd, &f));
    }
    Assert.Equal(1, 0 != prop ? b.GetProperty(sd, h, f.match, f.args) : b.CallMethod(sd, h, f.match, f.args, 0));
    return LOCALP.Value(f.args);
  }

  [Fact]
  public void StringBuilderMadeAndCalled()
  {
    // Builds new StringBuilder("x"); after the three Appends below it reads "x"+"ab"+"5"+"2.5" =
    // "xab52.5".
    void* h = b.Load(sd, null, null, H(typeof(StringBuilder)), LOCALP.Make("x"));
    Call(h, "Append", "ab");
    Call(h, "Append", 5);
    Assert.Equal("xab52.5", Call(h, "Append", 2.5).ToString());
    int syn;
    void* list;
    fixed (char* n = "Append")
      Assert.Equal((int)MemberTypes.Method, b.IsMember(sd, h, null, n, &syn, &list, 0));
    // The whole Append member group from IsMember is passed, and CallMethod picks the overload;
    // the length becomes 8.
    Assert.Equal(1, b.CallMethod(sd, h, list, LOCALP.Make("c"), 0));
    Assert.Equal("xab52.5c", V(h).ToString());
    Assert.Equal(8, Call(h, "Length", null, 1));
    Assert.Equal(1, b.SetProperty(sd, h, H(typeof(StringBuilder).GetProperty("Capacity")), LOCALP.Make(100), 0));
    Assert.Equal(100, ((StringBuilder)V(h)).Capacity);
    Dictionary<string, int> d = new Dictionary<string, int>();
    // The key "a" is stored with the double 2.0, which reads back as the int 2 that the
    // dictionary's value type requires.
    b.SetDefaultProperty(sd, H(d), null, LOCALP.Make(new object[] { "a", 2.0 }));
    LOCALP* lp = LOCALP.Make("a");
    b.GetDefaultProperty(sd, H(d), null, lp);
    Assert.Equal(2, LOCALP.Value(lp));
  }

  [Fact]
  public void FieldsBaseMembersCastAndToString()
  {
    Kid k = new Kid();
    void* h = H(k);
    void* fld = H(typeof(Kid).GetMember("S"));
    Assert.Equal(1, b.SetField(sd, h, fld, LOCALP.Make("t")));
    LOCALP* lp = LOCALP.Make(null);
    Assert.Equal(1, b.GetField(sd, h, fld, lp));
    Assert.Equal("t", LOCALP.Value(lp));
    Pocket* p = Pocket.Make(7);
    // Runs Base(int) on the Kid that already exists, so its N becomes 7.
    Assert.Equal(1, b.CallBaseConstructor(sd, h, null, &p));
    Assert.Equal(7, k.N);
    lp = LOCALP.Make(null);
    // The last argument set to 1 gives a non-virtual call, so Kid's override is skipped and Base's
    // "base" is returned.
    Assert.Equal(1, b.CallMethod(sd, h, H(typeof(Kid).GetMethod("ToString")), lp, 1));
    Assert.Equal("base", LOCALP.Value(lp));
    Assert.Equal(1, b._ToString(sd, h, H(typeof(Base)), lp));
    Assert.Equal("base", LOCALP.Value(lp));
    Assert.Equal((short)3, V(b.Cast(sd, 0, H(typeof(short)), null, LOCALP.Make(3))));
  }

  [Fact]
  public void ValuesBothWays()
  {
    void* h = H(new char[] { 'a', 'b' });
    // Mode 1 turns the char array into the string "ab".
    Assert.Equal("ab", Pocket.Value(b.delObjectToPock(sd, h, 1)));
    Assert.Equal(0, b.InUse(h));
    Pocket* p = Pocket.Make(new object[] { 1, 2.0 });
    // The mixed int and double elements become a long[] of 1 and 2.
    Assert.Equal(new long[] { 1, 2 }, Module1.PockToType(sd, &p, 0, typeof(long[])));
  }

  [Fact]
  public void ReferenceArgumentSetBack()
  {
    void* r;
    fixed (char* n = "Telsalin.ByRef")
      r = b.Load(sd, null, n, null, LOCALP.Make(0));
    Telsalin.ByRef v = (Telsalin.ByRef)V(r);
    // TryParse's out argument is written back into the ByRef, and its bool result comes back as 1
    // or 0; a failed parse leaves 0.
    Assert.Equal(1, Call(H(typeof(int)), "TryParse", new object[] { "42", v }));
    Assert.Equal(42, v.Value);
    Assert.Equal(0, Call(H(typeof(int)), "TryParse", new object[] { "x", v }));
    Assert.Equal(0, v.Value);
    // The double 3.0 is stored as the int the ByRef already holds.
    Assert.Equal(1, b.SetProperty(sd, r, H(typeof(Telsalin.ByRef).GetProperty("Value")), LOCALP.Make(3.0), 0));
    Assert.Equal(3, v.Value);
  }

  public static class R { public static void Renew(ref int[] a) { a = new int[] { 7, 8, 9 }; } }

  [Fact]
  public void ArrayReferenceCopiedIntoTheOriginal()
  {
    int[] a = { 1, 2, 3 };
    void* r = b.Load(sd, null, null, H(typeof(Telsalin.ByRef)), LOCALP.Make(a));
    // Renew assigns a new array, yet the original local array a is changed, so the elements are
    // copied into it.
    Call(H(typeof(R)), "Renew", V(r));
    Assert.Equal(new[] { 7, 8, 9 }, a);
  }

  [Fact]
  public void HandlesComparedAndSorted()
  {
    void* a = H(2);
    void* dup = b.DupHandle(sd, a);
    Assert.Equal(1, b.Equality(sd, a, dup));
    Assert.Equal(0, b.Equality(sd, a, H(3)));
    void*[] hs = new void*[] { H(3), a, H(1) };
    fixed (void** p = hs)
    {
      // Mode 1 sorts the handles in ascending order of their values; mode 0 sorts them in
      // descending order, putting 3 first.
      Assert.Equal(1, b.SortRefArray(sd, p, 3, 1));
      Assert.Equal(new object[] { 1, 2, 3 }, new[] { V(p[0]), V(p[1]), V(p[2]) });
      b.SortRefArray(sd, p, 3, 0);
      Assert.Equal(3, V(p[0]));
    }
    Assert.Equal(1, b.Compact(sd));
  }

  [Fact]
  public void ListFilledEnumeratedAndSorted()
  {
    void* h;
    // A closed generic type is created by its name with no constructor arguments.
    fixed (char* n = "System.Collections.Generic.List`1[System.Int32]")
      h = b.Load(sd, null, n, null, null);
    foreach (int i in new[] { 3, 1, 2 })
      Call(h, "Add", i);
    Call(h, "Sort", null);
    void* e = b.EnumeratorCreate(sd, h);
    LOCALP* lp = LOCALP.Make(null);
    // After Sort the list is 1,2,3: GetNext yields 1, GetAll returns the remaining 2 values, and
    // then both report 0 when nothing is left.
    Assert.Equal(1, b.EnumeratorGetNext(sd, e, lp));
    Assert.Equal(1, LOCALP.Value(lp));
    Assert.Equal(2, b.EnumeratorGetAll(sd, e, lp));
    Assert.Equal(new object[] { 2, 3 }, LOCALP.Value(lp));
    Assert.Equal(0, b.EnumeratorGetNext(sd, e, lp));
    Assert.Equal(0, b.EnumeratorGetAll(sd, e, lp));
  }

  public static class O
  {
    public static string M(double x) { return "double"; }
    public static string M(int x) { return "int"; }
    public static string M(string x) { return "string"; }
    public static string M(int[] x) { return "int[]"; }
  }

  [Fact]
  public void OverloadChosenByArgumentTypes()
  {
    void* t = H(typeof(O));
    Assert.Equal("int", Call(t, "M", 1));
    Assert.Equal("double", Call(t, "M", 2.5));
    Assert.Equal("string", Call(t, "M", "a"));
    // The array is wrapped once more, because a bare object[] would be taken as the argument list
    // itself.
    Assert.Equal("int[]", Call(t, "M", new object[] { new object[] { 1, 2 } }));
  }

  [Fact]
  public void ValuesThatDoNotConvert()
  {
    Assert.Throws<InvalidCastException>(() => b.Cast(sd, 0, H(typeof(int)), null, LOCALP.Make("abc")));
    void* h = H(new StringBuilder());
    // Failed conversions here return 0 instead of throwing; "x" has no Insert overload that takes
    // a string as its first argument.
    Assert.Equal(0, b.SetProperty(sd, h, H(typeof(StringBuilder).GetProperty("Capacity")), LOCALP.Make("abc"), 0));
    Assert.Equal(0, b.CallMethod(sd, h, H(typeof(StringBuilder).GetMember("Insert")), LOCALP.Make(new object[] { "x", "y" }), 0));
    Assert.Throws<InvalidCastException>(() => new Telsalin.ByRef(0).SetValue(sd, LOCALP.Make("abc")));
    // A two-element value cannot go back into a ByRef that holds a one-element int[].
    Assert.Throws<ByRefException>(() => new Telsalin.ByRef(new int[1]).SetValue(sd, LOCALP.Make(new object[] { 1, 2 })));
  }

  [Fact]
  public void IndexedProperty()
  {
    void* h = H(new List<int> { 4, 5 });
    void* item = H(typeof(List<int>).GetProperty("Item"));
    // The last argument set to 1 marks the property as indexed: index 1, value 9.
    Assert.Equal(1, b.SetProperty(sd, h, item, LOCALP.Make(new object[] { 1, 9 }), 1));
    Assert.Equal(9, Call(h, "Item", 1, 1));
    Assert.Equal(4, Call(h, "Item", 0, 1));
  }

  [Fact]
  public void DestroyedHandleNoLongerInUse()
  {
    MemoryStream m = new MemoryStream();
    void* h = H(m);
    void* dup = b.DupHandle(sd, h);
    // Mode 0 frees the handle only, and the stream stays open; mode 1 disposes the object, and a
    // second Destroy of the same handle returns 0.
    Assert.Equal(1, b.Destroy(h, 0));
    Assert.Equal(0, b.InUse(h));
    Assert.True(m.CanRead);
    Assert.Equal(1, b.Destroy(dup, 1));
    Assert.False(m.CanRead);
    Assert.Equal(0, b.Destroy(dup, 1));
  }
}
