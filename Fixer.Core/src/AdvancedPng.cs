/*
 * Checks PNG and APNG files chunk by chunk and decodes every scanline to verify them, then either
 * reports a diagnosis or writes repaired output. Process first confirms the file on disk still
 * matches the given bytes. Parse then builds a Document of chunks, header fields and per-frame
 * compressed data, and Validate inflates each frame, undoes row filters, checks the Adler-32
 * trailer and builds a standalone PNG for that frame. Output is either all chunks rewritten with a
 * fresh IEND, or one PNG per verified frame, each reparsed and revalidated before promotion.
 * Outputs already promoted are deleted if a later step throws.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace Fixer.Core {
 public static class AdvancedPng {
  /// <summary>
  /// Data collects a frame's compressed bytes: IDAT payloads, or fdAT payloads without their 4-byte
  /// sequence number. Png is set only after Validate succeeds, and ControlValid false makes
  /// Validate reject the frame.
  /// </summary>
  sealed class Frame { internal byte[] Png; internal ImageFrameInfo Info=new ImageFrameInfo(); internal readonly MemoryStream Data=new MemoryStream(); internal bool ControlValid=true; }
  /// <summary>
  /// Chunks keeps every parsed chunk as whole chunk bytes (12 bytes of framing plus data). Shared
  /// keeps only the non-IDAT chunks seen before the first IDAT, which are later copied into each
  /// frame PNG. Default always receives all IDAT data.
  /// </summary>
  sealed class Document { internal byte[] Header; internal int Width, Height, Depth, Color, Interlace, Declared; internal bool Animation, Changed, End, Incomplete, SequenceValid=true; internal readonly List<byte[]> Chunks=new List<byte[]>(),Shared=new List<byte[]>(); internal readonly Frame Default=new Frame(); internal readonly List<Frame> Frames=new List<Frame>(); }
  public static bool IsAdvanced(byte[] bytes) {
   // In the IHDR, offset 24 is the bit depth and offset 28 is the interlace method, so 16-bit or
   // Adam7 images count as advanced even without animation chunks.
   if(bytes.Length>=33 && Encoding.ASCII.GetString(bytes,12,4)=="IHDR" && (bytes[24]==16 || bytes[28]==1))return true;
   int p=8; while(p+8<=bytes.Length){uint n=PngRecovery.Number(bytes,p);if(new[]{"acTL","fcTL","fdAT"}.Contains(Encoding.ASCII.GetString(bytes,p+4,4)))return true;if(n>64*1024*1024||p+n+12>bytes.Length)break;p+=(int)n+12;}
   return false;
  }
  static Document Parse(byte[] bytes,RepairRequest request){
   if(bytes.Length<33 || Encoding.ASCII.GetString(bytes,12,4)!="IHDR")throw new InvalidDataException("PNG关键头不足。");
   // A wrong signature does not stop parsing; it only sets Changed. next is the sequence counter
   // that fcTL and fdAT share. afterData records that some other chunk followed IDAT, so any later
   // IDAT is rejected as non-contiguous.
   var doc=new Document{Changed=!bytes.Take(8).SequenceEqual(PngRecovery.Signature)};Frame current=null;uint next=0;bool data=false,afterData=false;
   for(int p=8;p<bytes.Length;){
    if(doc.Chunks.Count>=4096)throw new NotSupportedException("PNG块数量超过4096限制。");SafeFiles.CheckOperation(request);
    // A truncated or oversized chunk ends the walk with Incomplete instead of throwing, so the
    // chunks read so far stay usable.
    if(p+12>bytes.Length){doc.Incomplete=true;break;}
    uint length=PngRecovery.Number(bytes,p);if(length>64*1024*1024||p+length+12>bytes.Length){doc.Incomplete=true;break;}
    int n=(int)length;string type=Encoding.ASCII.GetString(bytes,p+4,4);
    // The type must be four ASCII letters, and the third letter must be uppercase.
    if(type.Any(ch=>ch<'A'||(ch>'Z'&&ch<'a')||ch>'z')||type[2]<'A'||type[2]>'Z')throw new InvalidDataException("PNG块类型不符合规范。");
    // A CRC mismatch keeps the chunk but marks the document as changed.
    bool crcValid=PngRecovery.Crc(bytes,p+4,n+4)==PngRecovery.Number(bytes,p+n+8);doc.Changed|=!crcValid;
    var raw=bytes.Skip(p+8).Take(n).ToArray();doc.Chunks.Add(PngRecovery.Chunk(type,raw));
    if(doc.Header==null && type!="IHDR")throw new InvalidDataException("IHDR必须为第一个块。");
    // The checked casts throw OverflowException for sizes above int.MaxValue. The area limit
    // allows, for example, 8000x5000 (40,000,000) but not 8000x5001.
    if(type=="IHDR"){if(doc.Header!=null||n!=13)throw new InvalidDataException("PNG头部重复或长度无效。");doc.Header=raw;doc.Width=checked((int)PngRecovery.Number(raw,0));doc.Height=checked((int)PngRecovery.Number(raw,4));doc.Depth=raw[8];doc.Color=raw[9];doc.Interlace=raw[12];if(doc.Width<=0||doc.Height<=0||(long)doc.Width*doc.Height>40000000)throw new NotSupportedException("PNG超过4000万像素读取范围。");
     if(raw[10]!=0||raw[11]!=0||doc.Interlace>1)throw new NotSupportedException("PNG压缩或交错方法不支持。");
     doc.Default.Info=new ImageFrameInfo{Width=doc.Width,Height=doc.Height,BitDepth=doc.Depth,TimingKnown=false};
    } else if(type=="acTL"){
     // acTL must come before any IDAT, appear once and be 8 bytes long. A bad CRC here leaves the
     // frame ordering unknown rather than rejecting the file.
     if(data||doc.Animation||n!=8)throw new InvalidDataException("APNG控制块位置或长度异常。");doc.Animation=true;doc.Declared=checked((int)PngRecovery.Number(raw,0));
     if(doc.Declared<1||doc.Declared>128)throw new NotSupportedException("APNG支持1至128帧。");if(!crcValid)doc.SequenceValid=false;
    } else if(type=="fcTL"){
     if(data)afterData=true;
     if(!doc.Animation||n!=26||doc.Frames.Count>=128)throw new InvalidDataException("APNG帧控制异常。");
     // The post-increment compares against the expected number and then advances it. A mismatch or
     // a bad CRC only clears SequenceValid.
     if(PngRecovery.Number(raw,0)!=next++ || !crcValid)doc.SequenceValid=false;
     current=new Frame();var info=current.Info;
     info.Index=doc.Frames.Count;info.Width=checked((int)PngRecovery.Number(raw,4));info.Height=checked((int)PngRecovery.Number(raw,8));info.X=checked((int)PngRecovery.Number(raw,12));info.Y=checked((int)PngRecovery.Number(raw,16));info.BitDepth=doc.Depth;
     // A zero denominator means hundredths of a second: 1/0 gives 0.01 s, and 5/10 gives 0.5 s.
     int delayNumerator=raw[20]*256+raw[21],delayDenominator=raw[22]*256+raw[23];info.DelaySeconds=(double)delayNumerator/(delayDenominator==0?100:delayDenominator);info.Dispose=raw[24];info.Blend=raw[25];info.TimingKnown=crcValid;
     current.ControlValid=info.Width>0&&info.Height>0&&info.X>=0&&info.Y>=0&&(long)info.X+info.Width<=doc.Width&&(long)info.Y+info.Height<=doc.Height&&info.Dispose<=2&&info.Blend<=1;
     // An fcTL before the first IDAT describes the default image, so it must cover the whole
     // canvas at the origin.
     if(!data && (info.Width!=doc.Width||info.Height!=doc.Height||info.X!=0||info.Y!=0))current.ControlValid=false;
     doc.Frames.Add(current);
    } else if(type=="IDAT"){
     if(afterData)throw new InvalidDataException("PNG数据块不连续。");data=true;doc.Default.Data.Write(raw,0,raw.Length);
     // IDAT after an fcTL also feeds that frame, so the default image doubles as the first
     // animation frame.
     if(current!=null)current.Data.Write(raw,0,raw.Length);
    } else if(type=="fdAT"){
     afterData=true;if(!doc.Animation||current==null||n<4)throw new InvalidDataException("APNG帧数据没有控制块。");if(PngRecovery.Number(raw,0)!=next++)doc.SequenceValid=false;current.Data.Write(raw,4,n-4);
    } else if(type=="IEND"){if(n!=0)throw new InvalidDataException("PNG结束块长度无效。");doc.End=true;doc.Changed|=p+n+12!=bytes.Length;break;
    } else {
     // Only Shared is searched, so the duplicate check covers chunks seen before the first IDAT.
     if(new[]{"PLTE","tRNS"}.Contains(type)&&doc.Shared.Any(chunk=>Encoding.ASCII.GetString(chunk,4,4)==type))throw new InvalidDataException("PNG颜色块重复。");
     if(data)afterData=true;
     // A critical chunk (uppercase first letter) that is not handled above makes recovery
     // unsupported.
     if(char.IsUpper(type[0])&&type!="PLTE")throw new NotSupportedException("PNG含未知关键块，不能可靠恢复。");
     // Ancillary chunks after the first IDAT stay in Chunks but are left out of the frame PNGs.
     if(!data)doc.Shared.Add(PngRecovery.Chunk(type,raw));
    }
    p+=n+12;
   }
   if(!data)throw new InvalidDataException("PNG没有像素数据。");
   // The frame areas are summed, so 128 frames of 600x600 (46,080,000 pixels) are rejected.
   if(doc.Frames.Sum(frame=>(long)frame.Info.Width*frame.Info.Height)>40000000)throw new NotSupportedException("APNG累计像素超过4000万限制。");
   doc.Changed |= !doc.End || doc.Incomplete;
   return doc;
  }
  static byte[] FramePng(Document doc,Frame frame){
   // The copied IHDR takes the frame's rectangle size. The frame PNG holds the signature, this
   // IHDR, the shared chunks, a single IDAT with all of the frame's data, and IEND.
   var header=(byte[])doc.Header.Clone();PngRecovery.Put(header,0,(uint)frame.Info.Width);PngRecovery.Put(header,4,(uint)frame.Info.Height);
   using(var ms=new MemoryStream()){
    ms.Write(PngRecovery.Signature,0,8);var c=PngRecovery.Chunk("IHDR",header);ms.Write(c,0,c.Length);
    foreach(var raw in doc.Shared.Where(raw=>!new[]{"acTL","fcTL","fdAT"}.Contains(Encoding.ASCII.GetString(raw,4,4))))ms.Write(raw,0,raw.Length);
    c=PngRecovery.Chunk("IDAT",frame.Data.ToArray());ms.Write(c,0,c.Length);c=PngRecovery.Chunk("IEND",new byte[0]);ms.Write(c,0,c.Length);return ms.ToArray();
   }
  }
  static void Validate(Document doc,Frame frame,RepairRequest request){
   if(!frame.ControlValid)throw new InvalidDataException("帧矩形或控制字段无效。");
   // Channels by colour type: greyscale 1, palette 1, RGB 3, grey+alpha 2, RGBA 4. Any other type
   // yields 0 and is unsupported.
   int channels=doc.Color==0||doc.Color==3?1:doc.Color==2?3:doc.Color==4?2:doc.Color==6?4:0;bool depth=doc.Color==0?new[]{1,2,4,8,16}.Contains(doc.Depth):doc.Color==3?new[]{1,2,4,8}.Contains(doc.Depth):doc.Depth==8||doc.Depth==16;
   if(channels==0||!depth)throw new NotSupportedException("PNG位深与颜色类型不支持。");byte[] plte=doc.Shared.FirstOrDefault(raw=>Encoding.ASCII.GetString(raw,4,4)=="PLTE");int paletteEntries=plte==null?0:(plte.Length-12)/3;
   // The palette needs 1 to 2^depth entries and whole 3-byte triples, so a 4-bit palette allows at
   // most 16 entries.
   if(doc.Color==3 && (paletteEntries<1||paletteEntries>(1<<doc.Depth)||(plte.Length-12)%3!=0))throw new InvalidDataException("调色板不足。");byte[] trns=doc.Shared.FirstOrDefault(raw=>Encoding.ASCII.GetString(raw,4,4)=="tRNS");
   // tRNS must hold 2 data bytes for greyscale, 6 for RGB, or at most one byte per palette entry.
   // Any other colour type rejects tRNS.
   if(trns!=null&&(doc.Color==0?trns.Length!=14:doc.Color==2?trns.Length!=18:doc.Color==3?trns.Length-12>paletteEntries:true))throw new InvalidDataException("PNG透明字段无效。");
   // The zlib header must specify deflate, a window of at most 7, no preset dictionary, and a
   // 16-bit value divisible by 31. For example, 0x789C is 30876, which is 31x996.
   byte[] data=frame.Data.ToArray();if(data.Length<6||(data[0]&15)!=8||(data[0]>>4)>7||((data[0]<<8)+data[1])%31!=0||(data[1]&0x20)!=0)throw new InvalidDataException("PNG压缩头无效。");
   // Adam7 pass tables: start column, start row, column step and row step. A non-interlaced image
   // is a single pass with step 1.
   int[] x=doc.Interlace==0?new[]{0}:new[]{0,4,0,2,0,1,0},y=doc.Interlace==0?new[]{0}:new[]{0,0,4,0,2,0,1},k=doc.Interlace==0?new[]{1}:new[]{8,8,4,4,2,2,1},t=doc.Interlace==0?new[]{1}:new[]{8,8,8,4,4,2,2};
   uint a=1,b=0;long decoded=0;Action<int> update=value=>{a=(a+(byte)value)%65521;b=(b+a)%65521;};
   // The stream skips the 2-byte zlib header and the 4-byte Adler trailer, so DeflateStream reads
   // raw deflate data.
   using(var source=new MemoryStream(data,2,data.Length-6))using(var input=new DeflateStream(source,CompressionMode.Decompress)){
    // Pass width is ceil((W-x)/k): width 5 in pass 1 gives (5-4+7)/8=1, and width 3 gives 0, so
    // that pass is skipped. For 10 RGB 16-bit pixels, a row is 480 bits, or 60 bytes. Each row
    // counts one extra filter byte toward the 128 MiB cap.
    for(int pass=0;pass<x.Length;pass++){int w=Math.Max(0,(frame.Info.Width-x[pass]+k[pass]-1)/k[pass]),h=Math.Max(0,(frame.Info.Height-y[pass]+t[pass]-1)/t[pass]);if(w==0||h==0)continue;int row=checked((int)(((long)w*channels*doc.Depth+7)/8)),bpp=Math.Max(1,(channels*doc.Depth+7)/8);decoded+=(row+1L)*h;if(decoded>128*1024*1024)throw new NotSupportedException("PNG解压数据超过128MB限制。");
     // A fresh zeroed previous row per pass makes each pass unfilter as a separate image.
     var cur=new byte[row];var previous=new byte[row];
     // Reads loop until the row is filled because DeflateStream can return fewer bytes than asked.
     // The Adler sum covers the filter byte and the raw bytes.
     for(int r=0;r<h;r++){SafeFiles.CheckOperation(request);int f=input.ReadByte();if(f<0||f>4)throw new InvalidDataException("PNG像素行不足或滤波无效。");update(f);int got=0,n;while(got<row&&(n=input.Read(cur,got,row-got))>0)got+=n;if(got!=row)throw new InvalidDataException("PNG像素行不完整。");foreach(byte z in cur)update(z);
      // Reconstruction works in place, so left and upLeft use bytes that are already unfiltered.
      // Average uses floor division.
      for(int i=0;i<row;i++){int left=i>=bpp?cur[i-bpp]:0,up=previous[i],upLeft=i>=bpp?previous[i-bpp]:0;cur[i]=(byte)(cur[i]+(f==1?left:f==2?up:f==3?(left+up)/2:f==4?Paeth(left,up,upLeft):0));}
      // Packed indices are read from the most significant bit first. At depth 2, pixel 5 sits at
      // bit 10, which is byte 1 shifted right by 4 and masked with 3.
      if(doc.Color==3)for(int p=0;p<w;p++){int bit=p*doc.Depth;if((((cur[bit/8]>>(8-doc.Depth-bit%8))&((1<<doc.Depth)-1))>=paletteEntries))throw new InvalidDataException("PNG调色板索引越界。");}
      // Swapping buffers makes the reconstructed row the prior row. The other buffer is
      // overwritten by the next read.
      var swap=previous;previous=cur;cur=swap;
     }
    }
    // The deflate data must end exactly after the last row, and the running sum must equal the
    // big-endian trailer.
    if(input.ReadByte()!=-1 || ((b<<16)|a)!=PngRecovery.Number(data,data.Length-4))throw new InvalidDataException("PNG压缩长度或Adler校验不通过。");
   }
   frame.Info.Verified=true;frame.Png=FramePng(doc,frame);
  }
  /// <summary>
  /// This is the Paeth predictor, and ties prefer a, then b. For a=10, b=20, c=15: p=15, pa=5,
  /// pb=5, pc=0, so c is returned.
  /// </summary>
  static int Paeth(int a,int b,int c){int p=a+b-c,pa=Math.Abs(p-a),pb=Math.Abs(p-b),pc=Math.Abs(p-c);return pa<=pb&&pa<=pc?a:pb<=pc?b:c;}
  public static RepairResult Process(RepairRequest request,byte[] bytes,Action<RepairProgress> progress=null){
   using(var file=new FileStream(request.InputPath,FileMode.Open,FileAccess.Read,FileShare.Read)){
   if(file.Length!=bytes.Length)throw new IOException("处理期间原文件发生变化。");
   var buffer=new byte[131072];int offset=0,read;
   // Compares the file with bytes in 128 KiB blocks, checking for cancellation between blocks.
   while((read=file.Read(buffer,0,buffer.Length))>0){SafeFiles.CheckOperation(request);for(int i=0;i<read;i++)if(buffer[i]!=bytes[offset+i])throw new IOException("处理期间原文件发生变化。");offset+=read;}
   var source=new SourceIdentity(request.InputPath);var doc=Parse(bytes,request);var result=new RepairResult{InputPath=request.InputPath,MediaType="image",Width=doc.Width,Height=doc.Height};
   result.Diagnosis.Format=doc.Animation?"APNG":"PNG";result.Diagnosis.ChecksScope="原位深及Adam7各扫描行、压缩Adler校验；APNG逐帧矩形验证，非合成画面重绘。";
   var frames=doc.Animation?doc.Frames:new System.Collections.Generic.List<Frame>{doc.Default};
   result.Sequence=new ImageSequenceInfo{Format=doc.Animation?"APNG":"PNG",CanvasWidth=doc.Width,CanvasHeight=doc.Height,DeclaredFrames=doc.Animation?doc.Declared:1,OrderingKnown=doc.SequenceValid,ContainerComplete=doc.End&&!doc.Incomplete,Frames=frames.Select(frame=>frame.Info).ToList()};
   if(doc.Animation)foreach(var frame in frames)frame.Info.TimingKnown &= doc.SequenceValid;
   // InvalidDataException or IOException from one frame marks only that frame.
   // NotSupportedException propagates. Progress runs from 10 to 70 percent.
   foreach(var frame in frames){if(progress!=null)progress(new RepairProgress{Stage="image-frames",Message="验证原位深像素与帧 "+(frame.Info.Index+1),Percent=10+frame.Info.Index*60.0/Math.Max(1,frames.Count)});try{Validate(doc,frame,request);}catch(Exception e)when(e is InvalidDataException||e is IOException){frame.Info.Error="pixels-unreadable";}}
   // In an APNG, the default image is also validated, because completeness depends on it.
   if(doc.Animation)try{Validate(doc,doc.Default,request);}catch(Exception e)when(e is InvalidDataException||e is IOException){doc.Default.Info.Error="pixels-unreadable";}
   bool complete=frames.Count==result.Sequence.DeclaredFrames&&frames.All(frame=>frame.Info.Verified)&&doc.Default.Info.Verified&&doc.SequenceValid&&!doc.Incomplete;
   bool decodedAny=frames.Any(frame=>frame.Info.Verified);
   // Complete files are Healthy, or RecoveredReadable if anything was changed. Otherwise the state
   // is Partial if any frame decoded, and Failed if none did.
   result.Verified=decodedAny;result.State=complete?(doc.Changed?RecoveryState.RecoveredReadable:RecoveryState.Healthy):decodedAny?RecoveryState.Partial:RecoveryState.Failed;
   result.Method=doc.Animation?(complete?"APNG structure":"APNG verified rectangles"):"PNG structure";
   result.Message=doc.Animation?"逐帧验证 "+frames.Count(frame=>frame.Info.Verified)+"/"+doc.Declared+"；帧矩形含位置、透明及处置记录，原始完整性未知。":"PNG原位深与全部扫描行校验完成；压缩像素不转换或补画。";
   result.Warnings.Add("16位结果保留原位深，显示预览可能降精度；未知完整性不以可读取替代。APNG独立帧是原编码矩形，需按位置、混合和处置规则合成，不称完整动画画面。");
   if(!complete && request.Mode==RepairMode.StructureOnly && request.Operation=="repair"){result.Verified=false;result.State=RecoveryState.Failed;result.Message="仅结构模式未取得可保留的完整动画；可切换平衡模式或显式导出独立可读帧。";}
   // Nothing is written for a diagnosis, for a healthy file unless frames were requested, or when
   // no frame verified.
   if(request.Operation=="diagnose" || (result.State==RecoveryState.Healthy && request.Operation!="animation-frames") || !result.Verified){source.AssertUnchanged();return result;}
   var outputs=new List<string>();
   try{using(var work=new JobWorkspace(request.OutputDirectory,request.WorkspaceId)){
    // Reserves four times the input size plus 64 MiB before writing.
    SafeFiles.EnsureSpace(request,bytes.Length*4L+64L*1024*1024);
    if(complete&&request.Operation!="animation-frames"){
     // Chunks are rewritten in their original order with one new IEND, so bytes after the original
     // IEND are not carried over.
     string temp=work.FilePath("candidate.png");using(var stream=File.Create(temp)){stream.Write(PngRecovery.Signature,0,8);foreach(var chunk in doc.Chunks.Where(chunk=>Encoding.ASCII.GetString(chunk,4,4)!="IEND"))stream.Write(chunk,0,chunk.Length);var end=PngRecovery.Chunk("IEND",new byte[0]);stream.Write(end,0,end.Length);}
     // The candidate is parsed and every frame validated again before promotion.
     var parsed=Parse(File.ReadAllBytes(temp),request);foreach(var frame in doc.Animation?parsed.Frames:new List<Frame>{parsed.Default})Validate(parsed,frame,request);source.AssertUnchanged();SafeFiles.CheckOperation(request);
     result.OutputPath=SafeFiles.Promote(temp,request.InputPath,request.OutputDirectory,".png");outputs.Add(result.OutputPath);
    } else {
     // Only verified frames are exported. A still PNG exports just its default frame.
     foreach(var frame in frames.Where(frame=>frame.Info.Verified)){
      if(progress!=null)progress(new RepairProgress{Stage="image-publish",Message="保存独立帧 "+(frame.Info.Index+1),Percent=75+frame.Info.Index*20.0/Math.Max(1,frames.Count)});
      string temp=work.FilePath("frame-"+frame.Info.Index+".png");File.WriteAllBytes(temp,frame.Png);var parsed=Parse(File.ReadAllBytes(temp),request);Validate(parsed,parsed.Default,request);source.AssertUnchanged();SafeFiles.CheckOperation(request);
      frame.Info.Path=SafeFiles.Promote(temp,request.InputPath,request.OutputDirectory,".png");outputs.Add(frame.Info.Path);result.Exports.Add(new ContentExport{Kind="image-rectangle",Path=frame.Info.Path,Verified=true});
     }
     // At least one verified frame exists here because the early return handles the case of none.
     // Size is reported from the first verified frame.
     result.OutputPath=outputs.FirstOrDefault()??"";result.Method=doc.Animation?"APNG verified rectangles":"PNG structure";result.State=RecoveryState.Partial;var first=frames.First(frame=>frame.Info.Verified);result.Width=first.Info.Width;result.Height=first.Info.Height;
    }
    result.PreviewPath=result.OutputPath;result.OutputBytes=outputs.Sum(path=>new FileInfo(path).Length);source.AssertUnchanged();SafeFiles.CheckOperation(request);return result;
   }}catch{foreach(string path in outputs)try{File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}throw;}
   }
  }
 }
}
