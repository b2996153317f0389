using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.IO;

namespace AnalysisScopeGenerator
{
    ///<summary>
    /// Creates analysis scope files for T.J. Watson Libraries
    /// for Analysis
    ///</summary>
    public class Factory
    {
        /// <summary>
        /// The static constructor runs before the first MakeScope call, so the handler is in place
        /// before any assembly is loaded.
        /// </summary>
        static Factory()
        {
            // add an event handler to provide more information (than we'd get otherwise)
            // about unknown Assembly types
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// This only logs the name. Returning null leaves resolution failed, and the load that
        /// triggered it still throws.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Console.WriteLine(new StringBuilder("Could not resolve assembly: ").Append(args.Name).Append("."));
            return null;
        }
        
        /// <summary>
        /// Created a new analysis scope file
        /// </summary>
        /// <param name="scopeFilePath"></param>
        /// <param name="sysAssemblyPath"></param>
        /// <param name="appAssemblyPaths"></param>
        /// <exception cref="ArgumentException">
        /// if an argument is not valid
        /// </exception>
        public static bool MakeScope(string scopeFilePath, string sysAssemblyPath,
            params string[] appAssemblyPaths)
        {
            return MakeScope(scopeFilePath, null, sysAssemblyPath, appAssemblyPaths);
        }

        public static bool MakeScope(string scopeFilePath, string metascopeFilePath, 
            string sysAssemblyPath, params string[] appAssemblyPaths)
        {
            return MakeScope(scopeFilePath, metascopeFilePath, sysAssemblyPath, appAssemblyPaths, null);
        }

        public static bool MakeScope(string scopeFilePath, string metascopeFilePath, 
            string sysAssemblyPath, string[] appAssemblyPaths, string[] refAssemblyPaths)
        {
            
            // locate the app assemblies and store a mapping from
            // their assembly identifiers (which should be LOCATION-independent)
            // to their corresponding Assembly references
            IDictionary<string, Assembly> allLibs = LoadAssemblies(refAssemblyPaths);
            IDictionary<string, Assembly> appAssemblies = LoadAssemblies(appAssemblyPaths);

            Assembly sysAsm = Assembly.ReflectionOnlyLoadFrom(sysAssemblyPath);
            // The system assembly takes the place of a ref with the same identity.
            allLibs[sysAsm.FullName] = sysAsm;

            // visited gathers every assembly reached from any app that loaded. It is what filters
            // the libraries written to the global scope.
            IList<string> visited = new List<string>(appAssemblyPaths.Length);
            // This is a copy, because AddToScope removes failed apps from appAssemblies while the
            // loop is running.
            IList<Assembly> appAsms = new List<Assembly>(appAssemblies.Values);

            // make sure we don't have a stale metascope
            if (metascopeFilePath != null && File.Exists(metascopeFilePath))
            {
                // The metascope is only ever appended to, so an old file would keep stale entries.
                File.Delete(metascopeFilePath);
            }
            
            IList<PrivateScope> privateScopes = new List<PrivateScope>(appAssemblies.Count);
            // 1. Take each app assembly, compute the transitive dependencies,
            //   make sure 'em all up to date (via AddToScope) so we store all the correct stuffs
            foreach (Assembly appAsm in appAsms)
            {
                if (AddToScope(appAsm, appAssemblies, allLibs, visited))
                {
                    // create a private scope, if necessary
                    if (metascopeFilePath != null)
                    {
                        // Private scopes are built only for apps whose whole dependency graph
                        // loaded, so that ComputeTransitiveDependencies can find every reference.
                        CreatePrivateScope(appAsm, sysAsm, appAssemblies, allLibs, metascopeFilePath, privateScopes);
                    }
                }
            }

            // (cont.) we need to remove "unvisited" assemblies from allLibs
            IDictionary<string, Assembly> libs = new Dictionary<string, Assembly>(allLibs.Count);
            // Example: visited holds app A, lib L and sys S. libs gets L and S, and the writer
            // later skips S. Refs that no app reached are left out.
            foreach (string libAssemblyId in visited) {
                if(!appAssemblies.ContainsKey(libAssemblyId) && !libs.ContainsKey(libAssemblyId)) {
                    libs.Add(libAssemblyId, allLibs[libAssemblyId]);
                }
            }

            WriteGlobalScope(scopeFilePath, sysAsm, appAssemblies, libs);
            
            if (metascopeFilePath != null)
            {
                // Only the smallest covering set is written. An app that another app's
                // dependencies already contain gets no file of its own.
                RegisterPrivateScopes(metascopeFilePath, PrivateScope.GetMinCover(privateScopes),
                                      sysAsm, appAssemblies, allLibs);
            }

            return true;
        }

        /// <summary>
        /// Writes the core scope -- the core, shared set of registered
        /// libraries and applications.
        /// </summary>
        /// <param name="scopeFilePath"></param>
        /// <param name="sysAssembly"></param>
        /// <param name="appAssemblies"></param>
        /// <param name="libAssemblies"></param>
        private static void WriteGlobalScope(string scopeFilePath, Assembly sysAssembly, 
            IDictionary<string, Assembly> appAssemblies, IDictionary<string, Assembly> libAssemblies)
        {
            // The file is overwritten. The order is the sys line, then app lines, then lib lines,
            // and each line reads kind, comma, file location.
            using (TextWriter writer = new StreamWriter(scopeFilePath))
            {
                // first write the system assemble
                writer.Write("lib,");
                writer.Write(sysAssembly.Location);
                writer.WriteLine();

                foreach (Assembly appAsm in appAssemblies.Values)
                {
                    writer.Write("app,");
                    writer.Write(appAsm.Location);
                    writer.WriteLine();
                }

                // now write the lib assemblies, excluding the sys aassembly, if necessary
                foreach (Assembly libAsm in libAssemblies.Values)
                {
                    // The sys assembly can be in libAssemblies, and this keeps it from being
                    // written twice.
                    if (!libAsm.Equals(sysAssembly))
                    {
                        writer.Write("lib,");
                        writer.Write(libAsm.Location);
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the set of assemblies from the string paths passed as a parameter.
        /// </summary>
        /// <param name="paths"></param>
        /// <returns></returns>
        private static IDictionary<string, Assembly> LoadAssemblies(string[] paths)
        {
            // Null paths give an empty map, because the refs argument is optional.
            IDictionary<string, Assembly> asms = new Dictionary<string, Assembly>(paths == null ? 1: paths.Length);
            
            if (paths != null)
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    try {
                        Assembly tmpasm = Assembly.ReflectionOnlyLoadFrom(paths[i]);
                        // When two paths have the same identity, the first one wins and no message
                        // is printed. Other exceptions, such as a missing file, are not caught.
                        if(!asms.ContainsKey(tmpasm.FullName)) {
                            asms.Add(tmpasm.FullName, tmpasm);
                        }
                    } catch(BadImageFormatException ) {
                        Console.WriteLine(new StringBuilder("ERROR: Could not load assembly at: ").Append(paths[i]));
                    } catch(FileLoadException ) {
                        Console.WriteLine(new StringBuilder("ERROR: Could not load assembly at: ").Append(paths[i]));
                    }
                }
            }

            return asms;
        }

        /// <summary>
        /// For each assembly on the reference list, find its transitive dependency
        /// set recursively.  The transitive dependency set includes all libraries
        /// that the provided assembly depends on AND their dependency
        /// set as well.
        /// </summary>
        /// <param name="asm"></param>
        /// <param name="appAssemblies"></param>
        /// <param name="libAssemblies"></param>
        /// <param name="visited"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">
        /// if an assembly does not present itself as either an app
        /// or library assembly
        /// </exception>
        private static IList<Assembly> ComputeTransitiveDependencies(Assembly asm,
            IDictionary<string, Assembly> appAssemblies, IDictionary<string, Assembly> libAssemblies,
            IList<string> visited)
        {
            IList<Assembly> deps = new List<Assembly>(1);
            // 0: add self as dependency
            deps.Add(asm);

            // This visited list is local to each private scope. It stops cycles and shared
            // dependencies from being added more than once.
            visited.Add(asm.FullName);

            // 1: traverse dependency list
            AssemblyName[] referencedAssemblies = asm.GetReferencedAssemblies();
            String asmid;

            foreach (AssemblyName referencedAssembly in referencedAssemblies)
            {
                asmid = referencedAssembly.FullName;

                // A reference already seen is skipped, so each assembly shows up in deps only
                // once. The name it is asked by is marked too, as the runtime may give another
                // version under another name.
                if (visited.Contains(asmid))
                {
                    continue;
                }
                visited.Add(asmid);
                
                if (appAssemblies.ContainsKey(asmid))
                {
                    // 1.1: expand app assemblies
                    foreach (Assembly recAsm in ComputeTransitiveDependencies(appAssemblies[asmid],
                        appAssemblies, libAssemblies, visited))
                    {
                        deps.Add(recAsm);
                    }                    
                } 
                else if (libAssemblies.ContainsKey(asmid))
                {
                    // 1.2: expand lib assemblies
                    foreach (Assembly recAsm in ComputeTransitiveDependencies(libAssemblies[asmid],
                        appAssemblies, libAssemblies, visited))
                    {
                        deps.Add(recAsm);
                    }
                } else {
                    // encountered an assembly that we don't have on the list yet
                    // -- this should never happen because we assume that the dependency
                    // traversal ended correctly when we started the process.
                    throw new ArgumentException("ERROR: expected all dependencies to be resolved!");
                }
            }

            return deps;
        }

        /// <summary>
        /// Just a convenient abstraction for "private scope" information to be gathered
        /// during the computation.
        /// </summary>
        private class PrivateScope
        {
            private readonly Assembly asm;
            private readonly IList<Assembly> transitiveDependencies;
            
            public PrivateScope(Assembly asm, IList<Assembly> transitiveDependencies){
                this.asm = asm;
                this.transitiveDependencies = transitiveDependencies;
            }

            public Assembly Assembly
            {
                get
                {
                    return this.asm;
                }
            }

            /// <summary>
            /// Uses the list's Contains, so this compares assemblies by Equals against the other
            /// scope's root assembly.
            /// </summary>
            public bool Subsumes(PrivateScope other)
            {
                // this (of type Private Scope) subsumes [other] iff
                // the dependencies of this Private Scope contains
                // Assembly of the other Private Scope.  In other
                // words, to require "this" is to require "other".
                return this.transitiveDependencies.Contains(other.asm);
            }

            /// <summary>
            /// Given a list of <see cref="PrivateScope"/> instances, find the
            /// minimal set (on the subsumption list) to cover the list.  For
            /// example, if we have scopes for types A, B, C where A requires
            /// B and C, B requires nothing, and C requires B, we should
            /// just get a private scope for A, since C is already covered by A.
            /// </summary>
            /// <param name="scopes"></param>
            /// <returns></returns>
            public static IList<PrivateScope> GetMinCover(IList<PrivateScope> scopes)
            {
                IList<PrivateScope> minCover = new List<PrivateScope>();
                bool foundMoreGeneralScope;
                foreach (PrivateScope candidateScope in scopes)
                {
                    foundMoreGeneralScope = false;
                    foreach (PrivateScope otherScope in scopes)
                    {
                        // if we find another private scope that subsumes
                        // this candidate scope, we don't add ourself to the list.
                        if (!otherScope.Equals(candidateScope) && otherScope.Subsumes(candidateScope))
                        {
                            foundMoreGeneralScope = true;
                            break;
                        }
                    }

                    if (!foundMoreGeneralScope)
                    {
                        minCover.Add(candidateScope);
                    }
                }
                return minCover;
            }
            
            public IList<Assembly> Dependencies
            {
                get
                {
                    return this.transitiveDependencies;
                }
            }

            public override bool Equals(object obj)
            {
                if (obj is PrivateScope)
                {
                    PrivateScope other = obj as PrivateScope;
                    // The dependency lists are compared by reference, so two scopes are equal only
                    // if they share the same list.
                    return asm.Equals(other.asm) && transitiveDependencies.Equals(other.transitiveDependencies);
                }
                return false;
            }

            public override int GetHashCode()
            {
                return asm.GetHashCode() + transitiveDependencies.GetHashCode();
            }
        }

        private static void RegisterPrivateScopes(string metascopePath, IList<PrivateScope> privateScopes,
            Assembly sysAssembly, IDictionary<string, Assembly> appAssemblies, IDictionary<string, Assembly> libAssemblies) 
        {

            Assembly appAsm;
            IList<Assembly> transitiveDeps;
            String transDepId;
            String tmpFile;

            foreach (PrivateScope scope in privateScopes)
            {
                appAsm = scope.Assembly;
                transitiveDeps = scope.Dependencies;

                // for each assembly (app or lib and dependency list)
                // create a TempFile and register it with the metascope file
                tmpFile = Path.GetTempFileName();
                using (TextWriter tmpFileWriter = new StreamWriter(tmpFile))
                {
                    // don't forget the sys assembly
                    tmpFileWriter.Write("lib,");
                    tmpFileWriter.Write(sysAssembly.Location);
                    tmpFileWriter.WriteLine();

                    tmpFileWriter.Write("app,");
                    tmpFileWriter.Write(appAsm.Location);
                    tmpFileWriter.WriteLine();
                    
                    foreach (Assembly dep in transitiveDeps)
                    {
                        transDepId = dep.FullName;
                        
                        if (appAssemblies.ContainsKey(transDepId))
                        {
                            // avoid dupes by preceeding with this element adding of "self"
                            if (!dep.Equals(appAsm))
                            {
                                tmpFileWriter.Write("app,");
                                tmpFileWriter.Write(dep.Location);
                                tmpFileWriter.WriteLine();
                            }
                        } 
                        else if (libAssemblies.ContainsKey(transDepId))
                        {
                            // avoid dupes based on the printing of sys assembly above
                            if (!dep.Equals(sysAssembly))
                            {
                                tmpFileWriter.Write("lib,");
                                tmpFileWriter.Write(dep.Location);
                                tmpFileWriter.WriteLine();
                            }
                        }
                        else
                        {
                            // every transitive dependency should be either an app or a lib assembly
                            throw new ArgumentException("ERROR: expected all dependencies to be resolved!");
                        }
                    }
                }

                // register the scope with the metascope
                using (TextWriter writer = new StreamWriter(metascopePath, true))
                {
                    writer.WriteLine(tmpFile);
                }
            }
        }

        private static void CreatePrivateScope(Assembly appAsm, Assembly sysAssembly,
            IDictionary<string, Assembly> appAssemblies, IDictionary<string, Assembly> libAssemblies, string metascopePath,
            IList<PrivateScope> privateScopes)
        {
            IList<string> visited = new List<string>(1);

            IList<Assembly> transitiveDeps = ComputeTransitiveDependencies(appAsm, appAssemblies, libAssemblies, visited);           
            
            privateScopes.Add(new PrivateScope(appAsm, transitiveDeps));
        }

        private static bool AddToScope(Assembly asm, IDictionary<string,Assembly> appAssemblies, 
            IDictionary<string, Assembly> libAssemblies, IList<string> visited)
        {
            // The new libraries are kept apart until the whole graph loads, so a failing app adds
            // nothing to the shared maps.
            // The sandbox starts as a copy of the known libraries, so that those given only in
            // the reference paths are found there and not looked for again by name.
            IDictionary<string, Assembly> sandbox = new Dictionary<string, Assembly>(libAssemblies);
            IList<string> sandboxVisited = new List<string>(appAssemblies.Count);
            bool result = AddToSandbox(asm, appAssemblies, sandbox, sandboxVisited);

            if (result)
            {
                // add all the library references we discovered
                // back onto the live libraries list, which is shared among
                // the client
                foreach (string libAssemblyName in sandbox.Keys)
                {
                    if (!libAssemblies.ContainsKey(libAssemblyName))
                    {
                        libAssemblies.Add(libAssemblyName, sandbox[libAssemblyName]);
                    }
                }

                // after we've added the correct dependent entries,
                // we incrementally bump up the list of assemblies visited.
                foreach (string visitedAssemblyName in sandboxVisited)
                {
                    if (!visited.Contains(visitedAssemblyName))
                    {
                        visited.Add(visitedAssemblyName);
                    }
                }
            }
            else
            {
                // remove the app-assembly from the list of assemblies because
                // we couldn't load its dependencies.
                appAssemblies.Remove(asm.FullName);
                // and output something to the user informing them of our wrongs
                Console.WriteLine(new StringBuilder("ERROR: Could not load assembly ")
                    .Append(asm.FullName).Append(" due to bad or missing dependencies."));
            }
            return result;
        }

        private static bool AddToSandbox(Assembly asm, IDictionary<string, Assembly> appAssemblies, IDictionary<string, Assembly> libAssemblies,
            IList<string> visited)
        {
            bool result = true;
            try
            {
                // The name is marked before recursing, so cycles end. A failed branch stays marked
                // and is not retried within the same sandbox.
                visited.Add(asm.FullName);
                
                foreach (AssemblyName refAssembly in asm.GetReferencedAssemblies())
                {
                   if (visited.Contains(refAssembly.FullName))
                   {
                        continue;
                   }

                   Assembly dependency;
                                    
                   if (appAssemblies.ContainsKey(refAssembly.FullName))
                   {
                       dependency = appAssemblies[refAssembly.FullName];
                   }
                   else if (libAssemblies.ContainsKey(refAssembly.FullName))
                   {
                       dependency = libAssemblies[refAssembly.FullName];
                   }
                   else
                   {
                       // if we don't have it, load it via ReflectionOnlyLoad (NOT reflectiononlyloadfrom)
                       dependency = Assembly.ReflectionOnlyLoad(refAssembly.FullName);
                       // and add it to the library listing, also under its own name where the
                       // runtime gave another version than the one asked for: visited holds that one
                       libAssemblies.Add(refAssembly.FullName, dependency);
                       if (!libAssemblies.ContainsKey(dependency.FullName))
                       {
                           libAssemblies.Add(dependency.FullName, dependency);
                       }
                   }
                    
                   // The traversal does not stop at the first failure. It keeps going, and result
                   // stays false once any branch fails.
                   result &= AddToSandbox(dependency, appAssemblies, libAssemblies, visited);
                }
            }
            catch (FileLoadException)
            {
                result = false;
            }
            catch (FileNotFoundException)
            {
                result = false;
            }
            catch (ArgumentNullException)
            {
                result = false;
            }
            catch (BadImageFormatException)
            {
                result = false;
            }

            return result;
        }
    }
}
