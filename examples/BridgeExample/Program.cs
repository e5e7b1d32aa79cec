using System;
using TelsalinHost;
using TelsalinNet;

// <summary>
// Does the interpreter's part: makes a session, creates the bridge with its interface table and asks
// it about a type and a member given on the command line: BridgeExample TYPE MEMBER
// </summary>
public static class Program
{
  public static unsafe int Main(string[] args)
  {
    if (args.Length < 2)
    {
      Console.WriteLine("usage: BridgeExample TYPE MEMBER");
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
    fixed (char* member = args[1])
      Console.WriteLine("IsInterfaceMethod " + args[1] + ": " + bridge.IsInterfaceMethod(session.Table, type, member));
    return 0;
  }
}
