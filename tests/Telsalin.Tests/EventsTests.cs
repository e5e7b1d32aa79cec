/*
 * Drives events, errors, threads and files through a bridge over a fresh Session for each test,
 * since xUnit makes a new instance of the class per test. Set hands the source object and a
 * per-source hashtable to SetEventHandler with instance 2 and class 3, and the registered "On"
 * handler records the event's arguments only for that pair, storing null otherwise, so Last shows
 * both what arrived and that the right instance and class were passed on.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TelsalinHost;
using TelsalinNet;
using Xunit;

public unsafe class EventsTests
{
  /// <summary>
  /// One instance event with two parameters and one static event with one, so RaiseEvent is tried
  /// on an object and on a type.
  /// </summary>
  public class Teller
  {
    public event Action<int, string> Told;
    public static event Action<int> Ticked;
  }

  Session s = new Session();
  ToTelsalinDelegates b;
  ArrayList got = new ArrayList();

  public EventsTests()
  {
    b = new ToTelsalinDelegates(s.Table);
    s.Register("On", (inst, cls, args) => { lock (got) got.Add(2 == inst && 3 == cls ? args : null); return null; });
  }

  int Set(object o, Hashtable events, string name, string fn)
  {
    fixed (char* n = name) fixed (char* f = fn)
      return b.SetEventHandler(s.Table, Module1.SaveObject(o), 0, Module1.SaveObject(events), 2, 3, n, f);
  }

  int Raise(object o, string name, object args)
  {
    fixed (char* n = name)
      return b.RaiseEvent(s.Table, Module1.SaveObject(o), n, LOCALP.Make(args));
  }

  object Last() { lock (got) return got[got.Count - 1]; }

  [Fact]
  public void EventsReachTheSessionAndComeOff()
  {
    System.Timers.Timer timer = new System.Timers.Timer(10);
    Button button = new Button();
    Teller teller = new Teller();
    Hashtable te = new Hashtable(), be = new Hashtable(), ee = new Hashtable();
    Assert.Equal(1, Set(timer, te, "Elapsed", "On"));
    timer.Start();
    // Waits at most 500 × 10 ms = 5 s for the first Elapsed to be recorded.
    for (int i = 0; i < 500 && 0 == got.Count; i++) Thread.Sleep(10);
    timer.Stop();
    // Gives a tick that started before Stop time to land before Last is read.
    Thread.Sleep(50);
    Assert.Same(timer, ((object[])Last())[0]);
    Assert.IsType<System.Timers.ElapsedEventArgs>(((object[])Last())[1]);
    Assert.Equal(1, Set(button, be, "Click", "On"));
    button.PerformClick();
    Assert.Same(button, ((object[])Last())[0]);
    Assert.Equal(1, Set(teller, ee, "Told", "On"));
    Assert.Equal(1, Raise(teller, "Told", new object[] { 3.0, "x" }));
    // 3.0 arrives as the int 3: the arguments are expected to be fitted to the event's Action<int,
    // string>.
    Assert.Equal(new object[] { 3, "x" }, Last());
    // An event the type does not have gives 0.
    Assert.Equal(0, Set(teller, ee, "None", "On"));

    void* args, invoke;
    fixed (char* n = "Told")
      Assert.Equal(1, b.GetEventArgs(s.Table, Module1.SaveObject(teller), n, LOCALP.Make(new object[] { 4.0, "y" }), &args, &invoke));
    Assert.Equal(new object[] { 4, "y" }, Module1.GetSavedObject(args));
    Assert.Equal("Invoke", ((MethodInfo)Module1.GetSavedObject(invoke)).Name);

    s.Register("Bad", (inst, cls, a) => { throw new Exception("DOMAIN ERROR"); });
    Set(teller, ee, "Told", "Bad");
    // Session turns the handler's throw into error 11; the test expects it back from RaiseEvent
    // inside a TargetInvocationException, with HResult 11 and the APL message.
    Exception e = Assert.Throws<TargetInvocationException>(() => Raise(teller, "Told", new object[] { 1, "" })).InnerException;
    Assert.Equal(11, e.HResult);
    Assert.Equal("DOMAIN ERROR", e.Message);
    // With an empty function name raising the event still returns, but gives 0.
    Set(teller, ee, "Told", "");
    Assert.Equal(0, Raise(teller, "Told", new object[] { 1, "" }));

    // Each RemoveAllEvents takes the same hashtable that Set filled for that source; afterwards no
    // tick or click may reach On, and the button's table must be empty.
    b.RemoveAllEvents(s.Table, Module1.SaveObject(timer), Module1.SaveObject(te));
    b.RemoveAllEvents(s.Table, Module1.SaveObject(button), Module1.SaveObject(be));
    lock (got) got.Clear();
    timer.Start();
    button.PerformClick();
    Thread.Sleep(100);
    Assert.Empty(got);
    Assert.Empty(be);
  }

  [Fact]
  public void StaticEventTakesOneArgument()
  {
    int seen = 0;
    Teller.Ticked += n => seen = n;
    // The static event is raised through the type's handle, and 5.0 must arrive as the int 5.
    Assert.Equal(1, Raise(typeof(Teller), "Ticked", 5.0));
    Assert.Equal(5, seen);
  }

  [Fact]
  public void AplErrorBecomesExceptionAndIsShown()
  {
    void* h;
    fixed (char* m = "DOMAIN ERROR") fixed (char* st = "#.F[3]") fixed (char* so = "F")
      h = b.CreateTelsalinException(s.Table, 11, m, st, so);
    Exception e = (Exception)Module1.GetSavedObject(h);
    Assert.Equal("F", e.Source);
    b.DisplayException(s.Table, h, 0);
    // Flags 0 show only the type name and message; the trailing newline comes from Session's
    // AppendLine.
    Assert.Equal("TelsalinErrorException: DOMAIN ERROR\n", s.Shown.ToString());
    s.Shown.Clear();
    try { throw new Exception("outer", e); }
    catch (Exception x) { b.DisplayException(s.Table, Module1.SaveObject(x), ADOC.DUMP); }
    string shown = s.Shown.ToString();
    Assert.StartsWith("System.Exception: outer\n", shown);
    Assert.Contains("AplErrorBecomesExceptionAndIsShown", shown);
    Assert.EndsWith("TelsalinErrorException: DOMAIN ERROR\n#.F[3]\n", shown);

    Assert.Equal("bad", ((Exception)Module1.GetSavedObject(b.CreateException(s.Table, LOCALP.Make("bad")))).Message);
    Assert.Same(e, Module1.GetSavedObject(b.CreateException(s.Table, LOCALP.Make(e))));
    // Stack section 0 is expected to name the calling method as Class.Method.
    Assert.Equal("EventsTests.AplErrorBecomesExceptionAndIsShown", Pocket.Value(b.GetNthStackSection(s.Table, 0)));
  }

  [Fact]
  public void NetThreadRunsAndEnds()
  {
    ManualResetEvent started = new ManualResetEvent(false), ended = new ManualResetEvent(false);
    object map = null;
    // The handler blocks with Sleep(-1) until its thread is aborted, and finally signals the end;
    // Session passes the map as a long, hence 42L.
    s.Register("RunThread", (i, c, a) => { map = a; started.Set(); try { Thread.Sleep(-1); } finally { ended.Set(); } return 0; });
    Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, b.CreateNetThread(s.Table, (void*)42));
    Assert.True(started.WaitOne(5000));
    Assert.Equal(42L, map);
    // Aborting a running thread gives 1; once it has ended the same map gives 0.
    Assert.Equal(1, b.AbortNetThread((void*)42));
    Assert.True(ended.WaitOne(5000));
    Assert.Equal(0, b.AbortNetThread((void*)42));
  }

  string Read(string file, int bytes)
  {
    fixed (char* f = file)
      return (string)Pocket.Value(b.ReadUnicodeFile(s.Table, f, bytes));
  }

  [Fact]
  public void UnicodeFilesAndControlHandle()
  {
    string f = Path.GetTempFileName();
    File.WriteAllText(f, "añb", new UTF8Encoding(true));
    Assert.Equal("añb", Read(f, 100));
    // The byte limit counts the 3-byte UTF-8 BOM: 4 bytes leave room for just "a".
    Assert.Equal("a", Read(f, 4));
    File.WriteAllText(f, "añb", Encoding.Unicode);
    // UTF-16 LE: a 2-byte BOM plus 2 bytes each for a and ñ make 6, so b is cut off.
    Assert.Equal("añ", Read(f, 6));
    File.WriteAllText(f, "añb", Encoding.BigEndianUnicode);
    Assert.Equal("añb", Read(f, 100));
    File.Delete(f);
    Button button = new Button();
    // The bridge must give the same window handle that the control's Handle reports.
    Assert.Equal(button.Handle, (IntPtr)b.GetControlHandle(s.Table, Module1.SaveObject(button)));
  }
}
