/*
 * Each test runs scopegen.exe as a child process under mono and checks the scope file it writes,
 * in which every line is "lib," or "app," followed by an assembly path. Fixture assemblies are
 * compiled from C# source into a folder made for that test, and paths to them are passed as quoted
 * arguments. xUnit creates a new instance for each test, so the constructor makes a fresh folder
 * and Dispose deletes it with everything inside. The last test calls Factory.MakeScope in-process
 * and compares its output with the command's.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Xunit;

namespace AnalysisScopeGenerator.Tests
{
    /// <summary>
    /// One test a job of scopegen, each on fixture assemblies compiled into a temp folder of its
    /// own. The program runs as a child process under mono, as its users start it, so that
    /// reflection-only loads of one case never meet those of another.
    /// </summary>
    public class ScopeTests : IDisposable
    {
        // the system assembly of the runtime these tests run on, only ever read
        private static readonly string Sys = typeof(object).Assembly.Location;
        // the test host runs shadow copies, so the build's output is found by its folder
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The program under test is found next to the test output.
        /// </summary>
        private static readonly string Exe = Path.Combine(Bin, "scopegen.exe");

        private readonly string dir;
        private readonly string scope;

        public ScopeTests()
        {
            // The Guid gives each test its own folder, so runs never read or overwrite each
            // other's fixtures or scope files.
            dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scopegen-" + Guid.NewGuid())).FullName;
            scope = Path.Combine(dir, "scope.txt");
        }

        public void Dispose()
        {
            // The recursive delete also removes anything scopegen wrote under TMPDIR, which Run
            // points into this folder.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Compiles a fixture assembly named <paramref name="name"/> into <paramref name="folder"/>.
        /// </summary>
        private static string Compile(string folder, string name, string source, params string[] refs)
        {
            Directory.CreateDirectory(folder);
            // Names such as "System.Xml.dll" are passed through unchanged for the compiler to
            // resolve, while full paths reference other fixtures.
            CompilerParameters parameters = new CompilerParameters(refs, Path.Combine(folder, name + ".dll"));
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // If compilation fails, the message carries the compiler's output, which shows which
            // fixture source was wrong.
            Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Output.Cast<string>()));
            // The full path returned here is the one the tests expect to find after "app," or
            // "lib," in scope lines.
            return results.PathToAssembly;
        }

        /// <summary>
        /// Starts scopegen.exe under mono with its temp folder inside this test's own, and
        /// returns its exit code.
        /// </summary>
        private int Run(out string output, params string[] args)
        {
            // Each argument is wrapped in double quotes so that a temp path containing spaces
            // still reaches scopegen as a single argument.
            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + Exe + "\" " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Anything the child writes to its temp folder, such as the precompiled site checked
            // below, lands under dir and is deleted with it.
            info.EnvironmentVariables["TMPDIR"] = dir;
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so the child can never block on a
                // full stdout pipe while the test waits for it to exit.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void HelpAndArgumentErrorsShowUsageAndWriteNothing()
        {
            string output;
            Assert.Equal(255, Run(out output, "?"));
            Assert.StartsWith("usage:", output);

            // Seven options in a row also end in usage.
            Assert.Equal(255, Run(out output, "-a:1", "-b:2", "-c:3", "-d:4", "-e:5", "-f:6", "-g:7"));
            Assert.StartsWith("usage:", output);

            // no leading '-', then no ':'
            foreach (string bad in new[] { "sys:" + Sys, "-sys" })
            {
                // Each bad form sits between a valid -target and a valid -files, so that argument
                // alone causes the error.
                Assert.Equal(255, Run(out output, "-target:" + scope, bad, "-files:" + Exe));
                Assert.StartsWith("ERROR: Illegal argument format.", output);
                Assert.Contains("usage:", output);
            }

            // no app source
            Assert.Equal(255, Run(out output, "-target:" + scope, "-sys:" + Sys, "-meta:" + Path.Combine(dir, "meta.txt")));
            Assert.StartsWith("usage:", output);
            // No fixtures are compiled in this test, so an empty folder proves the failed run
            // wrote neither a scope nor a meta file.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void FilesWriteSysThenAppsThenReachedLibrariesAndSkipNonAssemblies()
        {
            // The app references System.Xml, so that library should be reached through it and
            // listed as lib.
            string app = Compile(dir, "FilesApp", "public class A { public System.Xml.XmlDocument D; }", "System.Xml.dll");
            string other = Compile(dir, "FilesOther", "public class O { }");
            string junk = Path.Combine(dir, "junk.dll");
            // junk.dll holds plain text, so loading it fails; the run still exits 0 and reports
            // the file.
            File.WriteAllText(junk, "no assembly");

            string output;
            Assert.Equal(0, Run(out output, "-target:" + scope, "-sys:" + Sys, "-files:" + app + "," + junk + "," + other));
            Assert.Contains("ERROR: Could not load assembly at: " + junk, output);
            Assert.Contains("scope created successfully!", output);

            string[] lines = File.ReadAllLines(scope);
            // Order: the -sys assembly first, then apps in the order given with junk dropped, then
            // the libraries they reach.
            Assert.Equal(new[] { "lib," + Sys, "app," + app, "app," + other }, lines.Take(3));
            Assert.Contains(lines.Skip(3), line => line.StartsWith("lib,") && line.EndsWith("/System.Xml.dll"));
            Assert.All(lines.Skip(3), line => Assert.StartsWith("lib,", line));
            // Sys is written once, even if the apps' references reach it again.
            Assert.Single(lines, "lib," + Sys);
        }

        [Fact]
        public void PathsFindAssembliesRecursivelyInAnyCase()
        {
            string apps = Path.Combine(dir, "apps");
            string top = Compile(apps, "PathsTop", "public class T { }");
            string nested = Path.Combine(apps, "sub", "PathsNested.DLL");
            // The nested fixture is renamed to an upper-case .DLL in a subfolder, so finding it
            // needs both a recursive search and a case-insensitive extension match.
            File.Move(Compile(Path.Combine(apps, "sub"), "PathsNested", "public class N { }"), nested);

            string output;
            Assert.Equal(0, Run(out output, "-target:" + scope, "-sys:" + Sys, "-paths:" + apps));
            string[] lines = File.ReadAllLines(scope);
            Assert.Contains("app," + top, lines);
            Assert.Contains("app," + nested, lines);
        }

        [Fact]
        public void RefsGiveReachedLibrariesAndDropAppsWithMissingDependencies()
        {
            string refs = Path.Combine(dir, "refs");
            string apps = Path.Combine(dir, "apps");
            string lib = Compile(refs, "RefsLib", "public class L { }");
            string unused = Compile(refs, "RefsUnused", "public class U { }");
            string missing = Compile(Path.Combine(dir, "elsewhere"), "RefsMissing", "public class M { }");
            string app = Compile(apps, "RefsApp", "public class A : L { }", lib);
            // RefsApp uses RefsLib, which is in the refs folder; RefsUnused sits there
            // unreferenced; RefsMissing is built elsewhere, so RefsBroken's dependency cannot be
            // resolved.
            string broken = Compile(apps, "RefsBroken", "public class B : M { }", missing);

            string output;
            // The broken app is listed first, showing that dropping it does not stop the apps
            // after it.
            Assert.Equal(0, Run(out output, "-target:" + scope, "-sys:" + Sys, "-files:" + broken + "," + app, "-refs:" + refs));
            Assert.Contains("ERROR: Could not load assembly RefsBroken, Version=0.0.0.0, Culture=neutral, " +
                "PublicKeyToken=null due to bad or missing dependencies.", output);

            string[] lines = File.ReadAllLines(scope);
            Assert.Contains("app," + app, lines);
            Assert.Contains("lib," + lib, lines);
            Assert.DoesNotContain("lib," + unused, lines);
            // Neither the dropped app nor its unresolved dependency appears in any form.
            Assert.DoesNotContain(lines, line => line.EndsWith("RefsBroken.dll") || line.EndsWith("RefsMissing.dll"));
        }

        [Fact]
        public void MetaWritesAPrivateScopeForEachAppOfTheMinimalCover()
        {
            string b = Compile(dir, "MetaB", "public class B { }");
            string a = Compile(dir, "MetaA", "public class A : B { public System.Xml.XmlDocument D; }", b, "System.Xml.dll");
            string d = Compile(dir, "MetaD", "public class D { }");
            string meta = Path.Combine(dir, "meta.txt");
            // The stale line shows that the meta file is rewritten, not appended to.
            File.WriteAllText(meta, "stale" + Environment.NewLine);

            string output;
            Assert.Equal(0, Run(out output, "-target:" + scope, "-sys:" + Sys, "-files:" + a + "," + b + "," + d, "-meta:" + meta));
            string[] privateScopes = File.ReadAllLines(meta);
            // MetaA reaches MetaB, so the cover needs only MetaA and MetaD: two private scopes, in
            // the order the files were given.
            Assert.Equal(2, privateScopes.Length);

            string[] first = File.ReadAllLines(privateScopes[0]);
            Assert.Equal(new[] { "lib," + Sys, "app," + a }, first.Take(2));
            // MetaB stays an app inside MetaA's scope rather than becoming a library.
            Assert.Contains("app," + b, first);
            Assert.Contains(first, line => line.StartsWith("lib,") && line.EndsWith("/System.Xml.dll"));
            // MetaD references nothing of its own, so its scope holds only the system assembly and
            // itself.
            Assert.Equal(new[] { "lib," + Sys, "app," + d }, File.ReadAllLines(privateScopes[1]));
        }

        [Fact]
        public void PrecompAddsTheCompiledSiteAsAppsOrFailsOnAMissingFolder()
        {
            string site = Path.Combine(dir, "site");
            string lib = Compile(Path.Combine(site, "bin"), "SiteLib", "public class SiteLib { }");
            Directory.CreateDirectory(Path.Combine(site, "App_Code", "sub"));
            // The source sits in a subfolder of App_Code and uses both the bin library and
            // System.Web, so compiling it needs a recursive search, the copied bin references and
            // the default framework references.
            File.WriteAllText(Path.Combine(site, "App_Code", "sub", "Page.cs"), "public class Page : SiteLib { public System.Web.HttpContext Context; }");

            string output;
            Assert.Equal(0, Run(out output, "-target:" + scope, "-sys:" + Sys, "-precomp:" + site));
            string[] apps = File.ReadAllLines(scope).Where(line => line.StartsWith("app," + dir)).ToArray();
            Assert.Contains(apps, line => line.EndsWith("/bin/App_Code.dll"));
            // The second check requires a SiteLib.dll line other than the source one, meaning the
            // copy in the precompiled output's bin.
            Assert.Contains(apps, line => line.EndsWith("/bin/SiteLib.dll") && line != "app," + lib);

            string missing = Path.Combine(dir, "no-site");
            // Removing the scope first lets the last assertion prove that the failed run creates
            // none.
            File.Delete(scope);
            Assert.Equal(255, Run(out output, "-target:" + scope, "-sys:" + Sys, "-precomp:" + missing));
            Assert.StartsWith("ERROR: Precompilation path not found: \"" + missing + "\".", output);
            Assert.Contains("usage:", output);
            Assert.False(File.Exists(scope));
        }

        /// <summary>
        /// These two libraries of the tests' own output ask for framework assemblies in versions
        /// that mono gives in others.
        /// </summary>
        [Fact]
        public void LibrariesGivenInAnotherVersionThanAskedAreListedOnce()
        {
            string meta = Path.Combine(dir, "meta.txt");

            string output;
            // These two assemblies come from the test output folder.
            Assert.Equal(0, Run(out output, "-target:" + scope, "-sys:" + Sys, "-files:" + Path.Combine(Bin, "System.Collections.Immutable.dll") +
                "," + Path.Combine(Bin, "System.Reflection.Metadata.dll"), "-meta:" + meta));
            foreach (string file in File.ReadAllLines(meta).Concat(new[] { scope }))
            {
                string[] lines = File.ReadAllLines(file);
                // Comparing each file's lines with their distinct sequence fails on any repeated
                // line, in the main scope and in every private scope.
                Assert.Equal(lines.Distinct(), lines);
            }
        }

        [Fact]
        public void MakeScopeFromCodeWritesWhatTheCommandWrites()
        {
            string app = Compile(dir, "CallApp", "public class C { public System.Xml.XmlDocument D; }", "System.Xml.dll");
            string commandScope = Path.Combine(dir, "command.txt");

            // MakeScope must report success and write, for the same inputs, exactly the lines the
            // command writes.
            Assert.True(Factory.MakeScope(scope, Sys, new[] { app }));
            string output;
            Assert.Equal(0, Run(out output, "-target:" + commandScope, "-sys:" + Sys, "-files:" + app));
            Assert.Equal(File.ReadAllLines(commandScope), File.ReadAllLines(scope));
        }
    }
}
