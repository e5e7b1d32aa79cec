// Stand-in for System.CodeDom.Compiler.Executor (outside code): Mono's passes the whole command line as the
// program's name. This one splits the quoted program from its arguments, runs it and captures its output.
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Telsalin.Compiler
{
  // <summary>
  // Executor - runs a command line, its output and error output written into the named (else new temp) files.
  // </summary>
  internal static class Executor
  {
    // <summary>
    // Runs "PROGRAM" ARGUMENTS and waits for it; a relative program is looked for beside this application first.
    // </summary>
    public static int ExecWaitWithCapture(IntPtr userToken, string cmd, TempFileCollection tempFiles, ref string outputName, ref string errorName)
    {
      int end = cmd.IndexOf('"', 1);
      string file = cmd.Substring(1, end - 1);
      string near = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
      if (File.Exists(near)) file = near;
      if (null == outputName || 0 == outputName.Length) outputName = tempFiles.AddExtension("out");
      if (null == errorName || 0 == errorName.Length) errorName = tempFiles.AddExtension("err");
      ProcessStartInfo psi = new ProcessStartInfo(file, cmd.Substring(end + 1));
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      psi.RedirectStandardError = true;
      using (Process p = Process.Start(psi))
      {
        Task<string> err = p.StandardError.ReadToEndAsync();
        File.WriteAllText(outputName, p.StandardOutput.ReadToEnd());
        File.WriteAllText(errorName, err.Result);
        p.WaitForExit();
        return p.ExitCode;
      }
    }
  }
}
