namespace Telsalin.Compiler
{
using Microsoft.Win32;
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Diagnostics;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;
using System.Configuration;
using TelsalinNet;
using AV = TelsalinNet.AV;


/// <devdoc>
///    <para>Outputs Telsalin  source for the given CodeDom tree.</para>
/// </devdoc>
#pragma warning disable 618
public class TelsalinCodeGenerator : CodeCompiler {
    int UsingInitted;

	private bool Is64Bit()
	{
    string path=typeof(int).Assembly.CodeBase;
	return (-1 != path.IndexOf("/Framework64/"));

	}
	private UInt32 GetCompilerVersion()
	{
		string path=System.Environment.GetEnvironmentVariable("PATH");
		string[] paths=path.Split(';');
		foreach(string p in paths){
			try	{
				FileVersionInfo info=FileVersionInfo.GetVersionInfo(p+"\\"+CompilerName);
				return (UInt32)((info.ProductMajorPart<<16)+info.ProductMinorPart);
			}
			catch (Exception){} //Go on to next directory
		}
		return 0; //Compiler not found

	}
	UInt32 CompilerVersion;







    private int InCondition = 0;
    int InsertedLineCount = 0;

    public TelsalinCodeGenerator() {
	  CompilerVersion=GetCompilerVersion();
    }
	private static bool IsWorkspace(string file){
      file=file.ToUpper();
      return file.EndsWith(".DWS");
	}

    protected override CompilerResults FromDom(CompilerParameters p,System.CodeDom.CodeCompileUnit e) {
	 if (e is System.CodeDom.CodeSnippetCompileUnit){
	  System.CodeDom.CodeSnippetCompileUnit su=(System.CodeDom.CodeSnippetCompileUnit)e;
       if (null!=su.LinePragma && IsWorkspace(su.LinePragma.FileName))
		return FromFile(p,su.LinePragma.FileName);
     }

	  return base.FromDom(p,e);
    }
    protected override CompilerResults FromDomBatch(CompilerParameters p,System.CodeDom.CodeCompileUnit[] e) {
	 return base.FromDomBatch(p,e);
    }


	 protected string QuoteSnippetStringAPLStyle(string value) {


		char[] sourceArray = value.ToCharArray();
        StringBuilder builder = new StringBuilder(value.Length + 5);

		int quoteChars=0;
		int DQNeeded=0;

		int len=sourceArray.Length;
		if (len==0) {builder.Append(AV.U(13));builder.Append(AV.U(13));}
		else
		  if (len ==1) {builder.Append(AV.U(185));builder.Append(AV.U(194));}//'single quote - make character vector - append 194 empty branch to char first
		int i;

		for(i=0;i<len;i++){
			switch(sourceArray[i]){
				case '\r':
					if (0!=quoteChars%2){//need closing quote before CR
						builder.Append(AV.U(13));
						quoteChars++;
						builder.Append(",");
						}

					builder.Append(AV.Indexed(3,true));
					DQNeeded=1;
					break;
				case '\t':
					if (0!=quoteChars%2){//need closing quote before tab
						builder.Append(AV.U(13));
						quoteChars++;
						builder.Append(",");
						}
					builder.Append(AV.Indexed(9,true));
					DQNeeded=1;
					break;
				case '\0':
					if (0!=quoteChars%2){
						builder.Append(AV.U(13));
						quoteChars++;
						builder.Append(",");
						}
					builder.Append(AV.Indexed(0,true));
					DQNeeded=1;
					break;
				case '\n':
					if (0!=quoteChars%2){
						builder.Append(AV.U(13));
						quoteChars++;
						builder.Append(",");
						}
					builder.Append(AV.Indexed(2,true));
					DQNeeded=1;
					break;
				case '"':
					if (0!=DQNeeded)
						builder.Append(",");

					if (0==quoteChars%2){
						//if need to open a quote be open with dq not sq
						builder.Append(AV.U(13));
						quoteChars++;
					}
					builder.Append("\"");
					DQNeeded=0;
					break;
				case '\'':
					if (0!=DQNeeded)
						builder.Append(",");

					if ( 0==quoteChars%2){
						builder.Append(AV.U(13));
						quoteChars++;
						}
					builder.Append(AV.U(13));builder.Append(AV.U(13));//a quote is doubled inside quotes
					DQNeeded=0;
					break;
				case '\\':	//may not ever need ot be escaped in APL but need to prevent escapes
					if (0!=DQNeeded)
						builder.Append(",");

					if (0==quoteChars%2){
						builder.Append(AV.U(13));
						quoteChars++;
						}
					builder.Append("\\");

					DQNeeded=0;
					break;
				default:
					if (0!=DQNeeded)
						builder.Append(",");

					if (0==quoteChars%2){
						builder.Append(AV.U(13));
						quoteChars++;
						}
					builder.Append(sourceArray[i]);
					DQNeeded=0;
					break;
			
			}
		}
	if ( 0!=quoteChars%2){
		builder.Append(AV.U(13));
		quoteChars++;//maybe never used, restore in case add new code

		}
	if (len==1) builder.Append(AV.U(248));//close paren

		return builder.ToString();
     }


	 string GenerateFileNames(string[] FileNames){
		 string FileNamesToAPL="";
		 foreach(string fn in FileNames){
			FileNamesToAPL +="\"";
			FileNamesToAPL +=fn;
			FileNamesToAPL +="\" ";
		};
		return FileNamesToAPL;
	 }

	
    private string QuoteSnippetStringVerbatimStyle(string value, bool escapeUnicode) 
    {
        char[] sourceArray = value.ToCharArray();
        StringBuilder builder = new StringBuilder(value.Length + 5);
        builder.Append("@\"");
        for (int i = 0; i < sourceArray.Length; i++)
        {
            if (sourceArray[i] == '"')
            {
                builder.Append("\"\"");
            }
            else
            {
                builder.Append(sourceArray[i]);
            }
        }
        builder.Append("\"");
        return builder.ToString();
    }

        private string GetCompilerFullPath(){
            return ConfigurationManager.AppSettings["TelsalinCompilerFullPath"];
        }


    
    protected override string QuoteSnippetString(string value) {
	 return 	QuoteSnippetStringAPLStyle(value);
    }

    /// <devdoc>
    ///    <para>Invokes the Telsalin compiler with the specified parameter
    ///       string.</para>
    /// </devdoc>
    internal void Compile(CompilerParameters options, CompilerResults results, string arguments, ref string outputFile, ref int nativeReturnValue) {
		string output = null;

        outputFile = options.TempFiles.AddExtension("out");
		string compilerFullPath=GetCompilerFullPath();
		if ( null==compilerFullPath)
		compilerFullPath=CompilerName;

		arguments += " /nomessages";
		arguments += " ";
		arguments += options.CompilerOptions;
		if (!options.IncludeDebugInformation)
                    arguments += " /runtime";
		arguments += " /t:library";
		arguments += " /o:"; arguments += "\""; arguments += options.OutputAssembly; arguments += "\" ";
		arguments += " /e:"; arguments += "\""; arguments += outputFile; arguments += "\" ";

        if (null != options.Win32Resource) {
			arguments += " /res:";
			arguments += "\"";
			arguments += options.Win32Resource;
			arguments += "\" ";
        }
		foreach (string s in options.ReferencedAssemblies){
           arguments += " /r:";
		   arguments += "\"";
		   arguments += s;
		   arguments += "\"";
		}

       nativeReturnValue = Executor.ExecWaitWithCapture(options.UserToken, 
			"\"" +  compilerFullPath + "\" " + arguments, options.TempFiles, ref outputFile, ref output);
		

    }

    /// <devdoc>
    ///    <para>Compiles the given file or files.</para>
    /// </devdoc>
    protected override CompilerResults FromFileBatch(CompilerParameters options, string[] fileNames) {

		string output = null;
		int nativeReturnValue = 0;
		CompilerResults results = new CompilerResults(options.TempFiles);
		if ( options.OutputAssembly == null ||
			options.OutputAssembly.Length == 0) {
			options.OutputAssembly = results.TempFiles.AddExtension("dll", !options.GenerateInMemory);
		}
		results.TempFiles.AddExtension("pdb");
		string arguments=GenerateFileNames(fileNames);

        Compile(options, results, arguments, ref output, ref nativeReturnValue);

		results.NativeCompilerReturnValue = nativeReturnValue;

		
		// read the output file with compiler warnings and errors, and put them in the right place
		FileStream  fileOutputReader = new FileStream(output, FileMode.Open, FileAccess.Read);
			
		if (fileOutputReader.Length>0) {
            StreamReader srOutputReader = new StreamReader(fileOutputReader);
			String sInputLine;
			do {
                sInputLine = srOutputReader.ReadLine();
                if (sInputLine != null) {
					results.Output.Add(sInputLine);
					System.Text.RegularExpressions.Match m=outputReg.Match(sInputLine);
					if (m.Success){
						char[] delim={')'};
						string[] vals=sInputLine.Split(delim);
						CompilerError CompErr=new CompilerError();
						CompErr.Column=0;
						CompErr.IsWarning=false;
						sInputLine/*error message*/=vals[1];
						delim[0]='(';
						string[] files=vals[0].Split(delim);
						CompErr.FileName=files[0];
						delim[0]=',';
						CompErr.Line=Convert.ToInt32(files[1].Split(delim)[0]);
						delim[0]=':';
						string[] errs=sInputLine.Split(delim);
						delim[0]=' ';
						string[] em2=errs[1].Split(delim);
						CompErr.ErrorNumber=em2[2]/*eg 087*/;
						CompErr.ErrorText=errs[2];
						for (int i=3;i<errs.Length;i++){
							CompErr.ErrorText+=":"+errs[i];}
						results.Errors.Add(CompErr);
					}
				}  // if
			}
			while (sInputLine != null);
		}
		fileOutputReader.Close();
		if (!results.Errors.HasErrors && options.GenerateInMemory) {
			// read the assembly into memory
			FileStream stream = new FileStream(options.OutputAssembly, FileMode.Open, FileAccess.Read, FileShare.Read);
			try {
				int nb=(int)stream.Length;
				byte[] buffer = new byte[nb];
				stream.Read(buffer, 0, nb);
				results.CompiledAssembly = System.Reflection.Assembly.Load(buffer);
			}
			finally {
				stream.Close();
			}
		}
		else {
            results.PathToAssembly = options.OutputAssembly;
		}
	    return results;

	}
#pragma warning restore 618 //CmdArgsFromParameters of CodeDom.Compiler is deprecated

#pragma warning disable 618 
# region CmdArgsFromParameters

    protected override string CmdArgsFromParameters(CompilerParameters options) {
        StringBuilder args = new StringBuilder(128);

        if (options.GenerateExecutable){//Telsalin executables are just runtime names
            args.Append("/t:exe ");
            if (options.MainClass != null && options.MainClass.Length > 0) {//be silent on this parameter
                args.Append("/main:");
                args.Append(options.MainClass);
                args.Append(" ");
            }
        }
        else {
            args.Append("/t:library ");
        }

        foreach(String s in options.ReferencedAssemblies) {
	        args.Append("/R:");
		args.Append("\"");
	        args.Append(s);
		args.Append("\"");
	        args.Append(" ");
        }
        args.Append("/out:");
        args.Append("\"");
        args.Append(options.OutputAssembly);
        args.Append("\"");
        args.Append(" ");

        if (options.IncludeDebugInformation == true) {
            args.Append("/D:DEBUG ");
            args.Append("/debug+ ");
        } else {
            args.Append("/debug- ");
        }

        return args.ToString();

    }
#pragma warning restore 618
# endregion CmdArgsFromParameters

    protected override void OutputType(CodeTypeReference typeRef) {
        this.Output.Write(typeRef.BaseType);
    }

    protected virtual void OutputAPLExpressionList(CodeExpressionCollection ex) {


        foreach (CodeExpression e in ex) {
            if (e != null) {
                Output.Write(e);
            }
            else {
                OutputNullObject();
            }

        }
        Output.Write(" ");

    }


    protected override void GenerateArrayCreateExpression(CodeArrayCreateExpression e) {

        CodeExpressionCollection arrayElements = e.Initializers;
        Output.Write(e.Size);
        AV.Write(Output,174);

        AV.Write(Output,48);
        if (arrayElements.Count > 0) {
            AV.Write(Output,245);
            OutputExpressionList(arrayElements, true /*newlineBetweenItems*/);
        }

    }

    protected override void GenerateBaseReferenceExpression(CodeBaseReferenceExpression e) {

        AV.Write(Output,253);
        Output.Write("BASE");

    }

    protected override void GenerateCastExpression(CodeCastExpression e) {

        if (e.TargetType.BaseType != "System.Int32" && 
			e.TargetType.BaseType != "System.Double" && 
			e.TargetType.BaseType != "System.Single" && 
			e.TargetType.BaseType != "System.Boolean" && 
			e.TargetType.BaseType != "System.Int16" && 
			e.TargetType.BaseType != "System.Int8" ) {//Telsalin internally represents all integer types as 64 bit
          AV.Write(Output,185);
          OutputType(e.TargetType);
		  AV.Write(Output," ");
          AV.Write(Output,253);
		  AV.Write(Output,"DR "); GenerateExpression(e.Expression);
          AV.Write(Output,248);
        } else GenerateExpression(e.Expression);

    }

    protected override void GenerateDelegateCreateExpression(CodeDelegateCreateExpression e) {

        AV.Write(Output,253);
        this.Output.Write("OR ");

        AV.Write(Output,13);
        this.Output.Write(e.MethodName);
        AV.Write(Output,13);

    }

    protected override void GenerateFieldReferenceExpression(CodeFieldReferenceExpression e) {
        if (e.TargetObject != null) {
            if (! (e.TargetObject is CodeThisReferenceExpression)) {
                this.GenerateExpression(e.TargetObject);
                this.Output.Write(".");
            }
        }
        this.Output.Write(e.FieldName);

    }

    protected override void GenerateArrayIndexerExpression(CodeArrayIndexerExpression e) {

        // pelase excuse the hatched APL
        this.GenerateExpression(e.TargetObject);
        this.Output.Write("[");
        for (int i = 0; i < e.Indices.Count; i++) {

            AV.Write(Output,253);
            this.Output.Write("IO+");
            this.GenerateExpression(e.Indices[i]);
            if (i != e.Indices.Count - 1)
                AV.Write(this.Output,193);
        };
        this.Output.Write("]");

        // probably doesn't work for argument reference
    }

    protected override void GenerateIndexerExpression(CodeIndexerExpression e) {

        this.GenerateExpression(e.TargetObject);

        this.Output.Write(".({3="); AV.Write(Output,253);this.Output.Write("WX:Item["); AV.Write(Output,15);this.Output.Write("] ");
        AV.Write(Output,244);this.Output.Write(" Item "); AV.Write(Output,15);this.Output.Write("}"); 
        this.GenerateExpression(e.Indices[0]);
        this.Output.Write(")");
        return;
    }

    protected override void OutputExpressionList(CodeExpressionCollection expressions, bool fNewlineBetweenItems) {
        IEnumerator en = expressions.GetEnumerator();
        while (en.MoveNext()) {

           Output.Write("("); GenerateExpression((CodeExpression)en.Current); Output.Write(")");
        }

    }

    protected override void GenerateSnippetExpression(CodeSnippetExpression e) {
        this.InsertedLineCount += 1 + CountLines(e.Value);
        this.Output.Write(e.Value);
    }

    private void OutputNullObject() {
        /*there is a bit of a a problem converting the object here to APL, as DC.Net can have an empty argument, but no means of '
          representing this in blank'
         */
        /*
         * Telsalin uses a trick of have something that is both an object AND an empty vector
         * NS is really an empty vector
         */
        Output.Write("(");
        AV.Write(Output,253); this.Output.Write("NS "); AV.Write(Output,13); AV.Write(Output,13);this.Output.Write(")");
    }

    protected override void GenerateMethodInvokeExpression(CodeMethodInvokeExpression e) {

        this.GenerateExpression(e.Method);
	/*this is a hack, but seems to need further debugging */
	if ("AddWrappedFileDependencies" ==  e.Method.MethodName  ||
		"GetWrappedFileDependencies" ==  e.Method.MethodName  ){

		    AV.Write(this.Output," ByRef.ToStringVector "); 
			AV.Write(this.Output,186);

		}//DC bug, passed string/empty array in place of string/empty array/array
		if (1==e.Parameters.Count){
			CodeExpression cex=e.Parameters[0];
			if (cex.GetType()==typeof(System.CodeDom.CodePrimitiveExpression)){
				object cprv=((System.CodeDom.CodePrimitiveExpression)cex).Value;
				if (cprv != null && cprv.GetType()==typeof(System.String)){
					AV.Write(this.Output,186);
					this.Output.Write(QuoteSnippetString((string)cprv));
					return;
				}
			}

		}
        OutputExpressionList(e.Parameters);

  
    }

    protected override void GenerateDelegateInvokeExpression(CodeDelegateInvokeExpression e) {

        // possibly a clash here with APL Invocation stuff, but we'll leave that for now.
        if (e.TargetObject != null) {
            this.GenerateExpression(e.TargetObject);
        }
       Output.Write("(");
       OutputExpressionList(e.Parameters);
       Output.Write(")");

    }

    protected override void GenerateObjectCreateExpression(CodeObjectCreateExpression e) {

        Output.Write("(");
        AV.Write(Output,253);this.Output.Write("new ");
        this.Output.Write(e.CreateType.BaseType);
        if (e.Parameters != null && 0 != e.Parameters.Count) {
            this.Output.Write("(");
			// output arguments
			if (1==e.Parameters.Count){
				CodeExpression cex=e.Parameters[0];
				if (cex.GetType()==typeof(System.CodeDom.CodePrimitiveExpression)){
					object cprv=((System.CodeDom.CodePrimitiveExpression)cex).Value;
					if (cprv != null && cprv.GetType()==typeof(System.String))
					AV.Write(Output,186);
				}

			}
            OutputExpressionList(e.Parameters);
            this.Output.Write(")");
        }
        Output.Write(")");

    }

    protected string GetNullToken() {

	StringBuilder token=new StringBuilder();

	token.Append(AV.U(185));
	token.Append(AV.U(253));
	token.Append(AV.U(78));
	token.Append(AV.U(83));
	token.Append(AV.U(13));token.Append(AV.U(13));
	token.Append(AV.U(248));
        return token.ToString();
    }



    protected override string NullToken {
        get { return this.GetNullToken(); }
    }

    protected override void GenerateThisReferenceExpression(CodeThisReferenceExpression e) {

        AV.Write(Output,253); AV.Write(Output,"THIS");
    }

    protected override void GenerateIterationStatement(CodeIterationStatement e) {

        this.GenerateStatement(e.InitStatement);
        this.Output.WriteLine();

        this.Output.Write(":While ");
        this.GenerateExpression(e.TestExpression);
        this.Output.WriteLine();

        this.GenerateCodeStatements(e.Statements);
        this.GenerateStatement(e.IncrementStatement);
        this.Output.WriteLine(":EndWhile");

    }

    protected override void GenerateThrowExceptionStatement(CodeThrowExceptionStatement e) {
        this.Output.Write("throw ");
        GenerateExpression(e.ToThrow);

    }

    protected override void GenerateComment(CodeComment e) {

        AV.Write(Output,247);
        AV.Write(Output," ");
        this.Output.WriteLine(e.Text);
    }

    protected override void GenerateMethodReturnStatement(CodeMethodReturnStatement e) {
        /* if statement.Expression is anything other than void, we need to 
         * do something about this
         */
        AV.Write(Output,"r");
        AV.Write(Output,245);//left arrow
        this.GenerateExpression(e.Expression);

    }

    protected override void GenerateConditionStatement(CodeConditionStatement e) {

        InCondition=1;

        this.Output.Write(":If ");
        this.GenerateExpression(e.Condition);
        this.Output.WriteLine();
        this.Indent += 1;

        this.GenerateCodeStatements(e.TrueStatements);
        this.Indent -= 1;

        CodeStatementCollection falseStatements = e.FalseStatements;
        if (falseStatements.Count > 0) {
            this.Output.WriteLine(":Else");
            this.Indent += 1;
            this.GenerateCodeStatements(e.FalseStatements);
            this.Indent -= 1;
        }
        this.Output.WriteLine(":EndIf");
	InCondition=0;

    }

    protected override void GenerateTryCatchFinallyStatement(CodeTryCatchFinallyStatement e) {
        // not sure how to do this

    }

    protected override void GenerateAssignStatement(CodeAssignStatement e) {
        GenerateExpression(e.Left);

        AV.Write(Output,245);
        if (e.Left is CodeArrayIndexerExpression)
                AV.Write(Output,186);
        this.GenerateExpression(e.Right);
        this.Output.WriteLine();
    }

    private static int CountLines(string s) {
        char[] tmp = s.ToCharArray();
        int ret = 0;
        foreach (char c in tmp){
            if (c == '\n')
                ret++;
        }
        return ret;
    }

    protected override void GenerateSnippetCompileUnit(CodeSnippetCompileUnit e) {
        if (null != e.LinePragma)
            GenerateLinePragmaStart(e.LinePragma);
        this.InsertedLineCount += 1 + CountLines(e.Value);
        this.Output.WriteLine(e.Value);
        if (null != e.LinePragma)
            GenerateLinePragmaEnd(e.LinePragma);
    }

    protected override void GenerateSnippetStatement(CodeSnippetStatement e) {
        this.InsertedLineCount += 1 + CountLines(e.Value);
        this.Output.WriteLine(e.Value);
    }

    protected override void GenerateVariableDeclarationStatement(CodeVariableDeclarationStatement e) {
        // variable declarations need to happen in either :With's or in the function header
	if (0==InCondition){
               AV.Write(Output,193);//semicolon
               this.OutputTypeNamePair(e.Type, e.Name);
        if (e.InitExpression != null){
            AV.Write(Output,245);
            this.GenerateExpression(e.InitExpression);
            this.Output.WriteLine();
        }
        // else nothing we need to do, since we'll output these with the header 			
      }
	else{
        if (e.InitExpression != null){ //create simple assignment without automatic var dclaration
		AV.Write(Output,e.Name);
        AV.Write(Output,245);
        this.GenerateExpression(e.InitExpression);
        this.Output.WriteLine();
        }
    }      
    }


    protected override void GenerateLinePragmaStart(CodeLinePragma e) {

        AV.Write(Output,247);
        this.Output.Write(":Pragma Line ");
        this.Output.Write(e.LineNumber);
        this.Output.Write(" ");
        AV.Write(Output,215);
        this.Output.Write(e.FileName);
        AV.Write(Output,215);
        this.Output.WriteLine("");
    }

    protected override void GenerateLinePragmaEnd(CodeLinePragma e) {

        this.Output.WriteLine();
        AV.Write(Output,247);
        this.Output.Write(":Pragma Line End ");
        this.Output.Write(e.LineNumber);
        this.Output.Write(" (");
        this.Output.Write(InsertedLineCount);
        this.Output.Write(" inserted)");
        this.Output.Write(" ");
        AV.Write(Output,215);
        this.Output.Write(e.FileName);
        AV.WriteLine(Output,215);
        this.InsertedLineCount = 0;
    }

    private void OutputScopeString(MemberAttributes attrs) {
        switch (attrs & MemberAttributes.ScopeMask) {
            case MemberAttributes.Abstract :
                AV.Write(Output,"abstract ");
                break;
            case MemberAttributes.Static :
                AV.Write(Output,"static ");
                break;
            case MemberAttributes.Override :
                AV.Write(Output,"override ");
                break;
            case MemberAttributes.Private :
                AV.Write(Output,"private ");
                break;
            default :
                AV.Write(Output,"virtual ");
                break;
        }

    }

    protected override void OutputMemberScopeModifier(MemberAttributes attrs) {
        AV.Write(Output,":Scope ");
        this.OutputScopeString(attrs);
        this.Output.WriteLine();

    }

    private void OutputAccessString(MemberAttributes attrs) {

        switch (attrs & MemberAttributes.AccessMask) {
            case MemberAttributes.Assembly:
                AV.Write(Output,"internal ");
                break;
            case MemberAttributes.FamilyAndAssembly:
                AV.Write(Output,"internal ");
                break;
            case MemberAttributes.Family:
                AV.Write(Output,"public ");
                break;
            case MemberAttributes.FamilyOrAssembly:
                AV.Write(Output,"public ");
                break;
            case MemberAttributes.Private:
                AV.Write(Output,"private ");
                break;
            case MemberAttributes.Public:
                AV.Write(Output,"public ");
                break;
        }

        switch (attrs & MemberAttributes.ScopeMask) {
            case MemberAttributes.Abstract :
                AV.Write(Output,"abstract ");
                break;
            case MemberAttributes.Final :
                AV.Write(Output,"final ");
                break;
            case MemberAttributes.Static :
                AV.Write(Output,"shared ");
                break;
            case MemberAttributes.Override :
                AV.Write(Output,"override ");
                break;
            case MemberAttributes.Private :
                AV.Write(Output,"private ");
                break;
            default :
                AV.Write(Output,"virtual ");
                break;
        }
    }

    protected override void OutputMemberAccessModifier(MemberAttributes attrs) {
        AV.Write(Output,":Access ");
        this.OutputAccessString(attrs);
        this.Output.WriteLine();

    }


    private bool IsNumericType(string type) {
        // we are receiving a string here, will that conform to my expectations?
        Type t = Type.GetType(type);
        if (t != null) {
            if (t == typeof(short) || t == typeof(int) || t == typeof(long) ||
                t == typeof(double) || t == typeof(bool) || t == typeof(byte) || t == typeof(sbyte)) {
                return true;
            }
        }
        return false;
    }

    protected override void GenerateField(CodeMemberField e) {
       if (this.IsCurrentDelegate || this.IsCurrentInterface) return;

        if (this.IsCurrentEnum) {
            this.Output.Write(e.Name);
            if (e.InitExpression != null) {
                AV.Write(Output,245);
                this.GenerateExpression(e.InitExpression);
                this.Output.WriteLine();
            }
            this.Output.WriteLine(",");
        } else{

            if (e.CustomAttributes != null){
                this.OutputAttributeDeclarations(e.CustomAttributes);
                this.Output.WriteLine("");
            }

            AV.Write(Output,":Field ");
            this.OutputAccessString(e.Attributes);
            AV.Write(Output," ");
            AV.Write(Output,e.Type.BaseType);
            AV.Write(Output," ");
            AV.Write(Output,e.Name);
            if (e.InitExpression == null) {
                if (IsNumericType(e.Type.BaseType)){//also number 48
                  AV.Write(Output,245);//left arrow
                  AV.Write(Output,48);//0 
                }
            } else {
                AV.Write(Output,245);//left arrow
                this.GenerateExpression(e.InitExpression);
            }
        }
    }

    protected override void GenerateSnippetMember(CodeSnippetTypeMember e) {
        this.InsertedLineCount += -1 + CountLines(e.Text);
        this.Output.Write(e.Text);
    }

    private void OutputLamp() {AV.Write(Output,247);}

    private void OutputCommentLine(string text) {
        OutputLamp();
        this.Output.WriteLine(text);
    }
    private void OutputComment(string text) {
        OutputLamp();
        this.Output.Write(text);
    }

    private void OutputResultComment(string type) {
        AV.Write(Output,":Returns ");
        if (type != null)
            Output.Write(type);
        this.Output.WriteLine();
    }

    private void AutoGeneratedComment() {

        this.Output.WriteLine();
        OutputLamp();
        this.Output.WriteLine(" Automatically generated function. Do not modify.");


    }

    private void SetIOML() {

    }
    private void OutputSignature(string Name, CodeTypeReference ReturnType,CodeParameterDeclarationExpressionCollection args) {

        AV.Write(Output,":Signature ");
        if (ReturnType != null && ReturnType.BaseType != "System.Void") {
            this.Output.Write(ReturnType.BaseType);
            AV.Write(Output,245);
        }
        this.Output.Write(Name);

        this.Output.Write(" ");
        if (0 != args.Count) {

            bool first = true;
            foreach (CodeParameterDeclarationExpression ex in args) {


                if (!first)
                AV.Write(Output,",");
                first = false;
                AV.Write(Output,ex.Type.BaseType.ToString());
                AV.Write(Output," ");

                AV.Write(Output,ex.Name);
            }
        }
        this.Output.WriteLine();
    }

    private void GenerateFnHeader(string Name, CodeStatementCollection lines, CodeParameterDeclarationExpressionCollection args, MemberAttributes attrs,CodeTypeReference ReturnType) {

        if (0 != args.Count)
            this.Output.Write(" args");
        AV.Write(Output,193);AV.Write(Output,253); this.Output.Write("IO"); AV.Write(Output,193);AV.Write(Output,253); this.Output.Write("ML");

        foreach (CodeStatement s in lines) {
            if (s is CodeVariableDeclarationStatement) {
                CodeVariableDeclarationStatement vs = (CodeVariableDeclarationStatement)s;
                AV.Write(Output,193);
                AV.Write(Output,vs.Name);
            }
        }

        foreach (CodeParameterDeclarationExpression pde in args) {
            AV.Write(Output,193);
            AV.Write(Output,pde.Name);
        }


        this.AutoGeneratedComment();
        this.Output.WriteLine();
        this.OutputSignature(Name, ReturnType, args);

        this.OutputMemberAccessModifier(attrs);

    }

    private void GenerateCodeStatements(CodeStatementCollection lines) {

        foreach (CodeStatement s in lines) {
            if (s is CodeVariableDeclarationStatement) {
                CodeVariableDeclarationStatement vs=(CodeVariableDeclarationStatement)s;
                if (vs.InitExpression != null) {
                    this.Output.Write(vs.Name);
                    AV.Write(Output,245); //left arrow
                    this.GenerateExpression(vs.InitExpression);
                }
            }
            else{
                this.GenerateStatement(s);
            }
            this.Output.WriteLine();
        }

    }







    private void GenerateAPLParameters(CodeParameterDeclarationExpressionCollection args) {

        this.Output.WriteLine();
        this.SetIOML();
        this.Output.WriteLine();

        if (0 != args.Count) {
            foreach (CodeParameterDeclarationExpression pde in args) {
                AV.Write(Output,pde.Name);
                AV.Write(Output," ");
            }
            AV.Write(Output,245); AV.Write(Output,"args");
            this.Output.WriteLine();
        }
    }

    protected override void GenerateMethod(CodeMemberMethod e, CodeTypeDeclaration c) {
        AV.Write(Output,183);
        if (e.ReturnType != null && e.ReturnType.BaseType != "System.Void") {
            AV.Write(Output," {r}");
            AV.Write(Output,245);//left arrow
        }



        this.Output.Write(e.Name);
        this.GenerateFnHeader(e.Name, e.Statements, e.Parameters, e.Attributes, e.ReturnType);
        if (e.CustomAttributes != null){
            this.OutputAttributeDeclarations(e.CustomAttributes);
            this.Output.WriteLine("");
        }

        this.GenerateAPLParameters(e.Parameters);
        this.GenerateCodeStatements(e.Statements);
        AV.WriteLine(Output,183);
        this.Output.WriteLine();
    }

    private void GenerateGetMethod(CodeMemberProperty e, CodeTypeDeclaration c) {
        AV.Write(Output,183);
        AV.Write(Output," r");AV.Write(Output,245);
        this.Output.Write("get_");
        this.Output.Write(e.Name);
        this.GenerateFnHeader(("get_" + e.Name), e.GetStatements, e.Parameters, e.Attributes, e.Type);

        AV.Write(Output,":Implements PropertyGet ");
        AV.Write(Output,e.Name);
        this.Output.WriteLine();
        if (e.CustomAttributes != null){
            this.OutputAttributeDeclarations(e.CustomAttributes);
            this.Output.WriteLine("");
        }

        this.GenerateAPLParameters(e.Parameters);


        this.GenerateCodeStatements(e.GetStatements);
        AV.WriteLine(Output,183);
        this.Output.WriteLine();

    }

    private void GenerateSetMethod(CodeMemberProperty e, CodeTypeDeclaration c) {
        //we need to add a value parameter to teh parameter list, giving it the propet type
        AV.Write(Output,183);
        this.Output.Write("set_");
        this.Output.Write(e.Name);


        CodeParameterDeclarationExpressionCollection pds = new CodeParameterDeclarationExpressionCollection();
        CodeParameterDeclarationExpression pde = new CodeParameterDeclarationExpression(e.Type, "value");
        pds.Add(pde);

        foreach (CodeParameterDeclarationExpression ex in e.Parameters) {
            pds.Add(ex);
        }

        // the set block can't have a signature because there is no return type
        // but we do need :Implements
        this.GenerateFnHeader(("set_" + e.Name), e.SetStatements, pds, e.Attributes, null);
        AV.Write(Output,":Implements PropertySet ");
        AV.Write(Output,e.Name);
        this.Output.WriteLine();
        if (e.CustomAttributes != null){
            this.OutputAttributeDeclarations(e.CustomAttributes);
            this.Output.WriteLine("");
        }


        this.GenerateAPLParameters(pds);
        // we always and only have to declare value = args.NewValue, because the set can't have args
        this.Output.Write("value"); AV.Write(Output,245);this.Output.WriteLine("args.NewValue");
        this.GenerateCodeStatements(e.SetStatements);

        AV.WriteLine(Output,183);

        this.Output.WriteLine();
    }
    protected void OutputThis(){
        AV.Write(Output,183);
        AV.Write(Output," r");AV.Write(Output,245);
        Output.WriteLine("this");
        AutoGeneratedComment();
        AV.Write(Output," r");AV.Write(Output,245);
        AV.Write(Output,"((");AV.Write(Output,253);AV.Write(Output,"NS");AV.Write(Output,13);
        AV.Write(Output,13);AV.Write(Output,").##)");
        this.Output.WriteLine();

        AV.WriteLine(Output,183);
        this.Output.WriteLine();
    }

    protected override void GenerateProperty(CodeMemberProperty e, CodeTypeDeclaration c) {

        if (!(this.IsCurrentClass || this.IsCurrentStruct || this.IsCurrentInterface)) return;

        if (e.CustomAttributes != null){
            this.OutputAttributeDeclarations(e.CustomAttributes);
            this.Output.WriteLine("");
        }


        if (e.HasGet) this.GenerateGetMethod(e, c);

        if (e.HasSet) this.GenerateSetMethod(e, c);
    }


    protected override void GenerateConstructor(CodeConstructor e, CodeTypeDeclaration c) {
        if (!(this.IsCurrentClass || this.IsCurrentStruct)) return;
        AV.Write(Output,183);
        this.Output.Write("Constructor");
        this.GenerateFnHeader("Constructor", e.Statements, e.Parameters, e.Attributes, e.ReturnType);
        AV.WriteLine(Output,":Access Public Instance");
        AV.Write(Output,":Implements Constructor");
        this.Output.Write(" :Base");
        AV.Write(Output," ");
        if (0 != e.BaseConstructorArgs.Count)
            OutputExpressionList(e.BaseConstructorArgs);
        this.Output.WriteLine();
        
        this.GenerateAPLParameters(e.Parameters);
        this.GenerateCodeStatements(e.Statements);
        AV.WriteLine(Output,183);
        this.Output.WriteLine();
    }

    protected override void GenerateTypeConstructor(CodeTypeConstructor e) {

        if (!(this.IsCurrentClass || this.IsCurrentStruct)) return;
        AV.Write(Output,183);
        this.Output.Write("ClassConstructor");
        this.GenerateFnHeader("ClassConstructor", e.Statements, e.Parameters, e.Attributes, e.ReturnType);

        AV.Write(Output,":Access ClassConstructor");

        this.Output.WriteLine();

        this.GenerateAPLParameters(e.Parameters);
        this.GenerateCodeStatements(e.Statements);
        AV.WriteLine(Output,183);
        this.Output.WriteLine();

    }

    protected override void GenerateTypeStart(CodeTypeDeclaration e) {
        if (e.CustomAttributes != null){
            this.OutputAttributeDeclarations(e.CustomAttributes);
            this.Output.WriteLine("");
        }

        if (this.IsCurrentDelegate) {

            switch (e.TypeAttributes & TypeAttributes.VisibilityMask) {
                case TypeAttributes.Public : this.Output.Write("public "); break;
                case TypeAttributes.NotPublic : break;
            }

            CodeTypeDelegate del = (CodeTypeDelegate)e;
            this.Output.Write("delegate ");
            this.OutputType(del.ReturnType);
            this.Output.Write(" ");
            this.Output.Write(e.Name);
            this.Output.Write("(");
            this.OutputParameters(del.Parameters);
            this.Output.WriteLine(");");
        }
        else {




            this.Output.Write(":Class ");
            this.Output.Write(e.Name);

            if (e.BaseTypes.Count > 0) {

                for (int i = 0; i < e.BaseTypes.Count; i++) {
                    this.Output.Write((i == 0) ? " : " : " , ");
                    OutputType(e.BaseTypes[i]);
                }
            }

            this.Output.WriteLine();
            this.Output.WriteLine(":Access public");

        }
    }

    protected override void GenerateTypeEnd(CodeTypeDeclaration e) {

            this.Output.WriteLine(":EndClass ");
    }

    private void AddUsing(string what){
            this.Output.Write(":Using ");
            this.Output.WriteLine(what);
    }
    private int InitUsing(){
	    this.AddUsing(",");
	    this.AddUsing("System"); 	//mscorlib has import in preferences
	    this.AddUsing("Telsalin"); /*we have an OA object - and others can only be accessed memberwise */
    return 1;
    }

    
    protected override void GenerateNamespaceStart(CodeNamespace e) {
        OutputCommentLine("------------------------------------------------------------------------------");
        OutputCommentLine(" <autogenerated>");
        OutputCommentLine("     This class was generated by the Telsalin code generator.");
        OutputCommentLine("     Runtime Version: " + Environment.Version.ToString());
        OutputCommentLine("");
        OutputCommentLine("     Changes to this file may cause incorrect behavior and will be lost if ");
        OutputCommentLine("     the code is regenerated.");
        OutputCommentLine(" </autogenerated>");
        OutputCommentLine("------------------------------------------------------------------------------");
        this.Output.WriteLine("");
        UsingInitted=0;
        if ((e.Name != null) && (e.Name.Length > 0)) {
            this.Output.Write(":Namespace ");
            this.Output.WriteLine(e.Name);
        }
    }

    protected override void GenerateNamespaceEnd(CodeNamespace e) {
        if ((e.Name != null) && (e.Name.Length > 0)) {
            this.Output.WriteLine(":EndNamespace");
        }
    }
// there is no concept of include vars in APL
    protected override void GenerateNamespaceImport(CodeNamespaceImport e) {
	if (0==UsingInitted)
		UsingInitted=InitUsing();
        this.AddUsing(e.Namespace);
   }

    protected override bool IsValidIdentifier(string value) {
	return true;
    }

    protected override void ProcessCompilerOutputLine(CompilerResults rslt, string s) {
   }

    protected override void GeneratePropertyReferenceExpression(CodePropertyReferenceExpression e)    {
        if (e.TargetObject != null) {
            if (! (e.TargetObject is CodeThisReferenceExpression)) {
                this.GenerateExpression(e.TargetObject);
                this.Output.Write(".");
            }
        }
        this.Output.Write(e.PropertyName);
    }

    protected override void GenerateAttachEventStatement(CodeAttachEventStatement ex) {

        GenerateExpression(ex.Event);
        AV.Write(Output,245);
        GenerateExpression(ex.Listener);
    }

    protected override void GenerateRemoveEventStatement(CodeRemoveEventStatement ex) {

        AV.Write(Output,247);this.Output.Write(ex.ToString());
    }

    protected override void GenerateEvent(CodeMemberEvent e, CodeTypeDeclaration cls) {

        AV.Write(Output,247);this.Output.Write(e.ToString());
    }

    private bool IsClassicCompile(){
      string cv=ConfigurationManager.AppSettings["TelsalinCompilerEncoding"];
      if (0 == String.Compare(cv,"Classic",true)) return true;else return false;


    }
    protected override string FileExtension{
        get{		return ".apl"; }
    }
    protected override string CompilerName{		get{
	string name= Is64Bit()?"dyalogc64":"dyalogc";
	if (!IsClassicCompile()) name+="_unicode";
	name+=".exe";
	return name;
    	}}


    protected override void GeneratePrimitiveExpression(CodePrimitiveExpression e) {
	        if (e.Value == null) {
            this.Output.Write(this.GetNullToken());
	}


        else if (e.Value is String) {
            this.Output.Write(this.QuoteSnippetString((string)e.Value));
        }
        else if (e.Value is short) {
            this.Output.Write(e.Value.ToString());
        }
        else if (e.Value is int) {
            this.Output.Write(e.Value.ToString());
        }
        else if (e.Value is long) {//changed from float - makes more sense
           this.Output.Write(e.Value.ToString());
        }
        else if (e.Value is char) {
            this.Output.Write(AV.U(13));
            if ((char)e.Value == AV.U(13))
              this.Output.Write(e.Value.ToString());/*double up */
            this.Output.Write(e.Value.ToString());
            this.Output.Write(AV.U(13));
        }
        else if (e.Value is Boolean) {
            if ((bool)e.Value) {
                this.Output.Write("1");
            }
            else {
                this.Output.Write("0");
            }
        }
        else {
            this.Output.Write(e.Value.ToString());
        }

    }

    protected override void GenerateArgumentReferenceExpression(CodeArgumentReferenceExpression e) {
        /* we run the risk here of recieving another object - we neeed to convert this to an APL APL match
        */
        this.Output.Write(e.ParameterName);
    }

    protected override void GenerateVariableReferenceExpression(CodeVariableReferenceExpression e) {

        this.Output.Write(e.VariableName);
    }

    protected override void GenerateMethodReferenceExpression(CodeMethodReferenceExpression e) {
        if (null!=e.TargetObject){
            if ( ! (e.TargetObject is CodeThisReferenceExpression) ) {
                this.GenerateExpression(e.TargetObject);
                this.Output.Write(".");
            }
        }
        this.Output.Write(e.MethodName);
    }

    protected override void GenerateEventReferenceExpression(CodeEventReferenceExpression e) {
        this.GenerateExpression(e.TargetObject);
        this.Output.Write(".on");
        this.Output.Write(e.EventName);
    }


    protected override void GeneratePropertySetValueReferenceExpression(CodePropertySetValueReferenceExpression e) {
	this.Output.Write("value");
    }


    protected override void GenerateExpressionStatement(CodeExpressionStatement e) {

        this.GenerateExpression(e.Expression);
        // we don't *ics output anything here, do we ever use statements that have no effect in
        // TelsalinNET?
    }

    protected override void GenerateGotoStatement(CodeGotoStatement e) {

        // currently not supported in Telsalin
        this.OutputComment(e.ToString());

    }

    protected override void GenerateLabeledStatement(CodeLabeledStatement e) {

        // not supported in Telsalin
        this.OutputComment(e.ToString());

    }

    protected override void GenerateEntryPointMethod(CodeEntryPointMethod m, CodeTypeDeclaration t) {

        /* publish is simply doing nothing!*/
        this.OutputComment(m.ToString());
        /* appears to trap call to static void main !*/
        return;

    }

    protected override void GenerateAttributeDeclarationsStart(CodeAttributeDeclarationCollection e) {

        // no attributes are currently supported
        this.OutputComment(e.ToString());

    }

    protected override void GenerateAttributeDeclarationsEnd(CodeAttributeDeclarationCollection e) {
        // no attributes
        this.OutputComment(e.ToString());

    }

    protected override string CreateEscapedIdentifier(string e) {
        // do we need thuis? could we have 'do=7'? ( i don't want them )
        return e.ToString();
    }

    protected override string CreateValidIdentifier(string e) {
        return e.ToString();
    }


    protected override string GetTypeOutput(CodeTypeReference e) {
        // removed CSharp switch back to .Net type with Option explicit off need to ensure casting by coder
        return e.BaseType;//BaseType is mapped onto explicit APL type in code file before parsing
    }

    protected override void GenerateTypeOfExpression(CodeTypeOfExpression e) {

        this.Output.Write("(");
        this.Output.Write(this.GetTypeOutput(e.Type));
        this.Output.Write(")");
    }




    protected override bool Supports(GeneratorSupport s) {
        return true;
    }


    protected override void GenerateBinaryOperatorExpression(CodeBinaryOperatorExpression e) {

        // we might have to actually check for types here - eg is it valid to GTE a string
        // or this is an ambitious job - we could pose complicated lamps
        Output.Write("(");
        this.GenerateExpression(e.Left);


        switch (e.Operator) {

            case CodeBinaryOperatorType.Add :
                AV.Write(Output, 169);
                break;
            case CodeBinaryOperatorType.Assign :
                AV.Write(Output,245);
                break;
            case CodeBinaryOperatorType.BitwiseAnd :
                AV.Write(Output,184);
                break;
            case CodeBinaryOperatorType.BitwiseOr :
                AV.Write(Output,166);
                break;
            case CodeBinaryOperatorType.BooleanAnd :
                AV.Write(Output,167);
                break;
            case CodeBinaryOperatorType.BooleanOr :
                AV.Write(Output,166);
                break;
            case CodeBinaryOperatorType.Divide :
                AV.Write(Output,170);
                break;
            case CodeBinaryOperatorType.GreaterThan :
                AV.Write(Output,164);
                break;
            case CodeBinaryOperatorType.GreaterThanOrEqual :
                AV.Write(Output,163);
                break;
            case CodeBinaryOperatorType.IdentityEquality :
                AV.Write(Output,162);
                break;
            case CodeBinaryOperatorType.IdentityInequality :
                AV.Write(Output,165);
                break;
            case CodeBinaryOperatorType.LessThan :
                AV.Write(Output,160);
                break;
            case CodeBinaryOperatorType.LessThanOrEqual :
                AV.Write(Output,161);
                break;
            case CodeBinaryOperatorType.Modulus :
                AV.Write(Output,192);
                break;
            case CodeBinaryOperatorType.Multiply :
                AV.Write(Output,171);
                break;
            case CodeBinaryOperatorType.Subtract :
                AV.Write(Output,168);
                break;
            case CodeBinaryOperatorType.ValueEquality :
                // C# does some *ics with strings, and I think we do too
                // we strip off the precision and base
                AV.Write(Output,162);
                break;  // don't know how to deal with these
        }


        this.GenerateExpression(e.Right);
	Output.Write(")");

    }

    private static Regex outputReg=new Regex(": error");
}
}
