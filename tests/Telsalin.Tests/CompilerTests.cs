/*
 * Tests TelsalinCodeProvider from both sides: its generator, by rendering a CodeDOM tree and
 * single expressions to text and matching the expected lines, and its compiler, by building
 * assemblies from files, source strings and DOM units. Unit and Good are the shared inputs, and
 * Temp writes text to a fresh path so that each compile reads its own file. All tests share one
 * static provider.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using Telsalin.Compiler;
using Xunit;

public class CompilerTests
{
  static TelsalinCodeProvider provider = new TelsalinCodeProvider();
  /// <summary>
  /// Namespace A with class B, which holds one function F between ∇ lines, and an empty class C;
  /// the compile tests look up A.B and A.C from this text.
  /// </summary>
  const string Good = ":Namespace A\n:Class B\n∇ r←F\nr←1\n∇\n:EndClass\n:Class C\n:EndClass\n:EndNamespace\n";

  /// <summary>
  /// Builds namespace Shapes, which imports System.Text and holds class Square: an int field, an
  /// Area method that multiplies that field by its argument, a string Name property whose value
  /// contains a quote, and a default constructor.
  /// </summary>
  static CodeCompileUnit Unit()
  {
    CodeTypeDeclaration c = new CodeTypeDeclaration("Square");
    c.Members.Add(new CodeMemberField(typeof(int), "side"));
    CodeMemberMethod m = new CodeMemberMethod();
    m.Name = "Area";
    m.ReturnType = new CodeTypeReference(typeof(int));
    m.Parameters.Add(new CodeParameterDeclarationExpression(typeof(int), "n"));
    m.Statements.Add(new CodeMethodReturnStatement(new CodeBinaryOperatorExpression(
      new CodeFieldReferenceExpression(null, "side"), CodeBinaryOperatorType.Multiply, new CodeArgumentReferenceExpression("n"))));
    c.Members.Add(m);
    CodeMemberProperty p = new CodeMemberProperty();
    p.Name = "Name";
    p.Type = new CodeTypeReference(typeof(string));
    p.GetStatements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression("it's")));
    c.Members.Add(p);
    c.Members.Add(new CodeConstructor());
    CodeNamespace ns = new CodeNamespace("Shapes");
    ns.Imports.Add(new CodeNamespaceImport("System.Text"));
    ns.Types.Add(c);
    CodeCompileUnit u = new CodeCompileUnit();
    u.Namespaces.Add(ns);
    return u;
  }

  static string Temp(string ext, string text)
  {
    // The extension is appended after GetTempFileName, so the returned path differs from the file
    // that call created.
    string f = Path.GetTempFileName() + ext;
    File.WriteAllText(f, text);
    return f;
  }

  /// <summary>
  /// Renders one expression without generator options so that tests can compare its exact text.
  /// </summary>
  static string Expr(CodeExpression e)
  {
    StringWriter w = new StringWriter();
    provider.GenerateCodeFromExpression(e, w, null);
    return w.ToString();
  }

  [Fact]
  public void GeneratesSource()
  {
    StringWriter w = new StringWriter();
    provider.GenerateCodeFromCompileUnit(Unit(), w, new CodeGeneratorOptions());
    string s = w.ToString();
    // Each expected line must appear whole, with a newline on each side, after carriage returns
    // are stripped so either line ending matches; trailing spaces, as in ":EndClass ", are part of
    // the match.
    foreach (string line in new string[] { ":Namespace Shapes", ":Using System.Text", ":Class Square",
      ":Field private final  System.Int32 side←0", "∇ {r}←Area args;⎕IO;⎕ML;n", "n ←args", "r←(side×n)",
      "∇ r←get_Name;⎕IO;⎕ML", "r←'it''s'", "∇Constructor;⎕IO;⎕ML", "∇", ":EndClass ", ":EndNamespace" })
      Assert.Contains("\n" + line + "\n", s.Replace("\r", ""));
    // Empty stays '', a one-character string becomes (,'''') with its quote doubled, a newline is
    // spliced in as ⎕AV[⎕IO+2] between quoted pieces, and null becomes (⎕NS'').
    Assert.Equal("''", Expr(new CodePrimitiveExpression("")));
    Assert.Equal("(,'''')", Expr(new CodePrimitiveExpression("'")));
    Assert.Equal("'a',⎕AV[⎕IO+2],'b\"'", Expr(new CodePrimitiveExpression("a\nb\"")));
    Assert.Equal("(⎕NS'')", Expr(new CodePrimitiveExpression(null)));
    Assert.Equal("do", provider.CreateEscapedIdentifier("do"));
    Assert.Equal("x", provider.CreateValidIdentifier("x"));
    // ops has one character per entry of types, in the same order, so ops[i] is the expected
    // symbol for types[i]; for example Multiply gives × and BitwiseAnd gives ^, while ∨ serves
    // both BooleanOr and BitwiseOr.
    string ops = "+-×÷|<≤=≥>≠∧∨^∨";
    CodeBinaryOperatorType[] types = { CodeBinaryOperatorType.Add, CodeBinaryOperatorType.Subtract,
      CodeBinaryOperatorType.Multiply, CodeBinaryOperatorType.Divide, CodeBinaryOperatorType.Modulus,
      CodeBinaryOperatorType.LessThan, CodeBinaryOperatorType.LessThanOrEqual, CodeBinaryOperatorType.ValueEquality,
      CodeBinaryOperatorType.GreaterThanOrEqual, CodeBinaryOperatorType.GreaterThan,
      CodeBinaryOperatorType.IdentityInequality, CodeBinaryOperatorType.BooleanAnd, CodeBinaryOperatorType.BooleanOr,
      CodeBinaryOperatorType.BitwiseAnd, CodeBinaryOperatorType.BitwiseOr };
    for (int i = 0; i < types.Length; i++)
      Assert.Equal("(a" + ops[i] + "b)", Expr(new CodeBinaryOperatorExpression(
        new CodeVariableReferenceExpression("a"), types[i], new CodeVariableReferenceExpression("b"))));
  }

  [Fact]
  public void CompilesFileIntoLoadedAssembly()
  {
    CompilerResults r = provider.CompileAssemblyFromFile(new CompilerParameters { GenerateInMemory = true }, Temp(".apl", Good));
    Assert.Empty(r.Errors);
    Assert.NotNull(r.CompiledAssembly.GetType("A.B"));
    Assert.NotNull(r.CompiledAssembly.GetType("A.C"));
    // With GenerateInMemory set, the assembly is loaded but no path is reported.
    Assert.Null(r.PathToAssembly);
    CompilerParameters o = new CompilerParameters();
    r = provider.CompileAssemblyFromFile(o, Temp(".apl", Good));
    // Without it, the reported path must match OutputAssembly on the same parameters object and
    // name a file that exists.
    Assert.Equal(o.OutputAssembly, r.PathToAssembly);
    Assert.True(File.Exists(r.PathToAssembly));
  }

  [Fact]
  public void ReportsErrorLines()
  {
    string bad = Temp(".apl", ":Namespace A\n:Class B\n∇ r←F\n:EndClass\n:EndClass\n");
    CompilerResults r = provider.CompileAssemblyFromFile(new CompilerParameters(), bad);
    string[] seen = new string[r.Errors.Count];
    for (int i = 0; i < seen.Length; i++)
      seen[i] = r.Errors[i].FileName + "|" + r.Errors[i].Line + "|" + r.Errors[i].ErrorNumber + "|" + r.Errors[i].ErrorText;
    // Expected order: the stray closer as it is met, then at end of input the still-open function
    // and namespace, innermost first, each tagged with the line that opened it.
    Assert.Equal(new string[] { bad + "|5|002| :EndClass without its opening line: no open :Class",
      bad + "|3|003| function not closed: no closing ∇", bad + "|1|002| :Namespace A not closed: no :EndNamespace" }, seen);
  }

  [Fact]
  public void CompilesDomAndSource()
  {
    CompilerParameters o = new CompilerParameters { GenerateInMemory = true };
    Assert.NotNull(provider.CompileAssemblyFromDom(o, Unit()).CompiledAssembly.GetType("Shapes.Square"));
    o = new CompilerParameters { GenerateInMemory = true };
    Assert.NotNull(provider.CompileAssemblyFromSource(o, Good).CompiledAssembly.GetType("A.C"));
    // An empty snippet whose LinePragma names a file compiles that file's contents, while the last
    // snippet compiles its own text.
    CodeSnippetCompileUnit ws = new CodeSnippetCompileUnit("");
    ws.LinePragma = new CodeLinePragma(Temp(".dws", Good), 1);
    o = new CompilerParameters { GenerateInMemory = true };
    Assert.NotNull(provider.CompileAssemblyFromDom(o, ws).CompiledAssembly.GetType("A.B"));
    o = new CompilerParameters { GenerateInMemory = true };
    Assert.NotNull(provider.CompileAssemblyFromDom(o, new CodeSnippetCompileUnit(Good)).CompiledAssembly.GetType("A.C"));
  }
}
