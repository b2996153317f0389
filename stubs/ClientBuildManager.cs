// Stand-in for System.Web.Compilation.ClientBuildManager, built into scopegen where Mono runs it:
// Mono's System.Web has the class but leaves PrecompileApplication unimplemented, and no package
// precompiles an ASP.NET site. It has only the members that Program.PreCompile calls, and does the
// plainest part of a precompilation: the site's bin/*.dll go into <target>/bin, and its
// App_Code/**/*.cs are compiled into <target>/bin/App_Code.dll against them and the framework's
// usual assemblies. Pages (.aspx) are not compiled.
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using Microsoft.CSharp;

namespace System.Web.Compilation
{
    /// <summary>
    /// Precompiles a web site's bin assemblies and App_Code sources into a target directory
    /// </summary>
    internal sealed class ClientBuildManager
    {
        private readonly string sourceDir;
        private readonly string targetDir;
        private readonly ClientBuildManagerParameter parameter;

        /// <summary>
        /// The virtual directory is not needed for what this stand-in compiles.
        /// </summary>
        public ClientBuildManager(string appVirtualDir, string appPhysicalSourceDir,
            string appPhysicalTargetDir, ClientBuildManagerParameter parameter)
        {
            this.sourceDir = appPhysicalSourceDir;
            this.targetDir = appPhysicalTargetDir;
            this.parameter = parameter;
        }

        /// <summary>
        /// Copies the site's bin assemblies and compiles App_Code against them, with debug
        /// information when ForceDebug is set. Compile errors come out as an HttpCompileException.
        /// </summary>
        public void PrecompileApplication()
        {
            string targetBin = Directory.CreateDirectory(Path.Combine(targetDir, "bin")).FullName;
            // the framework assemblies that ASP.NET compiles App_Code against by default
            List<string> references = new List<string> { "System.dll", "System.Core.dll", "System.Data.dll",
                "System.Configuration.dll", "System.Web.dll", "System.Xml.dll" };

            string sourceBin = Path.Combine(sourceDir, "bin");
            if (Directory.Exists(sourceBin))
            {
                foreach (string assembly in Directory.GetFiles(sourceBin, "*.dll"))
                {
                    string copy = Path.Combine(targetBin, Path.GetFileName(assembly));
                    File.Copy(assembly, copy, true);
                    references.Add(copy);
                }
            }

            string appCode = Path.Combine(sourceDir, "App_Code");
            if (!Directory.Exists(appCode))
            {
                return;
            }

            CompilerParameters options = new CompilerParameters(references.ToArray(), Path.Combine(targetBin, "App_Code.dll"));
            options.IncludeDebugInformation = (parameter.PrecompilationFlags & PrecompilationFlags.ForceDebug) != 0;
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromFile(options,
                Directory.GetFiles(appCode, "*.cs", SearchOption.AllDirectories));
            if (results.Errors.HasErrors)
            {
                throw new HttpCompileException(results.Errors[0].ToString());
            }
        }
    }
}
