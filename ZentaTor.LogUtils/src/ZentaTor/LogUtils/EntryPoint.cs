/*
 * A console tool that builds a resource-only DLL of event log categories from an assembly. The
 * assembly must hold an Int16 enum marked with EventLogCategoryAttribute. Main appends
 * ".categories.mc", ".rc", ".res" and ".dll" to the assembly's full path and writes the mc text
 * itself. It then runs mc.exe, rc.exe and link.exe in that order, each found through
 * %VS80COMNTOOLS%, and each reads the file the step before it produced. The chain stops at the
 * first failing step, and each tool's console output is printed after it exits.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace ZentaTor.LogUtils
{
    public class EntryPoint
    {
        #region _GenerateMcFile
        /// <summary>
        /// Uses the first marked type that is an Int16 enum; marked types that are not are reported
        /// and skipped. Each enum member becomes one message: its value in hex is the ID and its
        /// name, with underscores turned into spaces, is the text. Disk_Error = 2 gives
        /// "MessageId=0x2", "Language=English", "Disk Error", ".". Returns false if no type
        /// qualifies.
        /// </summary>
        static bool _GenerateMcFile(string mc_file_name, Assembly assembly)
        {
            Console.Out.WriteLine("\nGenerating mc file: " + mc_file_name + "...");

            // Look for an attribute definition in this file
            //
            Type[] types;
            try
            {
                // If some types fail to load, GetTypes throws instead of returning. The exception
                // still carries the types that did load.
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                Console.Out.WriteLine("\nNot all types could be resolved");
                // Types that failed to load are null entries in this array; they are skipped.
                types = ex.Types;
            }

            foreach (Type type in types)
            {
                if (type == null) continue;
                if (Attribute.IsDefined(type, typeof(EventLogCategoryAttribute)))
                {
                    Console.Out.WriteLine("\nEventLogCategoryAttribute found. Extracting categories...\n");

                    // Check the underlying type of the enum
                    //
                    bool is_enum = type.IsSubclassOf(typeof(System.Enum));
                    // Categories must be Int16 because the event log stores the category as a
                    // short, and ApplicationLog unboxes the category to short.
                    if (is_enum && Enum.GetUnderlyingType(type) == typeof(Int16))
                    {
                        // GetNames and GetValues both sort by value, so names[i] and ids[i]
                        // describe the same member.
                        string[] names = Enum.GetNames(type);
                        Int16[] ids = (Int16[])Enum.GetValues(type);

                        string mc_file_content = String.Empty;
                        for (int i = 0; i < ids.Length; i++)
                        {
                            string name = names[i].Replace('_', ' ');

                            Console.Out.WriteLine("Category " + names[i] + " extracted as \"" + name + "\"");

                            mc_file_content +=
                                 "MessageId=0x" + ids[i].ToString("X") + "\n" +
                                 "Language=English\n" +
                                 name + "\n" +
                                 ".\n";
                        }

                        // Delete old mc file
                        //
                        if (File.Exists(mc_file_name))
                            File.Delete(mc_file_name);

                        // Create new mc file (as text file).
                        //
                        FileStream mc_file = File.Create(mc_file_name);
                        // ASCII encoding turns any non-ASCII character in a member name into '?'.
                        Byte[] template = System.Text.Encoding.ASCII.GetBytes(mc_file_content);
                        mc_file.Write(template, 0, template.Length);
                        mc_file.Flush();
                        mc_file.Close();

                        Console.Out.WriteLine("\nMessage file " + mc_file_name + " was sucessfully generated.");

                        // Return true if successfully created the file.
                        //
                        return File.Exists(mc_file_name);
                    }

                    Console.Out.WriteLine("\nType " + type.Name + " is not valid.");
                    Console.Out.WriteLine("Reason: it is not an enum or it is not an Int16 enum.");
                    Console.Out.WriteLine("Looking for another EventLogCategoryAttribute occurence...");
                }
            }

            Console.Out.WriteLine("\nNo valid types found in " + assembly.GetName().Name + "!\n");

            return false;
        }
        #endregion

        #region _CompileMcFile
        /// <summary>
        /// Runs mc.exe on the mc file. If VS80COMNTOOLS is not set, the literal variable text stays
        /// in the path, Start throws, and Main's outer catch reports the error.
        /// </summary>
        static bool _CompileMcFile(string mc_file_name)
        {
            Console.Out.WriteLine("\nPreparing to compile " + mc_file_name + "...");
            // Use mc.exe to compile a log file to .res file
            //
            string mc_exe_path = Environment.ExpandEnvironmentVariables("%VS80COMNTOOLS%") + @"Bin\mc.exe";

            // The mc file's folder is used for the -r and -h outputs. mc names the .rc after the
            // input, so "X.categories.mc" yields the "X.categories.rc" that _CompileRcfile
            // expects.
            string mc_pars_folder = System.IO.Path.GetDirectoryName(mc_file_name);
            // If directory is empty it could be because drive was passed as a parameter.
            if (String.IsNullOrEmpty(mc_pars_folder))
                mc_pars_folder = System.IO.Path.GetPathRoot(mc_file_name);

            string mc_pars = "";
            if (!string.IsNullOrEmpty(mc_pars_folder))
                mc_pars = "-r \"" + mc_pars_folder + "\" -h \"" + mc_pars_folder + "\" ";
            // Each path is quoted so that spaces in it survive on the command line.
            mc_pars += '\"' + mc_file_name + '\"';

            Process mc_process = new Process();
            ProcessStartInfo mc_start_info = new ProcessStartInfo(mc_exe_path, mc_pars);
            mc_start_info.RedirectStandardOutput = true;
            mc_start_info.UseShellExecute = false;
            mc_process.StartInfo = mc_start_info;

            Console.Out.WriteLine("\nCommand line: " + mc_start_info.FileName + " " + mc_start_info.Arguments + "\n");

            // Invoke mc.exe
            //
            mc_process.Start();
            mc_process.WaitForExit();

            Console.Out.WriteLine(mc_process.StandardOutput.ReadToEnd());

            // An exit code of 0 counts as success; anything else stops the chain in Main.
            return mc_process.ExitCode == 0;
        }
        #endregion

        #region _CompileRcfile
        /// <summary>
        /// rc.exe writes the .res next to the .rc with the same base name, so "X.categories.rc"
        /// gives the "X.categories.res" that _LinkResFile reads.
        /// </summary>
        static bool _CompileRcfile(string rc_file_name)
        {
            Console.Out.WriteLine("\nCompiling " + rc_file_name + "...");

            string rc_compile_path = Environment.ExpandEnvironmentVariables("%VS80COMNTOOLS%") + @"Bin\rc.exe";

            Process rc_process = new Process();
            // Quotes the path so that spaces in it survive.
            ProcessStartInfo rc_start_info = new ProcessStartInfo(rc_compile_path, "\"" + rc_file_name + "\"");
            rc_start_info.UseShellExecute = false;
            rc_start_info.RedirectStandardOutput = true;
            rc_process.StartInfo = rc_start_info;

            Console.Out.WriteLine("\nCommand line: " + rc_start_info.FileName + " " + rc_start_info.Arguments + "\n");

            rc_process.Start();
            rc_process.WaitForExit();

            Console.Out.WriteLine(rc_process.StandardOutput.ReadToEnd());
            return rc_process.ExitCode == 0;
        }
        #endregion

        #region _LinkResFile
        /// <summary>
        /// -dll with -noentry builds a DLL that has no entry point and holds only the linked
        /// resources.
        /// </summary>
        static bool _LinkResFile ( string res_file_name, string dll_file_name )
        {
            Console.Out.WriteLine("\nLinking " + res_file_name + " to a resource-only DLL " + dll_file_name + "...");

            // Prepare Visual Studio Environment
            string vs_top_folder = Environment.ExpandEnvironmentVariables("%VS80COMNTOOLS%") + @"..\..\";

            string ms_pdb_src = vs_top_folder + @"Common7\IDE\mspdb80.dll";
            string link_path = vs_top_folder + @"VC\bin\link.exe";
            
            // link.exe needs mspdb80.dll beside it, so a copy is placed there. It is deleted after
            // linking only if this run placed it there.
            bool ms_pdb_copied = !File.Exists ( vs_top_folder + @"VC\bin\mspdb80.dll" );
            if ( ms_pdb_copied )
                File.Copy ( ms_pdb_src, vs_top_folder + @"VC\bin\mspdb80.dll" );

            Process link_process = new Process();
            // The output DLL is named -out:, and the .res is the only input.
            ProcessStartInfo link_start_info = new ProcessStartInfo(link_path, "-dll -noentry -out:\"" + dll_file_name + "\" \"" + res_file_name + "\"");
            link_start_info.UseShellExecute = false;
            link_start_info.RedirectStandardOutput = true;
            link_process.StartInfo = link_start_info;

            Console.Out.WriteLine("\nCommand line: " + link_start_info.FileName + " " + link_start_info.Arguments + "\n");

            link_process.Start();
            link_process.WaitForExit();

            Console.Out.WriteLine(link_process.StandardOutput.ReadToEnd());

            // Delete copied mspdb80.dll.
            if ( ms_pdb_copied )
                File.Delete ( vs_top_folder + @"VC\bin\mspdb80.dll" );

            // The result comes only from link.exe's exit code; the copied mspdb80.dll is already
            // removed.
            return link_process.ExitCode == 0;
        }
        #endregion

        public static void Main(string[] args)
        {
            // "help" and "h" match in any case, but "?" must be exact; no arguments at all also
            // shows usage.
            bool show_usage = (  
                                    (args.Length == 0) || 
                                    (args[0].ToLower() == "help") || 
                                    (args[0] == "?") || 
                                    (args[0].ToLower() == "h")
                                 );

            if (show_usage)
            {
                TextWriter stdout = Console.Out;
                stdout.WriteLine("\n**********************************************************\n");
                stdout.WriteLine("LogUtils.exe generates a message file for an assembly");
                stdout.WriteLine("where a category enumeration is declared. See");
                stdout.WriteLine("EventLogCategoryAttribute class for more details.");
                stdout.WriteLine("LogUtils.exe will also try to generate a resource-only DLL");
                stdout.WriteLine("if VS is installed correctly. However, if LogUtils.exe is");
                stdout.WriteLine("unable to locate necessary files (rc.exe and link.exe) for");
                stdout.WriteLine("resource-only DLL generation, only mc file generation is");
                stdout.WriteLine("guaranteed.\n");
                stdout.WriteLine("Usage:\n");
                stdout.WriteLine("LogUtils.exe [?,help,h] [assembly_name]\n");
                stdout.WriteLine("\t?, help or h  - prints this help");
                stdout.WriteLine("\tassembly_name - the assmebly that contains a category");
                stdout.WriteLine("\t                enumeration\n");
                stdout.WriteLine("For more information on message files see help on mc.exe.");
                stdout.WriteLine("The output file name will be assembly_name.categories.mc. For");
                stdout.WriteLine("example, if the assembly_name is MyAssm.dll, then the generated");
                stdout.WriteLine("file will be MyAssm.dll.categories.mc.");
                stdout.WriteLine("Once a message file has been generated, it must be compiled");
                stdout.WriteLine("with rc.exe tool using -r command line parameter. Please");
                stdout.WriteLine("note, that rc.exe and mc.exe are supplied with VS and could");
                stdout.WriteLine("usually be found at %VS80COMNTOOLS%Bin\\.");
                stdout.WriteLine("The RES file generated with rc.exe should then be linked to a");
                stdout.WriteLine("resource-only DLL. The latter can be achieved by executing");
                stdout.WriteLine("link.exe -dll -noentry -out:categories.dll \nassembly_name.categories.res.\n");
                stdout.WriteLine("Ideally, LogUtuls.exe will go through all steps described above");
                stdout.WriteLine("automatically. In case of failure, the detailed information will");
                stdout.WriteLine("be displayed.");
                stdout.WriteLine("\n**********************************************************\n");
                return;
            }

            // A full path makes every derived file name absolute, so _CompileMcFile always finds a
            // folder for -r and -h.
            string assembly_name = Path.GetFullPath ( args [ 0 ] );
            // Prepare mc file name
            //
            string mc_file_name = assembly_name + ".categories.mc";
            // Prepare rc file name.
            //
            string rc_file_name = assembly_name + ".categories.rc";
            // Prepare res file name
            //
            string res_file_name = assembly_name + ".categories.res";
            // Final library produced with link.exe
            string dll_file_name = assembly_name + ".categories.dll";

            try
            {
                Assembly assembly;
                try
                {
                    // First load the assembly only.
                    //
                    assembly = Assembly.LoadFrom ( assembly_name );
                }
                catch ( FileNotFoundException )
                {
                    Console.Out.WriteLine ( "Could not locate " + assembly_name );
                    throw;
                }

                // Step 1: generate mc file.
                //
                if ( !_GenerateMcFile ( mc_file_name, assembly ) )
                {
                    Console.Out.WriteLine("Error:");
                    Console.Out.WriteLine("The assembly: " + assembly_name + " does not");
                    Console.Out.WriteLine("contain valid enumerations. See EventLogCategoryAttribute");
                    Console.Out.WriteLine("more information.");
                    return;
                }

                // Step 2: compile mc file.
                //
                // Step 3: compile rc file
                //
                // Step 4: link res file
                //
                if (
                        _CompileMcFile(mc_file_name) &&
                        _CompileRcfile(rc_file_name) &&
                        _LinkResFile(res_file_name, dll_file_name)
                   )
                {
                    Console.Out.WriteLine("==========================================");
                    Console.Out.WriteLine("The resource-only DLL " + dll_file_name + " has been successfully generated.\n");
                    Console.Out.WriteLine("Link '" + res_file_name + "' into your assembly and run:\n   InstallUtils.exe /Resource=<my assembly> LogUtils.exe\nto install the Event Log Source.\n\n");
                    Console.Out.WriteLine("Alternately, run:\n   InstallUtils.exe /Resource=" + dll_file_name + " /Source=source_name LogUtils.exe\nto install the Event Log Source.");
                    Console.Out.WriteLine("==========================================");
                }
                else
                {
                    Console.Out.WriteLine("One or more errors have occured during category");
                    Console.Out.WriteLine("resource-only DLL generation.");
                    Console.Out.WriteLine("Run LogUtils.exe for more information.");
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Error:");
                Console.Out.WriteLine(e.ToString());
                Console.Out.WriteLine("Run \"LogUtils.exe help\" for more information.");
            }
        }
    }
}
