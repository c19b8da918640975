/*
 * Builds a readiness report for the installed runtime from a series of passed, warning or failed
 * checks. Run reads the .NET release and the processor architecture from the 64-bit registry view
 * and passes them, with the OS version, to Requirements. It then checks, in order, the package
 * checksum list, the worker's self-test, the three external tools and the output folder. Each
 * check appends entries to the shared report, and most failures inside a check become a failed or
 * warning entry instead of an exception; cancellation is not caught and leaves the report
 * unfinished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Fixer.Core
{
    public sealed class EnvironmentCheck
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public string State { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Any state other than passed or warning, including null, is labelled as not passed.
        /// </summary>
        public string StateLabel { get { return State == "passed" ? "通过" : State == "warning" ? "需注意" : "未通过"; } }
    }

    public sealed class EnvironmentReport
    {
        public int SchemaVersion { get; set; } = 1;
        public string ProductVersion { get; set; } = typeof(RepairEngine).Assembly.GetName().Version.ToString(3);
        public string CheckedUtc { get; set; } = DateTime.UtcNow.ToString("o");
        public List<EnvironmentCheck> Checks { get; set; } = new List<EnvironmentCheck>();
        /// <summary>
        /// An empty report is never ready; warnings do not block readiness, only a failed entry
        /// does.
        /// </summary>
        public bool Ready { get { return Checks.Count > 0 && Checks.All(c => c.State != "failed"); } }
    }

    public static class EnvironmentDiagnostics
    {
        private static void Add(EnvironmentReport report, string code, string title, string state, string detail)
        {
            report.Checks.Add(new EnvironmentCheck { Code = code, Title = title, State = state, Detail = detail });
        }

        public static EnvironmentReport Requirements(Version windows, string architecture, int netRelease)
        {
            var report = new EnvironmentReport();
            // A null version fails; 6.1 needs build 7601 or later, so 6.1.7600 fails while
            // 6.1.7601, any 6.2 and any major above 6 pass.
            bool windowsReady = windows != null && (windows.Major > 6 ||
                (windows.Major == 6 && (windows.Minor > 1 || (windows.Minor == 1 && windows.Build >= 7601))));
            Add(report, "OS_MINIMUM", "Windows 版本", windowsReady ? "passed" : "failed",
                windowsReady ? "系统达到 Windows 7 SP1 的最低版本要求；目标机完整验收另行记录。" :
                "需要 Windows 7 SP1 或更新的 Windows。");
            // Architecture must equal AMD64 ignoring case; the empty string left by a failed
            // registry read fails here.
            Add(report, "OS_X64", "系统架构", string.Equals(architecture, "AMD64", StringComparison.OrdinalIgnoreCase) ?
                "passed" : "failed", "当前运行包面向 x64 Windows；其他架构不作为兼容通过。");
            // A release value below 528040 fails, including the 0 used when the registry key is
            // missing.
            Add(report, "NET48", ".NET Framework", netRelease >= 528040 ? "passed" : "failed",
                netRelease >= 528040 ? "检测到 .NET Framework 4.8 或兼容后续版本。" :
                "未检测到 .NET Framework 4.8；请使用微软安装程序完成安装后重试。");
            return report;
        }

        public static EnvironmentReport Run(string applicationDirectory, ToolSettings tools,
            string outputDirectory, System.Threading.CancellationToken token)
        {
            int release = 0;
            string architecture = "";
            try
            {
                // The Registry64 view is opened explicitly so the values come from the 64-bit hive
                // even when this process is 32-bit.
                using (var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var full = machine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                using (var environment = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
                {
                    // A missing key or value falls back to 0 and an empty architecture, which
                    // later produce failed checks rather than exceptions.
                    release = Convert.ToInt32(full?.GetValue("Release") ?? 0);
                    architecture = environment?.GetValue("PROCESSOR_ARCHITECTURE") as string ?? "";
                }
            }
            catch (Exception exception) when (exception is SecurityException || exception is UnauthorizedAccessException ||
                exception is IOException)
            {
                // Missing registry information becomes a normal failed check.
            }

            var report = Requirements(Environment.OSVersion.Version, architecture, release);
            string root = Path.GetFullPath(applicationDirectory);
            tools = tools ?? new ToolSettings();
            CheckManifest(root, report, token);
            token.ThrowIfCancellationRequested();
            CheckWorker(Path.Combine(root, "Fixer.Worker.exe"), report, token);
            CheckTool(tools.FfmpegPath, "FFMPEG", "视频与声音读取组件", false, report, token);
            CheckTool(tools.FfprobePath, "FFPROBE", "媒体结构检查组件", false, report, token);
            // Untrunc is the only optional tool, so its absence yields a warning that leaves the
            // report ready.
            CheckTool(tools.UntruncPath, "UNTRUNC", "正常参考恢复组件", true, report, token);
            CheckOutput(outputDirectory, report, token);
            return report;
        }

        public static void CheckManifest(string root, EnvironmentReport report, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            root = Path.GetFullPath(root);
            // The manifest is optional: without it the package check is only a warning, but once
            // it is present every line must verify or the check fails.
            string manifest = Path.Combine(root, "SHA256SUMS.txt");
            if (!File.Exists(manifest))
            {
                Add(report, "PACKAGE_HASHES", "运行包完整性", "warning", "未找到文件校验清单；可检查组件启动，但不能确认运行包内容一致。" );
                return;
            }
            try
            {
                // Files over 2 MB and more than 5000 entries are rejected; each line must be 64
                // hex digits, two spaces and a path, so a blank line also fails the whole check.
                if (new FileInfo(manifest).Length > 2L * 1024 * 1024)
                {
                    throw new InvalidDataException();
                }
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int count = 0;
                foreach (string line in File.ReadLines(manifest, Encoding.UTF8))
                {
                    token.ThrowIfCancellationRequested();
                    var parsed = Regex.Match(line, "^([a-fA-F0-9]{64})  (.+)$");
                    if (!parsed.Success || ++count > 5000)
                    {
                        throw new InvalidDataException();
                    }
                    // Paths are normalized to backslashes and rejected if rooted, if they contain
                    // a colon, if they have empty, dot or trailing-space-or-dot segments, or if
                    // they repeat an earlier path ignoring case.
                    string relative = parsed.Groups[2].Value.Replace('/', '\\');
                    if (Path.IsPathRooted(relative) || relative.Contains(':') ||
                        relative.Split('\\').Any(p => p.Length == 0 || p == "." || p == ".." || p.TrimEnd(' ', '.') != p) ||
                        !names.Add(relative))
                    {
                        throw new InvalidDataException();
                    }
                    string file = Path.GetFullPath(Path.Combine(root, relative));
                    if (!FolderScan.Within(file, root))
                    {
                        throw new InvalidDataException();
                    }
                    // Walks from the file up through each parent until reaching the root and fails
                    // on any reparse point; a missing file makes GetAttributes throw, which also
                    // ends as a failed check.
                    for (string cursor = file; !string.Equals(cursor?.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                        cursor = Path.GetDirectoryName(cursor))
                    {
                        if (string.IsNullOrEmpty(cursor) || (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                        {
                            throw new InvalidDataException();
                        }
                    }
                    var entry = FileIntegrity.Hash(file, token);
                    if (!entry.Sha256.Equals(parsed.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException();
                    }
                }
                // A manifest with no lines cannot pass.
                if (count == 0) throw new InvalidDataException();
                Add(report, "PACKAGE_HASHES", "运行包完整性", "passed",
                    count + " 个清单文件的 SHA256 一致；此清单不代替发行者数字签名。" );
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException ||
                exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException)
            {
                // Every listed exception type collapses into one failed entry; cancellation is not
                // among them and propagates.
                Add(report, "PACKAGE_HASHES", "运行包完整性", "failed", "运行文件缺失、改变或校验清单无效，请重新安装或解压完整运行包。" );
            }
        }

        /// <summary>
        /// The lowercase properties are filled from the worker's self-test output; readiness needs
        /// ready to be true and bitness to be 64.
        /// </summary>
        private sealed class WorkerState
        {
            public bool ready { get; set; }
            public int bitness { get; set; }
        }

        private static void CheckWorker(string file, EnvironmentReport report, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            bool ready = false;
            try
            {
                var result = ProcessRunner.Run(file, new[] { "--self-test" }, 8, token, "", "", null, 0, null);
                // Cancellation reported by the runner is rethrown so that it is not recorded as a
                // failed worker check.
                if (result.Cancelled) throw new OperationCanceledException(token);
                if (result.ExitCode == 0 && !result.TimedOut)
                {
                    var state = Json.Deserialize<WorkerState>(result.Output);
                    // A null parse result, ready set to false, or any bitness other than 64 leaves
                    // the worker failed.
                    ready = state != null && state.ready && state.bitness == 64;
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException ||
                exception is ArgumentException || exception is InvalidOperationException || exception is System.ComponentModel.Win32Exception)
            {
                ready = false;
            }
            Add(report, "WORKER", "隔离修复工作程序", ready ? "passed" : "failed",
                ready ? "64位工作程序已实际启动并完成自检。" : "工作程序无法完成自检，请检查完整运行包及系统组件。");
        }

        private static void CheckTool(string file, string code, string title, bool optional,
            EnvironmentReport report, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            bool ready = false;
            try
            {
                // Untrunc is asked for -V and the others for -version; the output and error
                // streams are joined before matching.
                var result = ProcessRunner.Run(file, new[] { code == "UNTRUNC" ? "-V" : "-version" },
                    8, token, "", "", null, 0, null);
                if (result.Cancelled) throw new OperationCanceledException(token);
                string text = result.Output + "\n" + result.Error;
                // For FFmpeg and FFprobe, a line must start with the lowercased code followed by
                // "version" and a digit; untrunc is matched more loosely.
                ready = !result.TimedOut && result.ExitCode == 0 &&
                    Regex.IsMatch(text, code == "UNTRUNC" ? "(?i)untrunc|version 'v[0-9]" : "(?m)^" + code.ToLowerInvariant() + " version [0-9]");
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException ||
                exception is ArgumentException || exception is InvalidOperationException || exception is System.ComponentModel.Win32Exception)
            {
                ready = false;
            }
            // Failure of an optional tool is downgraded to a warning; a required one fails.
            Add(report, code, title, ready ? "passed" : optional ? "warning" : "failed",
                ready ? "组件已实际启动并返回版本信息。" : optional ? "参考恢复组件不可用，依赖正常参考的视频恢复暂不可用。" : "组件缺失或无法启动，请检查工具设置及完整运行包。" );
        }

        private static void CheckOutput(string directory, EnvironmentReport report, System.Threading.CancellationToken token)
        {
            string probe = null;
            bool created = false;
            try
            {
                token.ThrowIfCancellationRequested();
                directory = Path.GetFullPath(directory);
                // Remembers whether the folder was created here, so cleanup removes only a folder
                // that this check made.
                created = !Directory.Exists(directory);
                Directory.CreateDirectory(directory);
                // A unique probe name opened with CreateNew avoids overwriting an existing file;
                // one byte is written and flushed to disk to prove real write access.
                probe = Path.Combine(directory, ".fixer-check-" + Guid.NewGuid().ToString("N"));
                using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.WriteByte(0);
                    stream.Flush(true);
                }
                // Space is checked only after the write succeeds, and 64 MB is a floor rather than
                // an estimate for any repair.
                SafeFiles.RequireSpace(directory, 64L * 1024 * 1024);
                Add(report, "OUTPUT", "结果目录", "passed", "目录可写且可用空间超过64MB；实际修复仍按文件大小重新估算空间。");
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException ||
                exception is ArgumentException || exception is NotSupportedException)
            {
                Add(report, "OUTPUT", "结果目录", "failed", "目录不可写、路径无效或可用空间不足，请更换结果目录。");
            }
            finally
            {
                try
                {
                    if (probe != null && File.Exists(probe)) File.Delete(probe);
                    // The non-recursive delete removes a created folder only when it is empty;
                    // cleanup errors are swallowed so they never replace the recorded result.
                    if (created && Directory.Exists(directory)) Directory.Delete(directory, false);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
