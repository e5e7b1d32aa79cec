using System;
using System.IO;

namespace TelsalinNet
{
  // <summary>
  // AV - the characters of the atomic vector that the generator writes Telsalin source with.
  // </summary>
  public static class AV
  {
    // the positions the generator uses, and the character at each (as the generator uses it)
    static readonly int[] At = { 13, 15, 48, 78, 83, 160, 161, 162, 163, 164, 165, 166, 167, 168, 169, 170, 171,
      174, 183, 184, 185, 186, 192, 193, 194, 215, 244, 245, 247, 248, 253 };
    const string Chars = "'⍵0NS<≤=≥>≠∨∧-+÷×⍴∇^(⊂|;,\"⋄←⍝)⎕";

    // <summary>
    // The character at position i.
    // </summary>
    public static char U(int i)
    {
      for (int k = 0; k < At.Length; k++)
        if (At[k] == i) return Chars[k];
      throw new ArgumentOutOfRangeException("i");
    }

    public static void Write(TextWriter w, int i)
    {
      w.Write(U(i));
    }

    public static void Write(TextWriter w, string s)
    {
      w.Write(s);
    }

    public static void WriteLine(TextWriter w, int i)
    {
      w.WriteLine(U(i));
    }

    public static void WriteLine(TextWriter w, string s)
    {
      w.WriteLine(s);
    }

    // <summary>
    // An expression picking the character at position i of ⎕AV; fromZero: i counts from 0, whatever ⎕IO is.
    // </summary>
    public static string Indexed(int i, bool fromZero)
    {
      string q = U(253).ToString();
      return q + "AV[" + (fromZero ? q + "IO+" : "") + i + "]";
    }
  }
}
