// Stand-in for the Telsalin compiler (a host program), run as: TelsalinC "FILE"... /o:"ASSEMBLY" [other options].
// It reports unbalanced :Namespace/:EndNamespace, :Class/:EndClass or ∇ lines and missing files on its output as
// FILE(LINE,COL): error NUMBER: TEXT; otherwise it writes ASSEMBLY with a public class for each :Class.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

public static class TelsalinC
{
  public static int Main(string[] args)
  {
    string output = null;
    ArrayList classes = new ArrayList();
    int errors = 0;
    foreach (string a in args)
    {
      if (a.StartsWith("/o:")) output = a.Substring(3);
      else if (0 != a.Split(':')[0].LastIndexOf('/')) errors += Check(a, classes); // not an option /NAME[:VALUE]
    }
    if (0 != errors || null == output) return 1;
    string name = Path.GetFileNameWithoutExtension(output);
    AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save,
      Path.GetDirectoryName(Path.GetFullPath(output)));
    ModuleBuilder mb = ab.DefineDynamicModule(name, Path.GetFileName(output));
    foreach (string c in classes)
      mb.DefineType(c, TypeAttributes.Public | TypeAttributes.Class).CreateType();
    ab.Save(Path.GetFileName(output));
    return 0;
  }

  // <summary>
  // Checks one source file, adding the full name of each of its classes; the number of errors.
  // </summary>
  static int Check(string file, ArrayList classes)
  {
    if (!File.Exists(file)) return Error(file, 0, "001", "file not found: " + file);
    string[] lines = File.ReadAllLines(file);
    Stack open = new Stack(); // { keyword, name, line } of each :Namespace/:Class not yet ended
    int fn = 0, errors = 0;
    for (int i = 0; i < lines.Length; i++)
    {
      string t = lines[i].Trim();
      string[] w = (t + "  ").Split(' ');
      string k = w[0].ToLower();
      if (t.StartsWith("∇")) fn = (0 == fn) ? i + 1 : 0;
      else if (":namespace" == k || ":class" == k)
      {
        if (":class" == k)
        {
          string full = w[1];
          foreach (object[] o in open)
            if (":namespace" == ((string)o[0]).ToLower()) full = o[1] + "." + full;
          classes.Add(full);
        }
        open.Push(new object[] { w[0], w[1], i + 1 });
      }
      else if (":endnamespace" == k || ":endclass" == k)
      {
        if (0 != open.Count && ((string)((object[])open.Peek())[0]).Insert(1, "End").ToLower() == k) open.Pop();
        else errors += Error(file, i + 1, "002", w[0] + " without its opening line: no open " + w[0].Remove(1, 3));
      }
    }
    if (0 != fn) errors += Error(file, fn, "003", "function not closed: no closing ∇");
    foreach (object[] o in open)
      errors += Error(file, (int)o[2], "002", o[0] + " " + o[1] + " not closed: no " + ((string)o[0]).Insert(1, "End"));
    return errors;
  }

  // <summary>
  // Writes one error line; 1.
  // </summary>
  static int Error(string file, int line, string number, string text)
  {
    Console.WriteLine(file + "(" + line + ",1): error " + number + ": " + text);
    return 1;
  }
}
