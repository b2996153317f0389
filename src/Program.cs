using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Compilation;
using System.Text;

namespace AnalysisScopeGenerator
{
    class Program
    {
        /// <summary>
        /// A wrapper interface to Factory.MakeScope(string scopeFilePath, string sysAssemblyPath, params string[] appAssemblyPaths)
        /// </summary>
        /// <param name="args">
        /// Single-character flags are non-preceded with a '-': "?" or no argument will display this help menu
        ///     ?
        /// Required arguments are preceded by a single '-' and a name indicator followed
        ///   by a single ':' and the actual argument. The possible arguments are:
        ///     -target:<scope file path>
        ///     -sys:<system assembly path>
        ///     -files:<application assembly paths csv>
        /// or 
        ///     -paths:<application assembly directory paths parameter csv>
        /// or
        ///     -precomp:<project website directory>
        /// </param>
        public static int Main(string[] args)
        {
            // Counts whole arguments, not options. Six is the most that fits: target, sys, one of
            // files, paths or precomp, plus meta and refs. Passing more than one app source still
            // gets through this check.
            if (args.Length < 3 || args.Length > 6)
            {
                // need a minimum of three arguments (scopefile, sysassembly, appassembl[y|ies] [files|directory])
                // and no more than six (above three plus metascope and reference assemblies);
                return ShowHelpMenu();
            }

            
            // Returns null on the first badly formed argument. Repeating a key makes
            // Dictionary.Add throw, so "-sys:a -sys:b" ends in an exception and not the help text.
            IDictionary<string, string> argsMap = LoadArguments(args);
            if (argsMap == null || !ValidateArguments(argsMap))
            {
                // The same help text covers both a bad format and a missing required key, and the
                // exit code is -1 either way.
                return ShowHelpMenu();
            }

            // the target scope file
            string scopeFilePath;
            // a list to hold the application assembly file paths
            List<string> appAssemblies = new List<string>();
            // a lsit to hold the reference (e.g., ASP.NET) assembly paths
            List<string> refAssemblies = new List<string>();

            // precompile the web site, if desired
            if (argsMap.ContainsKey("precomp"))
            {
                // Precompilation runs before the other options are read, so its binaries come
                // first in the app list. A missing project directory returns null here and nothing
                // is written.
                DirectoryInfo dirInfo = PreCompile(argsMap["precomp"]);
                if (dirInfo == null)
                {
                    return ShowHelpMenu();
                }

                // the precompile process populates dirInfo with compiled web site binaries
                appAssemblies.AddRange(FindAssemblies(dirInfo.FullName));
            }

            // the "target" argument is required so we know this argument is there
            scopeFilePath = argsMap["target"];

            // the "sys" (system) argument is required, so it's there too
            string sysAssemblyPath = argsMap["sys"];

            // an alternate choice to precompilation is assembly files
            if (argsMap.ContainsKey("files"))
            {
                string files = argsMap["files"];
                // A files value like "a.dll,,b.dll" gives two paths, because empty entries are
                // dropped. Paths are not checked here; one that cannot be loaded is only reported
                // later.
                appAssemblies.AddRange(files.Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries));
            }
            // an alternate choice to precompilation is project paths
            else if (argsMap.ContainsKey("paths"))
            {
                string paths = argsMap["paths"];
                // Because of the else-if, paths is ignored whenever files is given. Either one
                // adds to the assemblies already found by precompilation.
                appAssemblies.AddRange(FindAssemblies(paths));
            }

            // a metascope path is optional
            string metascopePath = (argsMap.ContainsKey("meta")) ? 
                argsMap["meta"] : null;

            // reference paths are optional but may be necessary
            //   if the application web site accesses references for
            //   it's instrumented dependencies
            if (argsMap.ContainsKey("refs"))
            {
                string refs = argsMap["refs"];
                // Each reference path is searched recursively for .exe and .dll files. All of them
                // are offered as libraries, but only the ones an app actually reaches are written
                // to the global scope.
                refAssemblies.AddRange(FindAssemblies(refs));
            }

            // go!
            Factory.MakeScope(scopeFilePath, metascopePath, sysAssemblyPath, appAssemblies.ToArray(), refAssemblies.ToArray());

            // This prints even when app assemblies were dropped during dependency loading, because
            // MakeScope always returns true.
            Console.WriteLine("scope created successfully!");
            return 0;
        }

        /// <summary>
        /// Given an array of command-line arguments, we convert that
        /// to a map where the string before ':' resembles the argument
        /// key and the string after is the argument value
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static IDictionary<string, string> LoadArguments(string[] args)
        {
            // Keys are case sensitive: "-Target:x" loads without error but then fails validation.
            IDictionary<string, string> argsMap = new Dictionary<string, string>(args.Length);
            foreach (string arg in args)
            {
                // an argument without a ':' indicates that we should show the help menu
                if (!arg.StartsWith("-") || !arg.Contains(":"))
                {
                    Console.WriteLine(
                    "ERROR: Illegal argument format. Arguments must be in the format \"-<argname>:<argval>\"");
                    return null;
                }

                int index = arg.IndexOf(':');
                // Only the first ':' splits key from value, so "-sys:C:\x.dll" gives key "sys" and
                // value "C:\x.dll". An argument like "-:x" gives an empty key.
                string key = arg.Substring(1, index - 1);
                string val = arg.Substring(index + 1);

                argsMap.Add(key, val);
            }
            return argsMap;
        }

        /// <summary>
        /// Given a map of {arg key->arg val, ...}, we determine
        /// if the arguments are indeed valid
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static bool ValidateArguments(IDictionary<string, string> args)
        {
            // determine whether the required arguments were there
            return args.ContainsKey("target") && args.ContainsKey("sys") &&
                // we cannot go forward without at least one application assembly in 
                // either files (csv of filenames), paths (csv of directory names),
                // or in the precompile path (directory)
                (args.ContainsKey("files") || args.ContainsKey("paths") || args.ContainsKey("precomp"));
        }

        /// <summary>
        /// Takes a directory that represents a web site project
        /// and precompiles (via ASP.NET's Client Build Manager)
        /// it into an assembly directory
        /// </summary>
        /// <param name="projectHome"></param>
        /// <returns></returns>
        private static DirectoryInfo PreCompile(string projectHome)
        {
            // Only the directory's existence is checked; compile errors come out of
            // PrecompileApplication as exceptions.
            if (!Directory.Exists(projectHome))
            {
                Console.WriteLine(new StringBuilder(
                        "ERROR: Precompilation path not found: \"").Append(projectHome).Append("\"."));
                return null;
            }

            // create a Temporary, populate it as a directory, 
            //   and use it to precompile
            string tempFile = Path.GetTempFileName();
            // GetTempFileName creates a file with a unique name. It is deleted so that a directory
            // can take that name. The directory is never removed afterwards.
            File.Delete(tempFile);
            DirectoryInfo targetDir = Directory.CreateDirectory(tempFile);

            // create the parameters for the precompilation
            // for the purposes of instrumentation, I figure
            // we should use FixedNames and ForceDebug
            ClientBuildManagerParameter cbmp = new ClientBuildManagerParameter();
            // FixedNames keeps the output assembly names stable from one build to the next, and
            // ForceDebug makes debug builds.
            cbmp.PrecompilationFlags = PrecompilationFlags.FixedNames | PrecompilationFlags.ForceDebug;

            // "/" is the virtual path of the application root, and the compiled output goes into
            // targetDir.
            ClientBuildManager cbm = new ClientBuildManager("/", projectHome, targetDir.FullName, cbmp);
            cbm.PrecompileApplication();

            return targetDir;
        }

        /// <summary>
        /// Given a comma-separated list of directory paths, 
        /// this method will find each assembly file beneath each
        /// path and add it to those found
        /// </summary>
        /// <param name="pathsString"></param>
        /// <returns></returns>
        private static List<string> FindAssemblies(string pathsString)
        {
            // Each directory is searched with all of its subdirectories. A directory that does not
            // exist makes GetFiles throw, which stops the run.
            string[] paths = pathsString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> retval = new List<string>(paths.Length);

            foreach (string path in paths)
            {
                string[] candidates = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
                foreach (string candidate in candidates)
                {
                    // Lowercasing makes the extension test match ".DLL" and ".Exe" as well. A name
                    // found under two given directories is added twice; LoadAssemblies later keeps
                    // one entry per assembly identity.
                    string lowercaseCandidate = candidate.ToLower();
                    if (lowercaseCandidate.EndsWith(".exe") || lowercaseCandidate.EndsWith(".dll"))
                    {
                        retval.Add(candidate);
                    }
                }
            }
            return retval;
        }

        private static int ShowHelpMenu()
        {
            StringBuilder sb = new StringBuilder(
               "usage:\t\tscopegen.exe -target:<target> -sys:<sysfile> {-files:<files>|-paths:<paths>|-precomp:<compdir>} " +
               "[-meta:<meta>] [-refs:<refs>]");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("?\t\tprint this help"); sb.Append(Environment.NewLine);
            sb.Append("<target>\ttarget scope path"); sb.Append(Environment.NewLine);
            sb.Append("<sysfile>\tsystem assembly path"); sb.Append(Environment.NewLine);
            sb.Append("<files>\t\tcomma-separated list of application assembly files"); sb.Append(Environment.NewLine);
            sb.Append("<paths>\t\tcomma-separated list of application assembly directories"); sb.Append(Environment.NewLine);
            sb.Append("<compdir>\tsource directory of script files to precompile"); sb.Append(Environment.NewLine);
            sb.Append("<meta>\t\ttarget meta-scope path (optional)"); sb.Append(Environment.NewLine);
            sb.Append("<refs>\t\treference paths to be used during dependency lookup (optional)");
            Console.WriteLine(sb.ToString());
            return -1;
        }
    }
}
