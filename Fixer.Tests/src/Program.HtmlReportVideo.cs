/*
 * Tests the HTML recovery report and the video repair pipeline using the shared Test, True, Equal
 * and Throws helpers, with fixtures written under the shared root directory. The HTML tests render
 * one set of report cases three ways: the default privacy-preserving projection, opt-in thumbnail
 * and clip embeds, and Save calls that must fail without disturbing existing files. The video
 * tests first generate a short synthetic clip with ffmpeg and derive every other fixture from it
 * by transcoding, truncating, stripping its index or corrupting bytes. Each video case compares
 * input hashes before and after RepairEngine.Execute to show the source file is left unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Fixer.Core;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        private static void RunHtmlReportTests()
        {
            // All three HTML tests share and mutate this one array, so their order matters: the
            // first writes a message and warning into results[0], and the third appends a frame to
            // its sequence.
            RepairResult[] results = MakeReportCases(Path.Combine(root, "html-source"));
            Test("HTML default projection omits paths names media raw messages and keeps actual candidates timeline", delegate
            {
                // The raw message holds both a private marker and a script tag, so the checks
                // below show the default render drops raw messages rather than merely escaping
                // them.
                results[0].Message = "raw-private-secret<script>alert(1)</script>";
                results[0].Warnings.Add("private-secret");
                // Null options select the default projection, and null tools means no media can be
                // generated.
                string html = HtmlRecoveryReport.Render(results, null, null);
                True(!html.Contains("private-secret"));
                True(!html.Contains("private-photo"));
                True(!html.Contains("private-video"));
                True(!html.Contains("data:image"));
                True(!html.Contains("data:video"));
                // By default the full input path must be absent, not just the file name.
                True(!html.Contains(results[0].InputPath));
                True(html.Contains("试修候选比较"));
                True(html.Contains("检查时间线"));
                True(html.Contains("unknown"));
                True(html.Contains("Content-Security-Policy"));
                // With IncludeFileNames set, the bare file name may appear but its directory must
                // still be withheld, and a title containing markup must come out entity-escaped so
                // no literal script tag survives.
                string escaped = HtmlRecoveryReport.Render(results, new HtmlReportOptions
                {
                    Title = "<script>private title</script>",
                    IncludeFileNames = true
                }, null);
                True(escaped.Contains("&lt;script&gt;private title&lt;/script&gt;"));
                True(!escaped.Contains("<script>"));
                True(escaped.Contains("private-photo.jpg"));
                True(!escaped.Contains(Path.GetDirectoryName(results[0].InputPath)));
            });
            Test("HTML explicit thumbnail and clip embeds are independently generated and original hashes stay stable", delegate
            {
                // Hashes taken before rendering show that building thumbnails and clips reads the
                // originals without altering them.
                string photoHash = Hash(results[0].InputPath);
                string videoHash = Hash(results[1].InputPath);
                HtmlReportOptions options = new HtmlReportOptions { IncludeThumbnails = true, IncludeClips = true };
                // Thumbnails and clips are separate opt-in flags, each yielding its own data URI,
                // PNG for images and MP4 for video, built with the tools from TestTools.
                string html = HtmlRecoveryReport.Render(results, options, TestTools());
                True(html.Contains("data:image/png;base64,"));
                True(html.Contains("data:video/mp4;base64,"));
                True(!html.Contains("private-photo"));
                True(!html.Contains(results[1].InputPath));
                // After Render, options.Scope is expected to hold a scope description containing
                // this term.
                True(options.Scope.Contains("声音"));
                Equal(photoHash, Hash(results[0].InputPath));
                Equal(videoHash, Hash(results[1].InputPath));
            });
            Test("HTML failed replacement cancellation and media overwrite never destroy existing files", delegate
            {
                // The report path is seeded with known text so each failed or cancelled save below
                // can be checked for leaving it intact.
                string reportPath = Path.Combine(root, "report.html");
                File.WriteAllText(reportPath, "previous");
                // Holding the file open with only FileShare.Read blocks writers, so replacing it
                // must raise IOException and leave the old content.
                using (FileStream locked = new FileStream(reportPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    Throws<IOException>(delegate { HtmlRecoveryReport.Save(reportPath, results); });
                Equal("previous", File.ReadAllText(reportPath));
                using (CancellationTokenSource cancel = new CancellationTokenSource())
                {
                    // The token is cancelled before the call, so Save must throw
                    // OperationCanceledException instead of writing.
                    cancel.Cancel();
                    Throws<OperationCanceledException>(delegate { HtmlRecoveryReport.Save(reportPath, results, null, null, cancel.Token); });
                }
                Equal("previous", File.ReadAllText(reportPath));
                // Save must refuse to overwrite any file the results refer to: the input, the
                // output, each existing trial output and, below, a sequence frame.
                Throws<IOException>(delegate { HtmlRecoveryReport.Save(results[0].InputPath, results); });
                Throws<IOException>(delegate { HtmlRecoveryReport.Save(results[0].OutputPath, results); });
                foreach (TrialCandidate trial in results[0].Trials.Where(delegate(TrialCandidate item) { return item.Result != null && File.Exists(item.Result.OutputPath); }))
                    Throws<IOException>(delegate { HtmlRecoveryReport.Save(trial.Result.OutputPath, results); });
                string sensorLayout = Path.Combine(root, "sensor-layout.json");
                File.WriteAllText(sensorLayout, "sensor layout");
                // Listing the file as a frame of results[0].Sequence makes it referenced media, so
                // saving over it must throw and keep its text.
                results[0].Sequence.Frames.Add(new ImageFrameInfo { Path = sensorLayout });
                Throws<IOException>(delegate { HtmlRecoveryReport.Save(sensorLayout, results); });
                Equal("sensor layout", File.ReadAllText(sensorLayout));
                // Render enforces input limits: a 201-character title, a NaN clip start and 101
                // results each raise ArgumentException.
                Throws<ArgumentException>(delegate { HtmlRecoveryReport.Render(results, new HtmlReportOptions { Title = new string('x', 201) }, null); });
                Throws<ArgumentException>(delegate { HtmlRecoveryReport.Render(results, new HtmlReportOptions { ClipStartSeconds = double.NaN }, null); });
                Throws<ArgumentException>(delegate { HtmlRecoveryReport.Render(Enumerable.Repeat(results[0], 101), null, null); });
                // A successful save writes a document that starts with the doctype and leaves no
                // .tmp files in root.
                HtmlRecoveryReport.Save(reportPath, results);
                True(File.ReadAllText(reportPath).StartsWith("<!doctype html>"));
                True(!Directory.GetFiles(root, "*.tmp").Any());
            });
        }


        private static void RunVideoTests()
        {
            // Goes five levels up from the test binary directory to reach the repository root;
            // FIXER_VIDEO_TOOLS, when set, replaces the default tool folder.
            string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            string runtime = Environment.GetEnvironmentVariable("FIXER_VIDEO_TOOLS") ?? Path.Combine(repo, ".runtime", "media-tools");
            ToolSettings tools = new ToolSettings { FfmpegPath = Path.Combine(runtime, "ffmpeg.exe"), FfprobePath = Path.Combine(runtime, "ffprobe.exe"), UntruncPath = Path.Combine(runtime, "untrunc.exe") };
            if (!File.Exists(tools.FfmpegPath) || !File.Exists(tools.UntruncPath))
                throw new IOException("视频测试需要先运行 scripts/准备视频工具.ps1。");
            // Base fixture: testsrc2 at 160x96 and 12 frames per second for 2 seconds, encoded as
            // MPEG-4, gives 12 × 2 = 24 frames, a count later cases depend on.
            string sample = Path.Combine(root,"正常 视频.mp4");
            ProcessResult make=ProcessRunner.Run(tools.FfmpegPath,new[]{"-v","error","-f","lavfi","-i","testsrc2=size=160x96:rate=12","-t","2","-c:v","mpeg4","-q:v","3",sample},30,CancellationToken.None,"","",null,0,null);Equal(0,make.ExitCode);
            // Wraps the shared Request helper so every video request carries the tool paths found
            // above.
            Func<string,RepairRequest> videoRequest=delegate(string file){RepairRequest request=Request(file);request.Tools=tools;return request;};
            Test("MP4 healthy full decode",delegate{RepairResult result=RepairEngine.Execute(videoRequest(sample),null);Equal(RecoveryState.Healthy,result.State);True(result.Verified);});
            // An empty ToolSettings has no tool paths, so even a healthy file must end as Failed
            // and unverified.
            Test("video tool missing reports failure",delegate{RepairRequest request=videoRequest(sample);request.Tools=new ToolSettings();RepairResult result=RepairEngine.Execute(request,null);Equal(RecoveryState.Failed,result.State);True(!result.Verified);});
            // ForceRepair makes the engine write output for a healthy file; that output must
            // decode via CheckVideo and come with a preview file, while the sample hash stays
            // unchanged.
            Test("forced remux retains original and decodable frames",delegate{string original=Hash(sample);RepairRequest request=videoRequest(sample);request.ForceRepair=true;RepairResult result=RepairEngine.Execute(request,null);Equal(RecoveryState.Healthy,result.State);True(result.Verified);Equal(original,Hash(sample));CheckVideo(tools,result.OutputPath);True(File.Exists(result.PreviewPath));});
            // WMV is re-encoded as wmv2 and TS as mpeg2video, while MOV copies the MPEG-4 stream;
            // each container must diagnose as Healthy.
            Test("MOV MPEG-TS and WMV containers diagnose correctly",delegate{foreach(string ext in new[]{".mov",".ts",".wmv"}){string path=Path.Combine(root,"container"+ext);string codec=ext==".wmv"?"wmv2":ext==".ts"?"mpeg2video":"copy";Equal(0,ProcessRunner.Run(tools.FfmpegPath,new[]{"-v","error","-i",sample,"-c:v",codec,path},30,CancellationToken.None,"","",null,0,null).ExitCode);Equal(RecoveryState.Healthy,RepairEngine.Execute(videoRequest(path),null).State);}});
            // A 440 Hz sine is muxed in as AAC over the copied video; ffprobe on the forced-repair
            // output must then report exactly one audio stream.
            Test("audio track survives forced video repair",delegate{string withAudio=Path.Combine(root,"video-audio.mp4");Equal(0,ProcessRunner.Run(tools.FfmpegPath,new[]{"-v","error","-i",sample,"-f","lavfi","-i","sine=frequency=440:sample_rate=44100","-t","2","-c:v","copy","-c:a","aac",withAudio},30,CancellationToken.None,"","",null,0,null).ExitCode);RepairRequest request=videoRequest(withAudio);request.ForceRepair=true;string before=Hash(withAudio);RepairResult result=RepairEngine.Execute(request,null);Equal(RecoveryState.Healthy,result.State);True(result.Verified);Equal(before,Hash(withAudio));CheckVideo(tools,result.OutputPath);ProcessResult probe=ProcessRunner.Run(tools.FfprobePath,new[]{"-v","error","-select_streams","a","-show_entries","stream=codec_type","-of","csv=p=0",result.OutputPath},30,CancellationToken.None,"","",null,0,null);Equal(0,probe.ExitCode);Equal("audio",probe.Output.Trim());});
            Test("MKV and AVI containers diagnose correctly",delegate{foreach(string ext in new[]{".mkv",".avi"}){string path=Path.Combine(root,"container"+ext);Equal(0,ProcessRunner.Run(tools.FfmpegPath,new[]{"-v","error","-i",sample,"-c","copy",path},30,CancellationToken.None,"","",null,0,null).ExitCode);Equal(RecoveryState.Healthy,RepairEngine.Execute(videoRequest(path),null).State);}});
            // For shifts of +0.5 and −0.5 seconds, the before-to-after change in audio-video start
            // difference must equal the shift within 0.05 seconds. Applying the opposite shift to
            // the output must restore the original difference, and the report must include a
            // timing step.
            Test("manual audio shift verifies known positive and negative timestamp changes",delegate{string withAudio=Path.Combine(root,"video-audio.mp4");foreach(double shift in new[]{0.5,-0.5}){string before=Hash(withAudio);RepairRequest request=videoRequest(withAudio);request.AudioOffsetSeconds=shift;RepairResult result=RepairEngine.Execute(request,null);if(!result.Verified)throw new Exception(result.Message);Equal(RecoveryState.Healthy,result.State);True(result.Timing.Applied);Equal(shift,result.Timing.RequestedAudioShiftSeconds);True(Math.Abs(result.Timing.AfterStartDifferenceSeconds.Value-result.Timing.BeforeStartDifferenceSeconds.Value-shift)<=0.05);Equal(before,Hash(withAudio));CheckVideo(tools,result.OutputPath);RecoveryReport report=RecoveryReports.Create(new[]{result});Equal(shift,report.Items[0].Timing.RequestedAudioShiftSeconds);True(report.Items[0].Steps.Any(delegate(RecoveryStep item){return item.Code=="timing";}));RepairRequest reverse=videoRequest(result.OutputPath);reverse.AudioOffsetSeconds=-shift;RepairResult restored=RepairEngine.Execute(reverse,null);True(restored.Verified);True(Math.Abs(restored.Timing.AfterStartDifferenceSeconds.Value-result.Timing.BeforeStartDifferenceSeconds.Value)<=0.05);}});
            // The sample has no audio, so a requested offset must fail with no output and a
            // correction-unavailable finding, while a plain diagnose of the same file stays
            // Healthy with no timing applied.
            Test("missing audio cannot produce a synchronization success",delegate{RepairRequest request=videoRequest(sample);request.AudioOffsetSeconds=0.5;RepairResult result=RepairEngine.Execute(request,null);Equal(RecoveryState.Failed,result.State);True(!result.Verified);Equal("",result.OutputPath);True(result.Diagnosis.Findings.Any(delegate(DiagnosticFinding item){return item.Code=="VIDEO_AUDIO_CORRECTION_UNAVAILABLE";}));request.Operation="diagnose";result=RepairEngine.Execute(request,null);Equal(RecoveryState.Healthy,result.State);True(result.Diagnosis.Findings.Any(delegate(DiagnosticFinding item){return item.Code=="VIDEO_NO_AUDIO_TRACK";}));True(!result.Timing.Applied);});
            // setpts adds 3 seconds to each frame from index 12 on, so 24 frames span at least 2 +
            // 3 = 5 seconds. Continuous rebuild must bring the duration under 2.2 seconds and
            // report Partial, and ffprobe must still count exactly 24 frames; an undefined
            // RepairMode value 99 must then fail.
            Test("known timestamp gap is observed and continuous reconstruction collapses gap without adding frames",delegate{string gap=Path.Combine(root,"timestamp-gap.mkv");Equal(0,ProcessRunner.Run(tools.FfmpegPath,new[]{"-v","error","-i",sample,"-vf","setpts=PTS+3/TB*gte(N\\,12)","-fps_mode","passthrough","-c:v","mpeg4","-q:v","3",gap},30,CancellationToken.None,"","",null,0,null).ExitCode);RepairRequest request=videoRequest(gap);request.Operation="diagnose";RepairResult diagnosed=RepairEngine.Execute(request,null);True(diagnosed.Timing.LongGaps>0);True(diagnosed.DurationSeconds>=5);string before=Hash(gap);request.Operation="repair";request.RebuildContinuousTiming=true;RepairResult result=RepairEngine.Execute(request,null);if(!result.Verified)throw new Exception(result.Message);Equal(RecoveryState.Partial,result.State);True(result.Timing.ContinuousRebuild);True(result.DurationSeconds<2.2);Equal(before,Hash(gap));CheckVideo(tools,result.OutputPath);ProcessResult counted=ProcessRunner.Run(tools.FfprobePath,new[]{"-v","error","-select_streams","v:0","-count_frames","-show_entries","stream=nb_read_frames","-of","csv=p=0",result.OutputPath},30,CancellationToken.None,"","",null,0,null);Equal("24",counted.Output.Trim());request.Mode=(RepairMode)99;Equal(RecoveryState.Failed,RepairEngine.Execute(request,null).State);});
            // NaN, positive infinity and 601 seconds are each rejected as REQUEST_INVALID with an
            // empty output path.
            Test("invalid audio adjustment is rejected before writing",delegate{foreach(double shift in new[]{double.NaN,double.PositiveInfinity,601.0}){RepairRequest request=videoRequest(sample);request.AudioOffsetSeconds=shift;RepairResult result=RepairEngine.Execute(request,null);Equal(RecoveryState.Failed,result.State);Equal("",result.OutputPath);Equal("REQUEST_INVALID",result.Details.ErrorCode);}});
            // faststart moves the MP4 index to the front, so keeping the first three quarters of
            // the bytes leaves the index intact but loses trailing media; the result must be
            // Partial yet verified.
            Test("truncated video exports only verified recovered data",delegate{string fast=Path.Combine(root,"fast.mp4");Equal(0,ProcessRunner.Run(tools.FfmpegPath,new[]{"-v","error","-i",sample,"-c","copy","-movflags","+faststart",fast},30,CancellationToken.None,"","",null,0,null).ExitCode);byte[] all=File.ReadAllBytes(fast);string cut=Path.Combine(root,"truncated.mp4");File.WriteAllBytes(cut,all.Take(all.Length*3/4).ToArray());string before=Hash(cut);RepairResult result=RepairEngine.Execute(videoRequest(cut),null);Equal(RecoveryState.Partial,result.State);True(result.Verified);Equal(before,Hash(cut));CheckVideo(tools,result.OutputPath);});
            // RemoveMoov strips the index box from the sample; the next four tests share this
            // headerless file.
            string headerless=Path.Combine(root,"missing-index.mp4");File.WriteAllBytes(headerless,RemoveMoov(File.ReadAllBytes(sample)));
            Test("missing index asks for a reference",delegate{Equal(RecoveryState.NeedsReference,RepairEngine.Execute(videoRequest(headerless),null).State);});
            Test("reference video reconstructs index and preserves both originals",delegate{string broken=Hash(headerless);string reference=Hash(sample);RepairRequest request=videoRequest(headerless);request.ReferencePath=sample;RepairResult result=RepairEngine.Execute(request,null);Equal(RecoveryState.Partial,result.State);True(result.Verified);Equal(broken,Hash(headerless));Equal(reference,Hash(sample));CheckVideo(tools,result.OutputPath);});
            // Using the broken file as its own reference must never count as success.
            Test("invalid reference never reports success",delegate{RepairRequest request=videoRequest(headerless);request.ReferencePath=headerless;RepairResult result=RepairEngine.Execute(request,null);Equal(RecoveryState.Failed,result.State);True(!result.Verified);});
            Test("missing index MJPEG is recovered without reference in independent verified byte ranges",delegate{
                string mjpeg=Path.Combine(root,"mjpeg.mov");Equal(0,ProcessRunner.Run(tools.FfmpegPath,new[]{"-v","error","-i",sample,"-an","-c:v","mjpeg","-q:v","4",mjpeg},30,CancellationToken.None,"","",null,0,null).ExitCode);
                // 0xFF 0xD8 is the JPEG start-of-image marker; zeroing the second byte of its
                // twelfth occurrence breaks that frame so the 24-frame stream splits.
                byte[] data=RemoveMoov(File.ReadAllBytes(mjpeg));int jpegStarts=0;
                for(int k=0;k+1<data.Length;k++)if(data[k]==0xff&&data[k+1]==0xd8)if(++jpegStarts==12){data[k+1]=0;break;}
                string broken=Path.Combine(root,"mjpeg-index.mov");File.WriteAllBytes(broken,data);string before=Hash(broken);
                // Salvage without a reference is given an explicit frame rate because the stripped
                // index no longer supplies timing.
                RepairRequest request=videoRequest(broken);request.SalvageWithoutReference=true;request.NoReferenceFrameRate=12;RepairResult result=RepairEngine.Execute(request,null);
                if(!result.Verified)throw new Exception(result.Message);
                // Losing one frame leaves 24 − 1 = 23 frames in two segments, and the first
                // segment's byte range must end before the second one starts.
                Equal(RecoveryState.Partial,result.State);Equal(2,result.Segments.Count);Equal(23,result.Segments.Sum(delegate(RecoverySegment segment){return segment.Frames;}));True(result.Segments[0].LastByte<result.Segments[1].FirstByte);Equal(before,Hash(broken));
                foreach(RecoverySegment segment in result.Segments){True(!segment.OriginalTimingKnown);Equal(12,segment.PlaybackFrameRate);CheckVideo(tools,segment.OutputPath);}
                // The serialized report must not contain the root directory or the broken file's
                // name, yet must keep both segments.
                string json=Json.Serialize(RecoveryReports.Create(new[]{result}));True(!json.Contains(root));True(!json.Contains("mjpeg-index"));Equal(2,RecoveryReports.Create(new[]{result}).Items[0].Segments.Count);
            });
            Test("no-reference salvage refuses missing parameters and random payload without fake output",delegate{
                // For the headerless MPEG-4 sample, salvage is expected to find no self-contained
                // frames, still ask for a reference, produce no segments and leave the file
                // unchanged.
                RepairRequest request=videoRequest(headerless);request.SalvageWithoutReference=true;string before=Hash(headerless);RepairResult result=RepairEngine.Execute(request,null);
                Equal(RecoveryState.NeedsReference,result.State);True(!result.Verified);Equal("",result.OutputPath);Equal(0,result.Segments.Count);Equal(before,Hash(headerless));True(result.Diagnosis.Findings.Any(delegate(DiagnosticFinding item){return item.Code=="VIDEO_NO_SELF_CONTAINED_FRAMES";}));
                // A tiny hand-built payload must neither verify nor produce output.
                string random=Path.Combine(root,"random-payload.mp4");File.WriteAllBytes(random,new byte[]{0,0,0,24,109,100,97,116,1,2,3,4,5,6,7,8,0,0,0,0,0,0,0,0});request.InputPath=random;result=RepairEngine.Execute(request,null);True(!result.Verified);Equal("",result.OutputPath);
                // A zero frame rate is rejected, and so is an audio offset combined with
                // no-reference salvage.
                request.NoReferenceFrameRate=0;result=RepairEngine.Execute(request,null);Equal("REQUEST_INVALID",result.Details.ErrorCode);request.NoReferenceFrameRate=12;request.AudioOffsetSeconds=1;Equal("REQUEST_INVALID",RepairEngine.Execute(request,null).Details.ErrorCode);
            });
        }
    }
}
