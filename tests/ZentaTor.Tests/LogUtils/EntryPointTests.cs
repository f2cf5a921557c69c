using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;
using ZentaTor.LogUtils;

namespace ZentaTor.Tests.LogUtils
{
    // A marked type that is no enum comes first: LogUtils.exe reports it and goes on to the enum.
    [EventLogCategory]
    public class NotACategory
    {
    }

    // The first marked Int16 enum of this assembly: what LogUtils.exe turns into categories.
    [EventLogCategory]
    public enum SampleCategories : short
    {
        /// <summary>
        /// These values appear as hex message ids (10 as 0xA), and the underscores in the names
        /// become spaces.
        /// </summary>
        Disk_Error = 10,
        Network_Down = 11,
    }

    [TestFixture]
    public class EntryPointTests
    {
        static string _Run(params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            // Console.Out is restored in finally, so a throwing Main cannot leave other tests
            // writing into this buffer.
            Console.SetOut(output);
            try
            {
                EntryPoint.Main(args);
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        static string _Assembly
        {
            get { return typeof(SampleCategories).Assembly.Location; }
        }

        [TestCase(null)]
        [TestCase("help")]
        public void HelpIsPrintedForNoArgumentOrAHelpSwitch(string arg)
        {
            // The null case calls Main with no arguments at all, not with a null argument.
            string output = arg == null ? _Run() : _Run(arg);
            StringAssert.Contains("Usage:", output);
            StringAssert.Contains("LogUtils.exe [?,help,h] [assembly_name]", output);
        }

        [Test]
        public void McFileHoldsOneMessagePerEnumName()
        {
            string mc = _Assembly + ".categories.mc";
            // The file is deleted first so that the assertions read this run's output and not one
            // left from an earlier run.
            File.Delete(mc);
            StringAssert.Contains("Type NotACategory is not valid.", _Run(_Assembly));
            Assert.AreEqual(new[]
            {
                "MessageId=0xA", "Language=English", "Disk Error", ".",
                "MessageId=0xB", "Language=English", "Network Down", ".",
            }, File.ReadAllText(mc).TrimEnd('\n').Split('\n'));
        }

        [Test]
        public void AnAssemblyWithoutMarkedEnumIsReportedAndWritesNoMcFile()
        {
            // The LogUtils assembly itself holds no marked enum.
            string assembly = typeof(EntryPoint).Assembly.Location;
            string output = _Run(assembly);
            StringAssert.Contains("does not", output);
            FileAssert.DoesNotExist(assembly + ".categories.mc");
        }

        [Test]
        public void ResourceOnlyDllHoldsTheMessageTable()
        {
            string dll = _Assembly + ".categories.dll";
            File.Delete(dll);
            // The number of "../" steps must match the depth of the test output directory below
            // the repository root.
            string tools = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory,
                "../../../../../stubs/VisualStudio/Common7/Tools/"));
            // This points the tool at the toolchain under stubs for this process and the processes
            // it starts.
            Environment.SetEnvironmentVariable("VS80COMNTOOLS", tools);
            StringAssert.Contains("has been successfully generated", _Run(_Assembly));

            // windres reads the DLL's resources back as rc text with a dump of each message.
            ProcessStartInfo info = new ProcessStartInfo("x86_64-w64-mingw32-windres", "-i \"" + dll + "\" -O rc");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process windres = Process.Start(info))
            {
                string rc = windres.StandardOutput.ReadToEnd();
                windres.WaitForExit();
                StringAssert.Contains("RT_MESSAGETABLE", rc);
                // windres prints hex ids in lower case, where the .mc file has 0xA.
                StringAssert.Contains("MessageId = 0xa", rc);
                StringAssert.Contains("Network Down", rc);
            }

            // An mspdb80.dll that the toolchain already had beside link.exe stays there.
            string ms_pdb = Path.Combine(tools, "../../VC/bin/mspdb80.dll");
            // The empty file stands for an mspdb80.dll that was already there. The finally block
            // removes it so later runs start without it.
            File.WriteAllText(ms_pdb, "");
            try
            {
                StringAssert.Contains("has been successfully generated", _Run(_Assembly));
                FileAssert.Exists(ms_pdb);
            }
            finally
            {
                File.Delete(ms_pdb);
            }
        }
    }
}
