/*
 * The one CodeDom tree serves twice: the provider turns it into the source that is printed, and
 * the same unit goes to CompileAssemblyFromDom unless a file is named. The compiler's messages are
 * all printed before HasErrors is checked, so warnings show as well, and only a run without errors
 * reaches the listing of compiled types.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using Telsalin.Compiler;

// <summary>
// Builds a small CodeDom tree (a namespace with a class), prints the Telsalin source that TelsalinCodeProvider
// writes for it, compiles it (with the compiler named by the setting TelsalinCompilerFullPath) and prints the
// compiled types or the errors. With an argument, compiles that source file instead: CompilerExample [FILE]
// </summary>
public static class Program
{
  public static int Main(string[] args)
  {
    CodeNamespace ns = new CodeNamespace("Shapes");
    ns.Imports.Add(new CodeNamespaceImport("System.Drawing"));
    CodeTypeDeclaration square = new CodeTypeDeclaration("Square");
    ns.Types.Add(square);
    CodeMemberField side = new CodeMemberField(typeof(int), "side");
    side.Attributes = MemberAttributes.Private;
    square.Members.Add(side);
    CodeConstructor ctor = new CodeConstructor();
    ctor.Attributes = MemberAttributes.Public;
    square.Members.Add(ctor);
    CodeMemberMethod area = new CodeMemberMethod();
    area.Name = "Area";
    // Final makes the method non-virtual in CodeDom's terms, so it is generated as a plain public
    // method.
    area.Attributes = MemberAttributes.Public | MemberAttributes.Final;
    area.ReturnType = new CodeTypeReference(typeof(int));
    area.Parameters.Add(new CodeParameterDeclarationExpression(typeof(int), "times"));
    CodeFieldReferenceExpression s = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "side");
    // Returns side × side × times, the two sides multiplied in the inner expression: with side 3
    // and times 2 that is 3 × 3 × 2 = 18.
    area.Statements.Add(new CodeMethodReturnStatement(new CodeBinaryOperatorExpression(new CodeBinaryOperatorExpression(
      s, CodeBinaryOperatorType.Multiply, s), CodeBinaryOperatorType.Multiply, new CodeArgumentReferenceExpression("times"))));
    square.Members.Add(area);
    CodeMemberProperty name = new CodeMemberProperty();
    name.Name = "Name";
    name.Type = new CodeTypeReference(typeof(string));
    name.Attributes = MemberAttributes.Public | MemberAttributes.Final;
    // The text holds an apostrophe, so the printed source shows how the generator writes one
    // inside a string.
    name.GetStatements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression("it's a square")));
    square.Members.Add(name);
    CodeCompileUnit unit = new CodeCompileUnit();
    unit.Namespaces.Add(ns);

    TelsalinCodeProvider provider = new TelsalinCodeProvider();
    StringWriter source = new StringWriter();
    provider.GenerateCodeFromCompileUnit(unit, source, new CodeGeneratorOptions());
    Console.WriteLine(source);

    CompilerParameters options = new CompilerParameters();
    // In memory no output file is asked for; the assembly is reached through CompiledAssembly
    // below.
    options.GenerateInMemory = true;
    // With a file argument the printed source still comes from the tree; only the compile step
    // switches to the file.
    CompilerResults results = 0 < args.Length ? provider.CompileAssemblyFromFile(options, args[0])
      : provider.CompileAssemblyFromDom(options, unit);
    // Warnings are in Errors too; HasErrors below counts only real errors, so a run with warnings
    // alone still succeeds.
    foreach (CompilerError e in results.Errors)
      Console.WriteLine("error " + e.ErrorNumber + " at " + e.FileName + " line " + e.Line + ":" + e.ErrorText);
    if (results.Errors.HasErrors) return 1;
    foreach (Type t in results.CompiledAssembly.GetTypes())
      Console.WriteLine("compiled type: " + t.FullName);
    return 0;
  }
}
