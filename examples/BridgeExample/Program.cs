using System;
using System.Globalization;
using TelsalinHost;
using TelsalinNet;

// <summary>
// Does the interpreter's part: makes a session, creates the bridge with its interface table and asks
// it about a type and a member given on the command line: BridgeExample TYPE MEMBER [ARG...]
// With arguments it makes an instance of the type (Load), finds the method that fits them
// (FindMethodMatch; an argument that reads as a number is passed as a number, as APL would),
// calls it (CallMethod) and prints the result.
// </summary>
public static class Program
{
  public static unsafe int Main(string[] args)
  {
    if (args.Length < 2)
    {
      Console.WriteLine("usage: BridgeExample TYPE MEMBER [ARG...]");
      return 2;
    }
    Session session = new Session();
    ToTelsalinDelegates bridge = new ToTelsalinDelegates(session.Table);
    void* type = null;
    fixed (char* name = args[0])
      Console.WriteLine("IsType " + args[0] + ": " + bridge.IsType(session.Table, null, name, &type));
    if (null == type)
      return 1;
    Console.WriteLine("GetTypeFlags: " + bridge.GetTypeFlags(session.Table, type));
    if (2 == args.Length)
    {
      fixed (char* member = args[1])
        Console.WriteLine("IsInterfaceMethod " + args[1] + ": " + bridge.IsInterfaceMethod(session.Table, type, member));
      return 0;
    }
    object[] list = new object[args.Length - 2];
    for (int i = 2; i < args.Length; i++)
    {
      int n;
      double d;
      if (int.TryParse(args[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
        list[i - 2] = n;
      else if (double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out d))
        list[i - 2] = d;
      else
        list[i - 2] = args[i];
    }
    tagNET_FROM_APL f = new tagNET_FROM_APL();
    f.handle = bridge.Load(session.Table, null, null, type, null);
    f.args = LOCALP.Make(list);
    fixed (char* member = args[1])
    {
      f.name = member;
      if (0 == bridge.FindMethodMatch(session.Table, &f))
      {
        Console.WriteLine("no " + args[1] + " fits the arguments");
        return 1;
      }
    }
    bridge.CallMethod(session.Table, f.handle, f.match, f.args, 0);
    Console.WriteLine(args[1] + ": " + LOCALP.Value(f.args));
    return 0;
  }
}
