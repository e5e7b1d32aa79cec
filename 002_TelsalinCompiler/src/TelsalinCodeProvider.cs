using System.CodeDom.Compiler;
using System;

namespace Telsalin.Compiler
{
  public class TelsalinCodeProvider : CodeDomProvider
  {
    TelsalinCodeGenerator generator;
 
    public TelsalinCodeProvider() {
      generator = new TelsalinCodeGenerator();
    }

    /// <summary>
    /// CodeDom expects the extension without a leading dot.
    /// </summary>
    public override string FileExtension { get { return "apl"; } }

    [Obsolete]
    public override ICodeCompiler CreateCompiler() { return generator; }
    [Obsolete]
    public override ICodeGenerator CreateGenerator() { return generator; }

  }
}
