/*
 * Parses the command line and either starts a service, prints usage, or compiles the listed files,
 * directly or alongside a compiler server. Recognized flags are removed from a working copy of the
 * arguments as they are read, so any tokens left afterwards are treated as file names or wildcard
 * patterns. The collected options are copied onto a Compiler before Compile is called, and an
 * optional key wait ends the run.
 */
namespace almedor.SkinBuilder
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using ServiceLib;

    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var list = new List<string>(args);
            var waitForKey = false;
            // With no arguments a Service is started and Main returns at once, skipping option
            // parsing and the key wait.
            if (list.Count == 0)
            {
                var svc = new Service();
                svc.Start();
                return;
            }

            if (list.Count == 1)
            {
                // Help is recognized only as the sole argument, trimmed and lowercased, so " HELP
                // " matches; alongside other tokens it falls through and becomes a file name.
                if (new[] { "help", "?", "/?", "-?" }.Any(s => s == list[0].Trim().ToLower()))
                {
                    Console.WriteLine("XAML Skin Builder by Alex Sample & Sample Software v2.4");
                    Console.WriteLine("Creates snapshots of XAML elements\n\r\n\r");
                    Console.Error.WriteLine("skinbuilder [-w] [-s [running time]] [-r] [-v] [-l librarypath] [-p projectpath] configFile");
                    Console.Error.WriteLine("  -w options: Wait for key at end.");
                    Console.Error.WriteLine("  -s option: run as server.");
                    Console.Error.WriteLine("  -r option: rebuild all files.");
                    Console.Error.WriteLine("  -l option: The path to a library folder. All dll's in this folder will be loaded, and classes therein can be referenced.");
                    Console.Error.WriteLine("  -p option: The path to the project.");
                    Console.Error.WriteLine("  -v option: Create logfiles.");
                    return;
                }
            }

            // Remove drops only the first occurrence of a flag, so a repeated flag stays in the
            // list and is later taken as a file name.
            if (list.Contains("-w"))
            {
                list.Remove("-w");
                waitForKey = true;
            }

            var asServer = false;
            var inThread = false;
            var time = TimeSpan.Zero;

            if (list.Contains("-s"))
            {
                var pos = list.IndexOf("-s");
                asServer = true;
                list.RemoveAt(pos);
                // The token after -s is consumed only if it parses as a TimeSpan, e.g. "00:10:00";
                // otherwise it stays and is read as a file. The Count check covers -s being last.
                if (pos < list.Count && TimeSpan.TryParse(list[pos], out time))
                {
                    list.RemoveAt(pos);
                }

                // -t and -d are looked for only when -s was given, and -d is removed with no other
                // effect; without -s both remain and count as files.
                if (list.Contains("-t"))
                {
                    inThread = true;
                    list.Remove("-t");
                }

                if (list.Contains("-d"))
                {
                    list.Remove("-d");
                }
            }

            var rebuildAll = false;
            if (list.Contains("-r"))
            {
                rebuildAll = true;
                list.Remove("-r");
            }

            var log = false;
            if (list.Contains("-v"))
            {
                log = true;
                list.Remove("-v");
            }
            var libraryPath = string.Empty;
            if (list.Contains("-l") && list.IndexOf("-l") + 1 < list.Count)
            {
                var pos = list.IndexOf("-l");
                // -l must be followed by a path. Both tokens are removed together; a last -l ends up as a file name.
                libraryPath = list[pos + 1];
                list.RemoveRange(pos, 2);
            }

			var projectPath = string.Empty;
            if (list.Contains("-p") && list.IndexOf("-p") + 1 < list.Count)
			{
				var pos = list.IndexOf("-p");
				// -p must be followed by a path. Both tokens are removed together; a last -p ends up as a file name.
				projectPath = list[pos + 1];
				list.RemoveRange(pos, 2);
			}

            var files = new List<string>();
            foreach (var s in list)
            {
                if (s.Contains("*"))
                {
                    var dir = System.IO.Path.GetDirectoryName(s);
                    var pattern = System.IO.Path.GetFileName(s);

                    // A wildcard in the directory part is not expanded, so such a token adds no
                    // files at all.
                    if (!dir.Contains("*"))
                    {
                        files.AddRange(System.IO.Directory.GetFiles(dir == string.Empty ? "." : dir, pattern));
                    }
                }
                else
                {
                    files.Add(s);
                }
            }
            
            if (asServer)
            {
                var server = new CompilerServer();
                // A zero time, meaning none was parsed, leaves the server's own RunTime unchanged.
                if (time.Ticks != 0)
                {
                    server.RunTime = time;
                }

                if (inThread)
                {
                    // With -t the compile runs on a pool thread, with UseService set and after a
                    // 20 ms pause, while the server starts on this thread; without -t server mode
                    // compiles nothing here.
                    ThreadPool.QueueUserWorkItem(
                        (state) =>
                        {
                            Thread.Sleep(20);
                            var pc = new Compiler();
                            pc.LibraryPath = libraryPath;
							pc.ProjectPath = projectPath;
                            pc.RebuildAll = rebuildAll;
                            if (log)
                            {
                                pc.Loggers.Add(new FileLogger());
                            }

                            pc.UseService = true;
                            pc.Compile(files);
                        });
                }

                server.Start();
            }
            else
            {
                // Outside server mode the compile runs synchronously on this thread, leaving
                // UseService unset.
                var compiler = new Compiler();
                compiler.LibraryPath = libraryPath;
				compiler.ProjectPath = projectPath;
                compiler.RebuildAll = rebuildAll;
                if (log)
                {
                    compiler.Loggers.Add(new FileLogger());
                }

                compiler.Compile(files);
            }

            // Reached only after a compile or server run, since the no-argument and help paths
            // return earlier.
            if (waitForKey)
            {
                Console.WriteLine("Press any key...");
                Console.ReadKey();
            }
        }
    }
}
