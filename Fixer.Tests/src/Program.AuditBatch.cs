/*
 * Regression tests for folder scanning, watch-mode monitoring, request validation, photo metadata
 * handling and batch queue persistence. Each case builds its own synthetic input under root and
 * checks results with Equal, True and Throws. Audit cases go through a wrapper that logs and
 * collects failures, so every case runs and one AggregateException is thrown at the end. Small
 * writers build a damaged WAV, TIFF directory entries and JPEG marker segments. AuditLateMetadata
 * splices late metadata into a JPEG, then strips it both directly and through RepairEngine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO; using System.IO.Compression;
using Fixer.Core;
using System.Linq;
using System.Text;
using System.Threading; using System.Threading.Tasks;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        private static void RunAuditTests()
        {
            var failures = new List<Exception>();
            // A throw from Test is written to standard error and kept under the case name, so
            // later cases still run.
            Action<string,Action> safe=(name,action)=>{try{Test(name,action);}catch(Exception error){Console.Error.WriteLine("FAIL "+name+": "+error.Message);failures.Add(new Exception(name,error));}};
            // The files hold only placeholder text, yet all twelve must be listed, so the scan
            // goes by extension.
            safe("scan includes every supported audio and raw video extension",()=>{
                string directory=Path.Combine(root,"audit-audio-scan");Directory.CreateDirectory(directory);
                var extensions=new[]{".wav",".mp3",".aac",".m4a",".flac",".ogg",".wma",".aif",".aiff",".mka",".264",".265"};
                foreach(var extension in extensions)File.WriteAllText(Path.Combine(directory,"input"+extension),"synthetic");
                Equal(extensions.Length,FolderScan.List(directory,CancellationToken.None,null,true,10000).Files.Count);
            });
            safe("busy watch files do not starve later stable files",()=>{
                string directory=Path.Combine(root,"audit-watch-busy");Directory.CreateDirectory(directory);
                // Of the 34 files, the first 32 listed are held open below, leaving exactly two
                // the monitor can find stable.
                for(int i=0;i<34;i++)File.WriteAllText(Path.Combine(directory,i.ToString("D2")+".jpg"),"synthetic");
                var files=FolderScan.List(directory,CancellationToken.None,null,true,10000).Files;
                var locks=new List<FileStream>();var checkedFiles=new List<string>();
                using(var cancel=new CancellationTokenSource(5000)){
                    try{foreach(var path in files.Take(32))locks.Add(new FileStream(path,FileMode.Open,FileAccess.Write,FileShare.ReadWrite));
                        var configuration=new WatchConfiguration{Directory=directory,OutputDirectory=Path.Combine(root,"audit-watch-out"),StableSeconds=1,IntervalSeconds=1};
                        // The result callback cancels after the second check, and the 5-second
                        // token is a backstop. The cancellation that ends Run is swallowed so the
                        // counts can still be checked.
                        try{FolderHealthMonitor.Run(configuration,null,file=>{checkedFiles.Add(file);return Task.FromResult(new RepairResult());},(file,result)=>{if(checkedFiles.Count==2)cancel.Cancel();},cancel.Token).GetAwaiter().GetResult();}catch(OperationCanceledException){}
                        // Exactly two checks, both on the unlocked files, show that the 32 busy
                        // files ahead of them in the listing did not block them.
                        Equal(2,checkedFiles.Count);True(checkedFiles.All(file=>files.Skip(32).Contains(file)));
                    }finally{foreach(var file in locks)file.Dispose();}
                }
            });
            safe("watch keeps stable input protected throughout diagnosis",()=>{
                string source=Path.Combine(root,"audit-watch-read-lock");Directory.CreateDirectory(source);string video=Path.Combine(source,"stable.jpg");File.WriteAllText(video,"synthetic");
                bool checkedFile=false;
                using(var cancel=new CancellationTokenSource(5000)){
                    var configuration=new WatchConfiguration{Directory=source,OutputDirectory=Path.Combine(root,"audit-watch-lock-out"),StableSeconds=1,IntervalSeconds=1};
                    // During diagnosis a writer must get an IOException, so the monitor keeps the
                    // input protected. The 30 ms delay shows the protection lasts past the
                    // callback's first await.
                    try{FolderHealthMonitor.Run(configuration,null,async path=>{await Task.Delay(30);Throws<IOException>(()=>{using(File.Open(path,FileMode.Open,FileAccess.Write,FileShare.ReadWrite)){}});
                        checkedFile=true;return new RepairResult();},(path,result)=>cancel.Cancel(),cancel.Token).GetAwaiter().GetResult();}catch(OperationCanceledException){}True(checkedFile);
                }
                // An exclusive open after Run returns succeeds only if the monitor released the
                // file.
                using(File.Open(video,FileMode.Open,FileAccess.Write,FileShare.None)){}
            });
            safe("invalid operation and configuration never fall back to repair",()=>{
                string input=AuditBrokenWav("invalid-request.wav"),output=Path.Combine(root,"audit-invalid-out");
                // A null, empty or misspelled operation must each fail with REQUEST_INVALID and no
                // output path, instead of being run as a repair.
                foreach(var operation in new[]{(string)null,"","repaiir"}){var result=RepairEngine.Execute(new RepairRequest{InputPath=input,OutputDirectory=output,Tools=TestTools(),Operation=operation},null);
                    Equal(RecoveryState.Failed,result.State);Equal("REQUEST_INVALID",result.Details.ErrorCode);Equal(String.Empty,result.OutputPath);}
                Equal("REQUEST_INVALID",RepairEngine.Execute(new RepairRequest{InputPath=input,OutputDirectory=output,Tools=TestTools(),Mode=(RepairMode)99},null).Details.ErrorCode);
                // Without tools the request must fail before anything is written; not even the
                // output directory may be created.
                var missing=RepairEngine.Execute(new RepairRequest{InputPath=input,OutputDirectory=output,Tools=null},null);
                Equal(RecoveryState.Failed,missing.State);Equal(String.Empty,missing.OutputPath);True(!Directory.Exists(output));
            });
            safe("RAW preview on damaged audio cannot invoke audio repair",()=>{
                // The hash taken first proves the unsupported RAW preview left the damaged WAV
                // untouched.
                string input=AuditBrokenWav("raw-request.wav");string original=Hash(input);string output=Path.Combine(root,"audit-raw-out");
                var result=RepairEngine.Execute(new RepairRequest{InputPath=input,OutputDirectory=output,Operation="raw-preview",Tools=TestTools()},null);
                Equal(RecoveryState.Unsupported,result.State);Equal(String.Empty,result.OutputPath);True(!result.Verified);Equal(original,Hash(input));
                True(!Directory.Exists(output));
            });
            safe("unsupported metadata returns a structured result",()=>{
                string input=Path.Combine(root,"audit-metadata.bmp");using(Bitmap probe=new Bitmap(8,8))probe.Save(input,ImageFormat.Bmp);
                var result=RepairEngine.Execute(new RepairRequest{InputPath=input,OutputDirectory=root,Operation="metadata-info"},null);
                Equal(RecoveryState.Unsupported,result.State);Equal("FORMAT_UNSUPPORTED",result.Details.ErrorCode);Equal(String.Empty,result.OutputPath);
            });
            foreach(var progressive in new[]{false,true})safe("location removal covers all JPEG scans and trailer "+(progressive?"progressive":"baseline"),()=>AuditLateMetadata(progressive));
            safe("date organization uses main photo metadata instead of thumbnail metadata",()=>{
                byte[] embeddedTiff;using(var image=new MemoryStream()){using(var writer=new BinaryWriter(image)){
                    // Little-endian TIFF ("II", 42) with its first directory at 8. Its one entry
                    // is a LONG 0x8769 pointer to a sub-directory at 26, whose 20-byte ASCII date
                    // points to 92. The next-directory field 44 links a second directory.
                    writer.Write(new byte[]{73,73,42,0});writer.Write(8u);writer.Write((ushort)1);AuditTiffTag(writer,0x8769,4,1,26);writer.Write(44u);writer.Write((ushort)1);AuditTiffTag(writer,0x9003,2,20,92);writer.Write(0u);
                    // The second directory has orientation 6 and its own pointer to 74, whose date
                    // points to 112. Offsets add up: 8+2+12+4=26, 26+2+12+4=44, 44+2+24+4=74,
                    // 74+2+12+4=92.
                    writer.Write((ushort)2);AuditTiffTag(writer,0x0112,3,1,6);AuditTiffTag(writer,0x8769,4,1,74);writer.Write(0u);writer.Write((ushort)1);AuditTiffTag(writer,0x9003,2,20,112);writer.Write(0u);
                    writer.Write(Encoding.ASCII.GetBytes("2024:05:06 12:13:14\0"));writer.Write(Encoding.ASCII.GetBytes("1999:01:02 03:04:05\0"));embeddedTiff=image.ToArray();
                }}
                // Only the first directory's values may be read: the 2024 date and orientation 1,
                // not the linked directory's 6 or 1999 date.
                var primary=PhotoMetadata.Read(embeddedTiff);Equal("2024:05:06 12:13:14",primary.Captured);Equal(1,primary.Orientation);
                byte[] fullImage;using(Bitmap comparable=new Bitmap(16,12))using(MemoryStream image=new MemoryStream()){comparable.Save(image,ImageFormat.Jpeg);fullImage=image.ToArray();}
                byte[] baseTiff=EmbeddedJpeg(embeddedTiff);
                // Drops the wrapper's last two bytes and the GDI+ JPEG's leading start-of-image
                // marker, joining the two into one stream.
                byte[] fixture=baseTiff.Take(baseTiff.Length-2).Concat(fullImage.Skip(2)).ToArray();
                string path=Path.Combine(root,"audit-primary-date.jpg");File.WriteAllBytes(path,fixture);string before=Hash(path);
                var result=RepairEngine.Execute(new RepairRequest{InputPath=path,OutputDirectory=Path.Combine(root,"audit-primary-date-out"),Operation="metadata-organize",Tools=TestTools()},null);
                // The output's parent folder must carry the first directory's date in dashed form,
                // and the input must stay unchanged.
                True(result.Verified);Equal("2024-05-06",Path.GetFileName(Path.GetDirectoryName(result.OutputPath)));Equal(before,Hash(path));
            });
            if(failures.Count>0)throw new AggregateException("代码检查回归未通过。",failures);
        }
        /// <summary>
        /// One 12-byte directory entry: tag, type, count, then a 4-byte value or offset, all
        /// little-endian to match the II header.
        /// </summary>
        private static void AuditTiffTag(System.IO.BinaryWriter writer,ushort id,ushort type,uint count,uint value){writer.Write(id);writer.Write(type);writer.Write(count);writer.Write(value);}
        private static string AuditBrokenWav(string name)
        {
            string path=Path.Combine(root,name);
            // Mono 16-bit PCM at 16000 Hz (byte rate 32000, block align 2) with 3200 data bytes,
            // which is 1600 sine samples of amplitude 1000. The RIFF size field is written as 0,
            // so the header disagrees with the real length.
            using(var stream=File.Create(path))using(var writer=new BinaryWriter(stream)){writer.Write(Encoding.ASCII.GetBytes("RIFF"));writer.Write(0u);writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));writer.Write(16u);writer.Write((ushort)1);writer.Write((ushort)1);writer.Write(16000u);writer.Write(32000u);writer.Write((ushort)2);writer.Write((ushort)16);writer.Write(Encoding.ASCII.GetBytes("data"));writer.Write(3200u);for(int i=0;i<1600;i++)writer.Write((short)(1000*Math.Sin(i*0.1)));}
            return path;
        }
        /// <summary>
        /// The big-endian length covers itself and the payload but not the marker; an 18-byte
        /// payload gives 20, written as 0x00 0x14.
        /// </summary>
        private static byte[] AuditSegment(byte marker,byte[] payload){int length=payload.Length+2;return new byte[]{255,marker,(byte)(length>>8),(byte)(length&255)}.Concat(payload).ToArray();}
        private static void AuditLateMetadata(bool progressive)
        {
            // offset skips the first start-of-scan marker (0xDA) and its header, landing on the
            // entropy-coded data.
            byte[] baseline=progressive?ProgressiveFixture():MetadataJpeg();int scan=FindJpegMarker(baseline,218);int offset=scan+2+((baseline[scan+2]<<8)|baseline[scan+3]);
            // A 0xFF followed by 0x00 (a stuffed byte) or by restart markers 0xD0 to 0xD7 is still
            // data. Any other marker ends the walk, leaving offset on the first marker after the
            // first scan.
            while(offset+1<baseline.Length){if(baseline[offset]!=255){offset++;continue;}if(baseline[offset+1]!=0&&(baseline[offset+1]<208||baseline[offset+1]>215))break;offset+=2;}
            // Adding 2 for the marker bytes makes firstLength span the template's whole APP1
            // segment.
            byte[] template=MetadataJpeg();int app1=FindJpegMarker(template,225);int firstLength=2+((template[app1+2]<<8)|template[app1+3]);
            // After the copied APP1 come an XMP APP1, an APP13 and a comment segment, each
            // carrying the sentinel that must vanish.
            byte[] tail=template.Skip(app1).Take(firstLength)
                .Concat(AuditSegment(225,Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/\0GPS_AUDIT_SENTINEL")))
                .Concat(AuditSegment(237,Encoding.ASCII.GetBytes("GPS_AUDIT_SENTINEL")))
                .Concat(AuditSegment(0xFE,Encoding.ASCII.GetBytes("GPS_AUDIT_SENTINEL"))).ToArray();
            // Placed after the first scan, these segments can only be removed by a stripper that
            // looks past the header segments.
            byte[] withPhotoshop=baseline.Take(offset).Concat(tail).Concat(baseline.Skip(offset)).ToArray();
            byte[] stripped=PhotoMetadata.Apply(withPhotoshop,withPhotoshop,true);
            True(!Encoding.ASCII.GetString(stripped).Contains("GPS_AUDIT_SENTINEL"));
            // Sentinel bytes appended after the image check that trailing data is removed too.
            byte[] trailered=withPhotoshop.Concat(Encoding.ASCII.GetBytes("GPS_AUDIT_SENTINEL")).ToArray();
            True(!Encoding.ASCII.GetString(PhotoMetadata.Apply(trailered,trailered,true)).Contains("GPS_AUDIT_SENTINEL"));
            // Every decoded pixel must match the unmodified fixture, so stripping changed only
            // metadata.
            using(var oldImage=new System.Drawing.Bitmap(new MemoryStream(baseline))) using(var newImage=new System.Drawing.Bitmap(new MemoryStream(stripped))){for(int y=0;y<oldImage.Height;y++)for(int x=0;x<oldImage.Width;x++)Equal(oldImage.GetPixel(x,y),newImage.GetPixel(x,y));}
            string input=Path.Combine(root,"audit-location-"+progressive+".jpg");File.WriteAllBytes(input,withPhotoshop);string source=Hash(input);
            var result=RepairEngine.Execute(new RepairRequest{InputPath=input,OutputDirectory=Path.Combine(root,"audit-location-out"),Operation="metadata-strip",Tools=TestTools()},null);
            if(!result.Verified)throw new Exception(result.Message);Equal("metadata-strip",result.Details.Operation);
            Equal("metadata-strip",RecoveryReports.Create(new[]{result}).Items[0].Operation);True(!PhotoMetadata.Read(File.ReadAllBytes(result.OutputPath)).HasGps);
            Equal(source,Hash(input));
            byte[] published=File.ReadAllBytes(result.OutputPath);True(!Encoding.ASCII.GetString(published).Contains("GPS_AUDIT_SENTINEL"));
            // Exactly one 0xFF 0xE1 pair may remain in the output, so the inserted late APP1
            // copies are gone.
            Equal(1,Enumerable.Range(0,published.Length-1).Count(i=>published[i]==255&&published[i+1]==225));
        }
        private static void RunBatchTests()
        {
            Test("batch priority and concurrency survive restart without rerunning completed files",()=>{
                string file=Path.Combine(root,"batch-queue.json");var completed=new QueueEntry{InputPath=Path.Combine(root,"a.jpg")};
                // The first entry finishes as verified; the second starts but never finishes, like
                // work cut off by a restart.
                completed.Begin("repair");completed.Finish(new RepairResult{Verified=true,State=RecoveryState.RecoveredReadable});
                var pending=new QueueEntry{InputPath=Path.Combine(root,"b.jpg"),Priority=2};pending.Begin("repair");
                QueuePersistence.Save(file,new QueueSnapshot{Concurrency=2,Items={completed,pending}});bool corrupt;var restored=QueuePersistence.Load(file,out corrupt);
                // The unfinished entry must come back Paused, with its priority and the snapshot's
                // concurrency intact.
                Equal(2,restored.Concurrency);Equal(2,restored.Items[1].Priority);Equal(QueueStage.Paused,restored.Items[1].Stage);
                True(!restored.Items[0].ShouldRun("repair",false));Equal(pending.InputPath,BatchMetrics.Order(restored.Items).First().InputPath);
                // A file without a Concurrency field loads with concurrency 1.
                File.WriteAllText(file,"{\"Version\":1,\"Items\":[]}");Equal(1,QueuePersistence.Load(file,out corrupt).Concurrency);
            });
            Test("batch speed and ETA require actual completed input and adequate samples",()=>{
                // With zero or one completed item there are too few samples, so no remaining time
                // is given.
                True(!BatchMetrics.Estimate(0,1000,1000,10).RemainingSeconds.HasValue);
                True(!BatchMetrics.Estimate(1,1000,1000,10).RemainingSeconds.HasValue);
                // 2,097,152 bytes is 2 MiB, and over 10 seconds that is 0.2 per second. The
                // expected 20 seconds equals 4,194,304 bytes (4 MiB) at that rate.
                var estimate=BatchMetrics.Estimate(2,2097152,4194304,10);Equal(0.2,estimate.MegabytesPerSecond);Equal((double?)20,estimate.RemainingSeconds);
                // A NaN elapsed time must give speed 0, not NaN, and no completed bytes gives no
                // ETA.
                Equal(0,BatchMetrics.Estimate(2,1000,1000,Double.NaN).MegabytesPerSecond);True(!BatchMetrics.Estimate(2,0,1000,10).RemainingSeconds.HasValue);
            });
            Test("batch shared resource reservation fails safely and invalid limits are rejected",()=>{
                // Only a lower bound is checked: the reservation must reach at least 67146864.
                True(BatchMetrics.Reserve(new long[]{1000,2000},new long[]{500})>=67146864L);
                // An Int64.MaxValue size must raise OverflowException rather than wrap to a small
                // reservation.
                Throws<OverflowException>(()=>BatchMetrics.Reserve(new long[]{Int64.MaxValue},new long[0]));
                Throws<ResourceException>(()=>SafeFiles.RequireSpace(root,Int64.MaxValue));
                // A snapshot saved with concurrency 3 must be rejected on load with
                // InvalidDataException rather than restored.
                string corruptFile=Path.Combine(root,"batch-invalid.json");QueuePersistence.Save(corruptFile,new QueueSnapshot{Concurrency=3});
                Throws<InvalidDataException>(()=>{bool corrupt;QueuePersistence.Load(corruptFile,out corrupt);});
            });
        }
    }
}
