using System;
using System.IO;

namespace TelsalinNet
{
  // <summary>
  // AV - the characters of the atomic vector that the generator writes Telsalin source with.
  // </summary>
  public static class AV
  {
    public static char U(int i)
    {
      throw new NotImplementedException();
    }

    public static void Write(TextWriter w, int i)
    {
      throw new NotImplementedException();
    }

    public static void Write(TextWriter w, string s)
    {
      throw new NotImplementedException();
    }

    public static void WriteLine(TextWriter w, int i)
    {
      throw new NotImplementedException();
    }

    public static void WriteLine(TextWriter w, string s)
    {
      throw new NotImplementedException();
    }

    public static string Indexed(int i, bool b)
    {
      throw new NotImplementedException();
    }
  }
}
