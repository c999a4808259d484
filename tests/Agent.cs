using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using telvoNia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telvoNia.Tests
{
    /// <summary>
    /// The agent's side of the tests: its configuration, written before anything reads INIFile,
    /// and the lines that the native stand-in writes to lorviVan.log.
    /// </summary>
    static class Agent
    {
        public const int MethodStackDepth = 3;
        public const int DbStackDepth = 2;
        const string Log = "lorviVan.log";

        [ModuleInitializer]
        internal static void WriteConfiguration()
        {
            string root = Path.Combine(Path.GetTempPath(), "telvoNia-agent") + "/";
            Directory.CreateDirectory(root + "agent/config");
            File.WriteAllText(root + "agent/config/selraBexServer.ini",
                "METHOD_STACK_DEPTH=" + MethodStackDepth + "\nDB_STACK_DEPTH=" + DbStackDepth + "\n");
            File.WriteAllText(root + "agent/config/selraBexBTM.ini", "[Tests_DC]\nkey=1\n[Tests_RUMSite]\nkey=1\n");
            Environment.SetEnvironmentVariable("CORECLR_PROFILER_PATH", root + "lib/NetCoreBTM/Ubuntu/lorviVan.so");
        }

        /// <summary>Where the log ends now; Since reads what is written after it.</summary>
        public static long Mark() => File.Exists(Log) ? new FileInfo(Log).Length : 0;

        /// <summary>The calls logged since the mark, each split into its name and arguments.</summary>
        public static string[][] Since(long mark)
        {
            using var f = new FileStream(Log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            f.Seek(mark, SeekOrigin.Begin);
            return new StreamReader(f).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t')).ToArray();
        }

        public static string[][] Calls(this string[][] lines, string name) => lines.Where(l => l[0] == name).ToArray();

        public static DefaultHttpContext Request(string path = "/home")
        {
            var c = new DefaultHttpContext();
            c.Request.Scheme = "http";
            c.Request.Host = new HostString("shop:8080");
            c.Request.Path = path;
            c.Request.Method = "GET";
            c.Response.Body = new MemoryStream();
            return c;
        }

        /// <summary>Starts the request (a plain one by default) as the profiler does, which starts
        /// or joins a trace on this thread.</summary>
        public static DefaultHttpContext Begin(DefaultHttpContext c = null)
        {
            c ??= Request();
            DotNetCoreProfiler.CMpr(c, 1);
            return c;
        }

        /// <summary>Ends the request's transaction, as the profiler does when it ends.</summary>
        public static void End(HttpContext c) => DotNetCoreProfiler.CMpr(c, 0);

        /// <summary>Runs the hooks inside a request's trace and returns the calls they logged.</summary>
        public static string[][] Traced(Action hooks)
        {
            long mark = Mark();
            var c = Begin();
            hooks();
            End(c);
            return Since(mark);
        }

        /// <summary>The GUID of the trace that the last Npr line in these lines reported.</summary>
        public static string Guid(string[][] lines) => lines.Calls("Npr").Last()[5];
    }
}
