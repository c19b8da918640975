/*
 * Runs manifest cases one at a time through a separate worker process and records each outcome as
 * CaseEvidence. CoverageGaps and SyntheticCoverageGaps then report which origins, scenarios,
 * damage kinds and media types the evidence lacks. Validate and ValidatePath gate manifests before
 * they are stored or run. Fingerprint and TextHash produce the hashes that the store's Compare
 * uses to detect changed conditions. The TIFF reader classes walk Exif directories inside a JPEG's
 * header segments using bounds-checked reads, and can overwrite a 32-bit value in place.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace Fixer.Core {
 /// <summary>手动样本库的确定性判据、覆盖取证与夹具审计。</summary>
 public static class SampleRegression {
  /// <summary>隔离执行并重新验证手动样本；取消、超时或进程失败均不计通过。</summary>
  public static System.Collections.Generic.List<CaseEvidence> Run(SampleManifest manifest,string output,string worker,System.Threading.CancellationToken token=default(System.Threading.CancellationToken),Action<CaseEvidence> progress=null){
   // Validate with false needs 1 to 100 cases. The worker's existence is checked once, before any
   // case runs.
   Validate(manifest,false); if(!System.IO.File.Exists(worker))throw new IOException("工作进程缺失。");
   var results=new System.Collections.Generic.List<CaseEvidence>();
   // Cancellation is checked before and after each case; evidence for cases already run is kept
   // and returned.
   foreach(var item in manifest.Cases){if(token.IsCancellationRequested)break;
    // Evidence is added before execution, so a case that throws still appears in the results.
    var e=new CaseEvidence{Id=item.Id,Origin=item.Origin,Scenario=item.Scenario,MediaType=item.MediaType,Damage=item.Damage,BaselineSha256=item.BaselineSha256,ExpectationDefined=item.ExpectedStates.Length>0,ExpectationFingerprint=Fingerprint(item)};results.Add(e);
    // safe stays false unless the worker produced a usable result.
    FileStream src=null,reference=null; string wid=Guid.NewGuid().ToString("N"),caseDir=Path.Combine(output,item.Id); bool safe=false;
    try{
     // Both originals stay open with FileShare.Read for the whole case, so no one can open them
     // for writing while the worker runs.
     src=new FileStream(item.InputPath,FileMode.Open,FileAccess.Read,FileShare.Read);
     if(!string.IsNullOrWhiteSpace(item.ReferencePath))reference=new FileStream(item.ReferencePath,FileMode.Open,FileAccess.Read,FileShare.Read);
     // These hashes are compared with fresh ones in the finally block to set OriginalsUnchanged.
     e.SourceSha256=FileIntegrity.Hash(item.InputPath,token).Sha256;e.ReferenceSha256=reference==null?"":FileIntegrity.Hash(item.ReferencePath,token).Sha256;
     using(var workspace=new JobWorkspace(output,"")){
      string requestFile=workspace.FilePath("request.json"),tools=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(worker)),"tools");
      var rq=new RepairRequest{InputPath=item.InputPath,ReferencePath=item.ReferencePath,WorkspaceId=wid,OutputDirectory=caseDir,TimeoutSeconds=item.TimeoutSeconds,Tools=new ToolSettings{FfmpegPath=Path.Combine(tools,"ffmpeg.exe"),FfprobePath=Path.Combine(tools,"ffprobe.exe"),UntruncPath=Path.Combine(tools,"untrunc.exe")}};File.WriteAllText(requestFile,Json.Serialize(rq),new System.Text.UTF8Encoding(false));
      token.ThrowIfCancellationRequested();
      // The process gets the case timeout plus 15 seconds, so the worker's own timeout can expire
      // first.
      var p=ProcessRunner.Run(worker,new[]{"--request",requestFile},item.TimeoutSeconds+15,token,"","",null,0,null);
      if(p.Cancelled)throw new OperationCanceledException(token);
      // Lines that fail to deserialise with an ArgumentException are ignored, so log text mixed
      // into the output is tolerated.
      RepairResult result=null; foreach(string line in p.Output.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)){try{var env=Json.Deserialize<CaseEnvelope>(line);if(env?.kind=="result")result=env.result;}catch(ArgumentException){}}
      // A timeout, a nonzero exit code or no result line leaves Completed false.
      if(p.TimedOut||p.ExitCode!=0||result==null)e.Error="工作程序未完成或没有有效结果";
      else{e.Completed=true;e.State=result.State.ToString();e.Verified=result.Verified;e.Width=result.Width;e.Height=result.Height;e.DurationSeconds=result.DurationSeconds;
       // An empty OutputPath counts as safe. A reported path must lie inside the case directory,
       // exist, be non-empty and be verified.
       safe=string.IsNullOrEmpty(result.OutputPath)||(FolderScan.Within(result.OutputPath,caseDir)&&File.Exists(result.OutputPath)&&new FileInfo(result.OutputPath).Length>0&&result.Verified);}
      }
    }catch(OperationCanceledException){e.State="Cancelled";e.Error="已取消；未完成校验的案例不计通过";}catch(Exception ex) when(ex is IOException||ex is InvalidDataException||ex is UnauthorizedAccessException||ex is ArgumentException||ex is InvalidOperationException||ex is System.ComponentModel.Win32Exception||ex is NotSupportedException){e.Error="无法执行或验证此案例";}
    finally{try{e.OriginalsUnchanged=e.SourceSha256.Length>0 && e.SourceSha256==FileIntegrity.Hash(item.InputPath,token).Sha256 && (reference==null || (e.ReferenceSha256.Length>0 && e.ReferenceSha256==FileIntegrity.Hash(item.ReferencePath,token).Sha256));}catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException||ex is OperationCanceledException){e.OriginalsUnchanged=false;}finally{reference?.Dispose();src?.Dispose();JobWorkspace.Cleanup(caseDir,wid);} }
    // By this point the finally block has re-hashed the originals (any hashing failure counts as
    // changed) and cleaned up the case directory. A case with no ExpectedStates never passes,
    // however well it ran.
    e.Passed=e.Completed&&e.ExpectationDefined&&e.OriginalsUnchanged&&safe&&Array.IndexOf(item.ExpectedStates,e.State)>=0&&item.ExpectedVerified==e.Verified;
    // Only fills Error when no earlier step set one.
    if(e.Error.Length==0&&!e.Passed)e.Error=e.ExpectationDefined?"结果与预期不一致或原件校验未通过":"仅观察，尚未定义人工核对的预期";
    if(progress!=null)progress(e); if(token.IsCancellationRequested)break;
   }
   return results;
  }
  /// <summary>Fixer.Worker.exe beside the running program, where the build places it.</summary>
  public static string DefaultWorker(){return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Fixer.Worker.exe");}
  /// <summary>--real-cases/--synthetic-cases &lt;清单&gt; &lt;结果目录&gt;：逐案经工作进程执行并输出证据；全部通过才返回0。</summary>
  public static int Command(string[] args){
   // args[0] is the mode flag and must be followed by exactly a manifest path and a result
   // directory. Exit code is 0 when all cases pass, 1 otherwise, and 2 on errors. A filter that
   // leaves no cases makes Run's Validate throw, which gives 2.
   try{if(args.Length!=3)throw new ArgumentException("用法："+args[0]+" <清单JSON> <结果目录>");var manifest=Json.Deserialize<SampleManifest>(File.ReadAllText(args[1],System.Text.Encoding.UTF8));
    // Synthetic runs take only generated cases, real runs the others.
    manifest.Cases=manifest.Cases.Where(item=>item!=null&&(item.Origin=="synthetic")==(args[0]=="--synthetic-cases")).ToList();
    // Each case's evidence is printed as one JSON line as soon as it is decided.
    var evidence=Run(manifest,args[2],DefaultWorker(),CancellationToken.None,item=>Console.WriteLine(Json.Serialize(item)));
    // Coverage gaps are printed only; they do not affect the exit code.
    foreach(var gap in (args[0]=="--synthetic-cases"?SyntheticCoverageGaps(evidence):CoverageGaps(evidence)))Console.WriteLine("覆盖缺口："+gap);
    return evidence.All(item=>item.Passed)?0:1;}
   catch(Exception error) when(error is IOException||error is ArgumentException||error is InvalidOperationException||error is UnauthorizedAccessException){Console.Error.WriteLine("样本回归失败："+error.Message);return 2;}}
  /// <summary>由排序后的预期状态与案例属性生成稳定的SHA-256指纹。</summary>
  public static string Fingerprint(SampleCase item){return TextHash(Json.Serialize(new{Expected=item.ExpectedStates.OrderBy(x=>x).ToArray(),item.ExpectedVerified,item.Origin,item.Scenario,item.MediaType,item.TimeoutSeconds,item.Damage,item.BaselineSha256}));}
  /// <summary>
  /// Returns 64 lowercase hex characters from the SHA-256 of the UTF-8 bytes, the form SafeHash
  /// accepts.
  /// </summary>
  public static string TextHash(string value){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();}
  public static string Hash(string file){return FileIntegrity.Hash(file,System.Threading.CancellationToken.None).Sha256;}
  /// <summary>
  /// allowEmpty lets the store save an empty library, while running requires at least one case.
  /// </summary>
  public static void Validate(SampleManifest manifest,bool allowEmpty=true){if(manifest==null||manifest.SchemaVersion!=1||manifest.Cases==null||manifest.Cases.Count>100||(!allowEmpty&&manifest.Cases.Count==0))throw new ArgumentException("清单需要1至100个案例，空样本库可保存。");
   var ids=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // Ids are 1–64 characters from letters, digits, "_" and "-", unique ignoring case. Reserved
   // device names are rejected ignoring case: "CON" and "com1" fail, and "case-1" and "CASE-1"
   // collide.
   foreach(var item in manifest.Cases){if(item==null||!System.Text.RegularExpressions.Regex.IsMatch(item.Id??"","^[A-Za-z0-9_-]{1,64}$")||!ids.Add(item.Id)||System.Text.RegularExpressions.Regex.IsMatch(item.Id,"^(?i:con|prn|aux|nul|com[0-9]|lpt[0-9])$"))throw new ArgumentException("案例编号无效或重复。");
    if(Array.IndexOf(new[]{"real","synthetic","unknown"},item.Origin)<0||Array.IndexOf(new[]{"download","copy","capture","unknown"},item.Scenario)<0||Array.IndexOf(new[]{"image","video"},item.MediaType)<0)throw new ArgumentException("案例来源、场景或类型无效。");
    // Up to 7 expected states, each exactly a RecoveryState name. The timeout must be between 5
    // and 1800 seconds.
    if(item.ExpectedStates==null||item.ExpectedStates.Length>7||Array.Exists(item.ExpectedStates,state=>Array.IndexOf(Enum.GetNames(typeof(RecoveryState)),state)<0)||item.TimeoutSeconds<5||item.TimeoutSeconds>1800)throw new ArgumentException("预期或超时无效。");
    ValidatePath(item.InputPath);if(!string.IsNullOrEmpty(item.ReferencePath))ValidatePath(item.ReferencePath);
    // Damage is 0–40 lowercase letters or hyphens. The baseline hash is empty or 64 lowercase hex
    // characters.
    if((item.Notes??"").Length>1000||!System.Text.RegularExpressions.Regex.IsMatch(item.Damage??"","^[a-z-]{0,40}$")||!System.Text.RegularExpressions.Regex.IsMatch(item.BaselineSha256??"","^([a-f0-9]{64})?$"))throw new ArgumentException("备注、损坏类型或基线哈希无效。");}}
  /// <summary>
  /// Paths must be absolute, non-blank, at most 240 characters and free of invalid path characters.
  /// </summary>
  static void ValidatePath(string path){if(string.IsNullOrWhiteSpace(path)||path.Length>240||!Path.IsPathRooted(path)||path.IndexOfAny(Path.GetInvalidPathChars())>=0)throw new ArgumentException("请提供可访问的完整文件路径，长度不超过240个字符。");
   // On Windows a root shorter than 3 characters rejects the "C:x" and "\x" forms; a Unix root is
   // "/". A colon after the root would name an alternate data stream.
   string root=Path.GetPathRoot(path);if(root.Length<(Path.DirectorySeparatorChar=='\\'?3:1)||path.Substring(root.Length).Contains(":"))throw new ArgumentException("需要完整文件路径，且不能包含附加数据流。");
   // The same colon check is repeated on the normalised path, and the "\\?\" and "\\.\" device
   // prefixes are refused.
   string full=Path.GetFullPath(path);if(full.StartsWith("\\\\?\\",StringComparison.Ordinal)||full.StartsWith("\\\\.\\",StringComparison.Ordinal)||full.Substring(Path.GetPathRoot(full).Length).Contains(":"))throw new ArgumentException("不接受设备路径或附加数据流。");}
  /// <summary>仅检查缺少来源覆盖；内建合成夹具不能冒充真实损坏证据。</summary>
  public static string[] CoverageGaps(System.Collections.Generic.List<CaseEvidence> cases){var real=cases.Where(item=>item.Origin=="real").ToList();var missing=new System.Collections.Generic.List<string>();
   if(!real.Any(item=>item.MediaType=="image"))missing.Add("真实照片案例");
   if(!real.Any(item=>item.MediaType=="video"))missing.Add("真实视频案例");
   if(!real.Any(item=>item.Scenario=="download"||item.Scenario=="copy"))missing.Add("下载或拷贝损坏案例");
   if(!real.Any(item=>item.Scenario=="capture"))missing.Add("拍摄中断案例");
   return missing.ToArray();}

 /// <summary>报告内建合成夹具的损坏与媒体类型缺口，不代表真实设备矩阵完整。</summary>
 public static string[] SyntheticCoverageGaps(System.Collections.Generic.List<CaseEvidence> cases){var synthetic=cases.Where(item=>item.Origin=="synthetic").ToList();var missing=new System.Collections.Generic.List<string>();
  // Each of the nine damage labels, including "none", must appear on at least one synthetic case;
  // each missing label is reported by name.
  foreach(var damage in new[]{"none","tail-cut","bad-crc","bad-signature","missing-tables","missing-index","payload-cut","empty","random"}.Where(x=>!synthetic.Any(item=>item.Damage==x)))missing.Add(damage);
  foreach(var type in new[]{"image","video"}.Where(x=>!synthetic.Any(item=>item.MediaType==x)))missing.Add(type);
  return missing.ToArray();}
 }



 /// <summary>
 /// Entry and Value are offsets relative to the reader's Start. Value equals Entry+8 when the data
 /// fits in 4 bytes, and Size is the data length in bytes.
 /// </summary>
 internal sealed class TiffTag { internal int Id,Type,Count,Entry,Value,Size; }
 /// <summary>
 /// Gps marks directories reached through tag 0x8825. Primary marks the first directory and those
 /// reached from it through 0x8769.
 /// </summary>
 internal sealed class TiffDirectory { internal int Offset;internal bool Gps,Primary;internal readonly System.Collections.Generic.Dictionary<int,TiffTag> Tags=new System.Collections.Generic.Dictionary<int,TiffTag>(); }
 /// <summary>只读取JPEG中的无图元数目录与整数/ASCII标签；拒绝越界、循环、过多目录、IFD标签残缺与重复标签。</summary>
 internal sealed class TiffDirectoryReader {
  /// <summary>
  /// Start and Length bound a window inside Bytes. Bytes is the caller's array, so Set32 changes it
  /// in place.
  /// </summary>
  internal readonly byte[] Bytes;internal readonly int Start,Length;internal readonly bool Little;
  internal readonly System.Collections.Generic.List<TiffDirectory> Directories=new System.Collections.Generic.List<TiffDirectory>();
  /// <summary>
  /// The 8-byte header gives the byte order, the value 42 and the offset of the first directory.
  /// </summary>
  internal TiffDirectoryReader(byte[] bytes,int start,int length){Bytes=bytes;Start=start;Length=length;Bound(0,8);Little=bytes[start]==0x49&&bytes[start+1]==0x49;
   if(!Little&&(bytes[start]!=0x4d||bytes[start+1]!=0x4d)||U16(2)!=42)throw new InvalidDataException("仅支持经典TIFF目录。");
   // Directories are visited breadth-first. Each queue item carries an offset and the Gps and
   // Primary flags its children inherit.
   var queue=new System.Collections.Generic.Queue<Tuple<int,bool,bool>>();queue.Enqueue(Tuple.Create(Checked(U32(4)),false,true));
   var visited=new System.Collections.Generic.HashSet<int>();
   while(queue.Count>0){var item=queue.Dequeue();int offset=item.Item1;if(offset==0)continue;if(!visited.Add(offset)||visited.Count>64)throw new InvalidDataException("目录循环或超过64页限制。");
    // 6+count*12 covers the 2-byte count, the 12-byte entries and the 4-byte next-directory
    // pointer.
    int count=U16(offset);if(count>2048)throw new InvalidDataException("目录条目超过限制。");Bound(offset,6+count*12);var directory=new TiffDirectory{Offset=offset,Gps=item.Item2,Primary=item.Item3};Directories.Add(directory);
    // Types 1, 2, 6 and 7 are 1 byte wide; 3 and 8 are 2; 4, 9 and 11 are 4; 5, 10 and 12 are 8.
    // Entries with any other type are skipped and not recorded.
    for(int i=0;i<count;i++){int entry=offset+2+i*12;int type=U16(entry+2),id=U16(entry);int declared=Checked(U32(entry+4));int width=(type==1||type==2||type==6||type==7)?1:(type==3||type==8)?2:(type==4||type==9||type==11)?4:(type==5||type==10||type==12)?8:0;
     // Example: type 3 with count 2 gives size 4, read inline at entry+8. Type 4 with count 2
     // gives size 8, read at the offset stored at entry+8.
     if(width==0)continue;if(declared>1048576)throw new InvalidDataException("元数据数量超过限制。");long q=(long)width*declared;if(q>int.MaxValue)throw new InvalidDataException("元数据长度过大。");int size=checked((int)q),value=size<=4?entry+8:Checked(U32(entry+8));Bound(value,size);
     var tag=new TiffTag{Id=id,Type=type,Count=declared,Entry=entry,Value=value,Size=size};if(directory.Tags.ContainsKey(id))throw new InvalidDataException("重复元数据标签。");directory.Tags.Add(id,tag);
     // The pointer value must be type 3 or 4, or Values throws. A child is Gps if its parent was
     // or the tag is 0x8825, and Primary only when a primary parent points through 0x8769.
     if(id==0x8825||id==0x8769||id==0x014a){foreach(uint child in Values(tag))queue.Enqueue(Tuple.Create(Checked(child),item.Item2||id==0x8825,item.Item3&&id==0x8769));}
    }
    // Directories chained by the next pointer keep the Gps flag but are never Primary.
    queue.Enqueue(Tuple.Create(Checked(U32(offset+2+count*12)),item.Item2,false));}
  }
  /// <summary>
  /// The comparison is done in long so offset plus amount cannot overflow. It also confirms that
  /// the window itself lies inside Bytes.
  /// </summary>
  internal void Bound(int offset,int amount){if(offset<0||amount<0||offset>(long)Length-amount||Start<0||(long)Start+Length>Bytes.Length)throw new InvalidDataException("元数据偏移越界。");}
  internal static int Checked(uint value){if(value>int.MaxValue)throw new InvalidDataException("元数据偏移过大。");return(int)value;}
  internal int U16(int offset){Bound(offset,2);int p=Start+offset;return Little?(Bytes[p]|(Bytes[p+1]<<8)):((Bytes[p]<<8)|Bytes[p+1]);}
  internal uint U32(int offset){Bound(offset,4);int p=Start+offset;return Little?Bytes[p]|((uint)Bytes[p+1]<<8)|((uint)Bytes[p+2]<<16)|((uint)Bytes[p+3]<<24):((uint)Bytes[p]<<24)|((uint)Bytes[p+1]<<16)|((uint)Bytes[p+2]<<8)|Bytes[p+3];}
  internal uint[] Values(TiffTag tag){if(tag.Type!=3&&tag.Type!=4)throw new InvalidDataException("整数元数据类型不支持。");var values=new uint[tag.Count];for(int i=0;i<values.Length;i++){values[i]=tag.Type==3?(uint)U16(tag.Value+i*2):U32(tag.Value+i*4);}return values;}
  /// <summary>
  /// Non-ASCII types yield "". Trailing NUL bytes are trimmed.
  /// </summary>
  internal string Text(TiffTag tag){if(tag.Type!=2)return"";return System.Text.Encoding.ASCII.GetString(Bytes,Start+tag.Value,tag.Size).TrimEnd('\0');}
  /// <summary>
  /// Writes in the directory's own byte order, so U32 at the same offset reads back the value.
  /// </summary>
  internal void Set32(int offset,uint value){Bound(offset,4);for(int i=0;i<4;i++)Bytes[Start+offset+i]=(byte)(value>>(Little?i*8:(3-i)*8));}
  /// <summary>
  /// The iterator is lazy, so format errors surface during enumeration. Fill bytes of 0xff are
  /// skipped one at a time, and the walk stops at 0xda or 0xd9.
  /// </summary>
  internal static System.Collections.Generic.IEnumerable<TiffDirectoryReader> FromJpeg(byte[] bytes){if(bytes.Length<4||bytes[0]!=0xff||bytes[1]!=0xd8)throw new InvalidDataException("不是JPEG。");int offset=2;
   while(offset+4<=bytes.Length){if(bytes[offset]!=0xff)throw new InvalidDataException("JPEG头部损坏。");byte marker=bytes[offset+1];if(marker==0xda||marker==0xd9)yield break;if(marker==0xff){offset++;continue;}int size=(bytes[offset+2]<<8)|bytes[offset+3];if(size<2||offset+2+size>bytes.Length)throw new InvalidDataException("JPEG元数据段越界。");
    // The segment size includes its own two bytes. Example: an Exif segment at offset 2 with size
    // 100 yields a reader with Start 12 and Length 92, and the walk resumes at 104.
    if(marker==0xe1&&size>=8&&System.Text.Encoding.ASCII.GetString(bytes,offset+4,6)=="Exif\0\0")yield return new TiffDirectoryReader(bytes,offset+10,size-8);offset+=2+size;}}
 }
}
