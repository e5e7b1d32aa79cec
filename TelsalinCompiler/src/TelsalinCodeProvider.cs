/*
 * Serves a CodeDom provider in which one generator object, built in the constructor, answers both
 * the compiler and the generator factory methods, and a single-unit compile from a DOM goes
 * straight to it.
 */
using System.CodeDom.Compiler;
using System;

namespace Telsalin.Compiler
{
  public class TelsalinCodeProvider : CodeDomProvider
  {
    /// <summary>
    /// Both factory methods return this same object.
    /// </summary>
    TelsalinCodeGenerator generator;
 
    public TelsalinCodeProvider() {
      generator = new TelsalinCodeGenerator();
    }

    public override string FileExtension { get { return "apl"; } }

    [Obsolete]
    public override ICodeCompiler CreateCompiler() { return generator; }
    [Obsolete]
    public override ICodeGenerator CreateGenerator() { return generator; }

    /// <summary>
    /// One unit goes through the generator's FromDom, which compiles a workspace that the unit names.
    /// </summary>
    public override CompilerResults CompileAssemblyFromDom(CompilerParameters options, params System.CodeDom.CodeCompileUnit[] units) {
      if (1 == units.Length) return ((ICodeCompiler)generator).CompileAssemblyFromDom(options, units[0]);
      // Zero or several units take the base provider's path.
      return base.CompileAssemblyFromDom(options, units);
    }

  }
}
