/*
 * Works as a command-line worker that reads a JSON repair request from a file and writes
 * line-delimited JSON to stdout: one progress line per engine callback, then one result line. Exit
 * codes are 0 for success, 1 for failure and 2 for bad arguments.
 */
using System;
using System.IO;
using System.Text;
using Fixer.Core;

namespace Fixer.Worker
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Encoding without a byte-order mark, so the first JSON line doesn't start with BOM
            // bytes.
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length == 1 && args[0] == "--self-test")
            {
                // Only bitness is measured; the runtime and OS strings are fixed text.
                Console.WriteLine(Json.Serialize(new { ready = true, clr = ".NET Framework 4.8", windows = "Windows 7 SP1", bitness = Environment.Is64BitProcess ? 64 : 32 }));
                return 0;
            }
            if (args.Length != 2 || args[0] != "--request")
            {
                Console.Error.WriteLine("用法：Fixer.Worker.exe --request <请求JSON文件>");
                return 2;
            }
            try
            {
                RepairRequest request = Json.Deserialize<RepairRequest>(File.ReadAllText(args[1], Encoding.UTF8));
                RepairResult result = RepairEngine.Execute(request,
                    progress => Console.WriteLine(Json.Serialize(new { kind = "progress", progress = progress })));
                Console.WriteLine(Json.Serialize(new { kind = "result", result = result }));
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception becomes a Failed result in the same line shape, so a reader still
                // gets a result line.
                Console.WriteLine(Json.Serialize(new { kind = "result", result = new RepairResult { State = RecoveryState.Failed, Message = ex.Message } }));
                return 1;
            }
        }
    }
}
