/*
 * Detects BMP, TIFF, WebP and HEIC images and checks or repairs them without altering the source
 * file. Format picks a label from the extension, then from magic bytes. Repair takes that label
 * and hands HEIC, TIFF and animated WebP to other classes. It handles BMP and static WebP itself
 * inside a job workspace: a repaired candidate is re-decoded, and SourceIdentity confirms the
 * input is unchanged before the candidate is promoted. PreviewWebp reuses WebpStructure and
 * WebpPixels to turn a static WebP into a verified PNG.
 */
using System; using System.IO; using System.Text; using System.Collections.Generic; using System.Linq; using System.Drawing; using System.Drawing.Imaging; using System.Runtime.InteropServices; using System.Threading;

namespace Fixer.Core {
 public static class AdditionalImages {
  /// <summary>
  /// The extension wins over content, so a .bmp holding TIFF bytes is labelled BMP. Magic numbers
  /// are consulted only for unknown extensions, and an empty string means no match.
  /// </summary>
  internal static string Format(string path,byte[] bytes){
   switch(Path.GetExtension(path).ToLowerInvariant()){case ".bmp":return "BMP";case ".tif":case ".btf":case ".tf8":case ".tiff":return "TIFF";case ".webp":return "WebP";case ".heic":case ".heif":return "HEIC";}
   if(bytes.Length>=2&&bytes[0]==0x42&&bytes[1]==0x4D)return "BMP";
   // 73,73,42,0 is the little-endian "II" header and 77,77,0,42 the big-endian "MM" header;
   // BigTIFF's version 43 does not match.
   if(bytes.Length>=4&&((bytes[0]==73&&bytes[1]==73&&bytes[2]==42&&bytes[3]==0)||(bytes[0]==77&&bytes[1]==77&&bytes[2]==0&&bytes[3]==42)))return "TIFF";
   if(bytes.Length>=12&&Encoding.ASCII.GetString(bytes,0,4)=="RIFF"&&Encoding.ASCII.GetString(bytes,8,4)=="WEBP")return "WebP";
   // Bytes 4–7 of an ISO base media file hold the "ftyp" box type and bytes 8–11 its major brand;
   // only the listed brands count as HEIC.
   if(bytes.Length>=12&&Encoding.ASCII.GetString(bytes,4,4)=="ftyp"&&new[]{"heic","heix","hevc","hevx","mif1","msf1"}.Contains(Encoding.ASCII.GetString(bytes,8,4)))return "HEIC";
   return "";
  }
  /// <summary>
  /// Exceptions thrown before the try block, such as the animation-frames rejection, reach the
  /// caller. Inside it, NotSupportedException becomes an Unsupported result, and data, argument or
  /// GDI+ external errors become a Failed result with no output.
  /// </summary>
  internal static RepairResult Repair(RepairRequest request,string format,byte[] bytes,Action<RepairProgress>progress){
   request.Tools=request.Tools??ToolSettings.Bundled();
   var result=new RepairResult{InputPath=request.InputPath,MediaType="image"};
   result.Diagnosis.Format=format;
   result.Diagnosis.ChecksScope="格式头、受支持像素范围与重新读取；不能证明全部原始内容完整。";
   if(progress!=null)progress(new RepairProgress{Stage="diagnose",Message="正在检查 "+format+" 结构与像素",Percent=15});
   SafeFiles.CheckOperation(request);
   if(format=="HEIC")return HeifRepair.Repair(request,bytes,progress);
   if(format=="TIFF")return TiffPages.Process(request,progress);
   if(format=="WebP"&&AnimatedImages.IsAnimatedWebp(bytes))return AnimatedImages.Process(request,bytes,progress);
   if(request.Operation=="animation-frames")throw new NotSupportedException("静态WebP及其他格式的序列导出尚未支持。");
   // Snapshot of the input taken before any work; every AssertUnchanged call compares against it.
   var source=new SourceIdentity(request.InputPath);
   using(var work=new JobWorkspace(request.OutputDirectory,request.WorkspaceId)){
    var candidate=work.FilePath("candidate"+(format=="BMP"?".bmp":format=="TIFF"?".tif":".webp"));
    try{
     if(format=="BMP")RepairBmp(request,result,bytes,candidate);
     else if(format=="TIFF")RepairTiff(request,result,bytes,candidate);
     else{
      // changed is true only when the RIFF signature or total-length field differed, because
      // WebpStructure rewrites nothing else.
      int width,height;var normalized=WebpStructure(bytes,out width,out height);bool changed=!normalized.SequenceEqual(bytes);
      if(changed)Diagnostics.Add(result,"WEBP_CONTAINER_INVALID","WebP RIFF 头或总长度异常","所有块边界完整，头部签名或总长度与实际文件不符。","完整像素严格解码通过后才能另存修复结构。","observed","warning","original");
      // In diagnose mode a bad container is reported as Partial before any pixel decoding, so
      // FFmpeg never runs.
      if(changed&&request.Operation=="diagnose"){result.State=RecoveryState.Partial;result.Message="WebP 容器头部异常，尚未验证像素。";return result;}
      File.WriteAllBytes(candidate,normalized);var validated=WebpPixels(request,candidate,width,height,work);result.Width=width;result.Height=height;
      // An intact container needs no output: the result is Healthy and the candidate is never
      // promoted.
      if(!changed){SafeFiles.CheckOperation(request);result.State=RecoveryState.Healthy;result.Verified=true;result.Message="静态 WebP 结构与像素解码通过，无需修复。";source.AssertUnchanged();return result;}
      // The PNG is decoded once more as proof, but the file promoted later is the normalized WebP
      // candidate, not this PNG.
      result.State=RecoveryState.RecoveredReadable;result.Method="WebP RIFF structure";result.Message="WebP 容器结构已修复，原编码数据保持不变并严格解码通过。";using(ImageRepair.Decode(File.ReadAllBytes(validated))){}
     }
     SafeFiles.CheckOperation(request);
     // Promotion is skipped when no candidate was written, as for a healthy BMP or a diagnose run,
     // or when the state is Failed. WebP is not re-read here because WebpPixels already decoded
     // the same candidate, and its PreviewPath stays unset.
     if(File.Exists(candidate)&&result.State!=RecoveryState.Failed&&request.Operation!="diagnose"){if(progress!=null)progress(new RepairProgress{Stage="validate",Message="正在重新读取 "+format+" 输出",Percent=85});if(format=="TIFF")ReadTiff(File.ReadAllBytes(candidate),result);else if(format=="BMP")using(var check=ImageRepair.Decode(File.ReadAllBytes(candidate))){result.Width=check.Width;result.Height=check.Height;}source.AssertUnchanged();SafeFiles.CheckOperation(request);result.OutputPath=SafeFiles.Promote(candidate,request.InputPath,request.OutputDirectory,Path.GetExtension(candidate));result.OutputBytes=new FileInfo(result.OutputPath).Length;result.Verified=true;if(format!="WebP")result.PreviewPath=result.OutputPath;}source.AssertUnchanged();return result;
    }catch(NotSupportedException x){return Unsupported(result,x.Message);}
    catch(Exception x)when(x is InvalidDataException||x is ArgumentException||x is ExternalException){Diagnostics.Add(result,"IMAGE_PAYLOAD_UNREADABLE",format+" 未取得可靠像素","头部、像素范围或严格读取未通过检查。","保留原件，关键像素或目录缺失时不猜测重建。","observed","error","original");result.State=RecoveryState.Failed;result.Verified=false;result.Message=format+" 关键像素或目录无法验证，未导出。";return result;}
   }
  }
  /// <summary>
  /// Info-level severity keeps a variant the code cannot read from being reported as damage.
  /// </summary>
  static RepairResult Unsupported(RepairResult result,string message){result.State=RecoveryState.Unsupported;result.Message=message;Diagnostics.Add(result,"IMAGE_VARIANT_UNSUPPORTED","图片格式或变体暂不支持",message,"保留原件并使用对应格式工具检查；不据此判断损坏。","observed","info","original");return result;}
  /// <summary>
  /// Reads size bytes at offset as an unsigned integer, least-significant byte first when little is
  /// set; for example, little-endian 36 00 00 00 gives 54. A read past the array throws
  /// InvalidDataException, which Repair turns into Failed.
  /// </summary>
  static uint Number(byte[] bytes,int offset,bool little=true,int size=4){if(offset<0||offset>bytes.Length-size)throw new InvalidDataException();uint value=0;for(int i=0;i<size;i++)value=(value<<8)|bytes[offset+(little?size-i-1:i)];return value;}
  /// <summary>
  /// Writes all four bytes of value in the chosen byte order, the inverse of Number with size 4.
  /// </summary>
  static void Put(byte[] bytes,int offset,uint value,bool little=true){for(int i=0;i<4;i++)bytes[offset+(little?i:3-i)]=(byte)(value>>(8*i));}
  /// <summary>
  /// Rejects zero or negative sizes and anything above 40,000,000 pixels: 8000×5000 passes,
  /// 8001×5000 throws. The long product avoids int overflow.
  /// </summary>
  static void Dimensions(int width,int height){if(width<1||height<1||(long)width*height>40000000)throw new InvalidDataException();}
  static void RepairBmp(RepairRequest request,RepairResult result,byte[] bytes,string candidate){
   // Only 40-byte info headers with one plane, compression 0 and no palette count are handled;
   // other variants become Unsupported rather than Failed.
   if(bytes.Length<54)throw new InvalidDataException();if(Number(bytes,14)!=40||Number(bytes,30)!=0||Number(bytes,26,true,2)!=1||Number(bytes,46)!=0)throw new NotSupportedException("BMP 当前支持40字节头、无调色板的未压缩24/32位图片；其他变体未开放恢复。");
   // A negative height means rows are stored top-down. int.MinValue is rejected because Math.Abs
   // cannot negate it.
   uint widthValue=Number(bytes,18);int heightValue=unchecked((int)Number(bytes,22)),bits=unchecked((int)Number(bytes,28,true,2));if(heightValue==int.MinValue||(bits!=24&&bits!=32))throw new InvalidDataException();int height=Math.Abs(heightValue);Dimensions(unchecked((int)widthValue),height);
   // Rows are padded to four bytes, so width 3 at 24 bits gives (72+31)/32*4 = 12. An offset that
   // is too small or leaves no whole row is replaced by 54 only when the file is exactly header
   // plus all rows. A trailing partial row is dropped from rows.
   int stride=checked((int)((((long)unchecked((int)widthValue)*bits+31)/32)*4));int offset=unchecked((int)Number(bytes,10));if(offset<54||offset>bytes.Length-stride){if(bytes.Length!=54L+(long)stride*height)throw new InvalidDataException();offset=54;}int rows=Math.Min(height,(bytes.Length-offset)/stride);if(rows<1)throw new InvalidDataException();bool partial=rows<height;byte[] output;
   // Healthy requires all rows and signature, size, offset and image-size fields that already
   // match; the image is decoded once and nothing is written.
   if(!partial&&bytes[0]==66&&bytes[1]==77&&Number(bytes,2)==bytes.Length&&Number(bytes,10)==offset&&(Number(bytes,34)==0||Number(bytes,34)==(long)stride*height)){using(var check=ImageRepair.Decode(bytes)){result.Width=check.Width;result.Height=check.Height;}result.State=RecoveryState.Healthy;result.Verified=true;result.PreviewPath=request.InputPath;result.Message="BMP 结构与像素可读取，无需修复。";return;}
   Diagnostics.Add(result,partial?"BMP_ROWS_PARTIAL":"BMP_HEADER_INVALID",partial?"BMP 只保留部分完整像素行":"BMP 头部字段异常","未压缩像素行与标称尺寸已核对。","只导出完整行，缺失像素不补画。","observed","warning","original");
   // In StructureOnly mode a truncated image is refused, ending in the Failed branch.
   if(request.Operation=="diagnose"){result.State=RecoveryState.Partial;result.Message="BMP 结构或像素行不完整。";return;}if(partial&&request.Mode==RepairMode.StructureOnly)throw new InvalidDataException();
   // Example: height 100, stride 12, offset 54 and 539 bytes gives 40 rows, a 534-byte output,
   // height 40 (−40 if top-down) and image size 480. The output is decoded before 64 MiB of
   // headroom is checked and the file is written.
   output=partial?bytes.Take(offset+rows*stride).ToArray():(byte[])bytes.Clone();output[0]=0x42;output[1]=0x4D;Put(output,2,(uint)output.Length);Put(output,10,(uint)offset);Put(output,22,(uint)(heightValue<0?-rows:rows));Put(output,34,(uint)(rows*stride));using(ImageRepair.Decode(output)){}SafeFiles.EnsureSpace(request,output.Length+64L*1024*1024);File.WriteAllBytes(candidate,output);
   // Bottom-up files store the bottom row first, so truncation keeps the bottom of the picture.
   result.State=partial?RecoveryState.Partial:RecoveryState.RecoveredReadable;result.Method=partial?"BMP readable rows":"BMP header structure";result.Message=partial?"已另存完整可读像素行，缺失行未补画。":"BMP 头部已修复并重新读取。";if(partial)result.Warnings.Add("原高度 "+height+"，恢复 "+rows+" 行；保留原图"+(heightValue<0?"顶部":"底部")+"，其余行缺失，完整性未知。");
  }
  /// <summary>
  /// Walks the classic TIFF directory chain and cuts it after the last page whose size and strip or
  /// tile ranges check out.
  /// </summary>
  static void RepairTiff(RepairRequest request,RepairResult result,byte[] bytes,string candidate){
   if(bytes.Length<8)throw new InvalidDataException();bool little=bytes[0]==73&&bytes[1]==73;if(!little&&(bytes[0]!=77||bytes[1]!=77))throw new InvalidDataException();if(Number(bytes,2,little,2)!=42)throw new NotSupportedException("当前支持经典 TIFF，BigTIFF 未开放恢复。");
   // previousLink is the position of the last valid page's next-directory pointer; seen stops a
   // chain that loops back on itself.
   uint next=Number(bytes,4,little);int previousLink=-1,pages=0;bool truncated=false;var seen=new HashSet<uint>();
   while(next!=0){try{if(++pages>32||!seen.Add(next)||next>int.MaxValue)throw new InvalidDataException();int dir=(int)next;int count=(int)Number(bytes,dir,little,2);long link=dir+2+(long)count*12;if(link+4>bytes.Length)throw new InvalidDataException();var fields=new Dictionary<uint,uint[]>();
    // Only width, height, and strip or tile offset and count tags are read, as SHORT (type 3) or
    // LONG (type 4). Values fitting in four bytes sit inline at entry+8, while larger arrays sit
    // at the offset stored there. A repeated tag invalidates the page.
    for(int i=0;i<count;i++){int entry=dir+2+i*12;uint tag=Number(bytes,entry,little,2);if(!new[]{256u,257u,273u,279u,324u,325u}.Contains(tag))continue;int type=(int)Number(bytes,entry+2,little,2),size=type==3?2:type==4?4:0;uint n=Number(bytes,entry+4,little);if(size==0||n<1||n>65536)throw new InvalidDataException();uint data=(long)n*size<=4?(uint)(entry+8):Number(bytes,entry+8,little);if(data>int.MaxValue||data+(long)n*size>bytes.Length)throw new InvalidDataException();var values=new uint[(int)n];for(int j=0;j<n;j++)values[j]=Number(bytes,checked((int)data+j*size),little,size);if(fields.ContainsKey(tag))throw new InvalidDataException();fields[tag]=values;}
    // Strips are used when StripOffsets exists, otherwise tiles; both arrays must have equal
    // lengths.
    if(!fields.ContainsKey(256)||!fields.ContainsKey(257))throw new InvalidDataException();Dimensions(checked((int)fields[256][0]),checked((int)fields[257][0]));uint offsets=(uint)(fields.ContainsKey(273)?273:324),lengths=(uint)(offsets==273?279:325);if(!fields.ContainsKey(offsets)||!fields.ContainsKey(lengths)||fields[offsets].Length!=fields[lengths].Length)throw new InvalidDataException();
    // On any failure the current page is uncounted and the walk stops; for example, a 33rd page
    // trips the limit and leaves pages at 32.
    for(int i=0;i<fields[offsets].Length;i++)if(fields[lengths][i]==0||fields[offsets][i]+(long)fields[lengths][i]>bytes.Length)throw new InvalidDataException();previousLink=(int)link;next=Number(bytes,previousLink,little);}catch(InvalidDataException){truncated=true;pages--;break;}}
   // Writing zero into the last good next-pointer ends the chain there, and ReadTiff must then
   // decode the copy.
   if(previousLink<0)throw new InvalidDataException();var repaired=(byte[])bytes.Clone();if(truncated)Put(repaired,previousLink,0,little);ReadTiff(repaired,result);
   if(!truncated){result.State=RecoveryState.Healthy;result.Verified=true;result.PreviewPath=request.InputPath;result.Message="TIFF 已检查 "+pages+" 个可读取页面，无需修复。";return;}
   Diagnostics.Add(result,"TIFF_DIRECTORY_INCOMPLETE","TIFF 后续目录不可读取","前 "+pages+" 页的目录与像素范围有效，后续目录或像素范围异常。","仅另存前面可验证的页面，其他页面和原始完整范围未知。","observed","warning","original");result.State=RecoveryState.Partial;result.Message="TIFF 可另存前 "+pages+" 页，后续页面不可读取。";if(request.Operation=="diagnose")return;
   SafeFiles.EnsureSpace(request,repaired.Length+64L*1024*1024);File.WriteAllBytes(candidate,repaired);result.Method="TIFF readable pages";result.Warnings.Add("仅修复可读目录链的结束指针，保留前 "+pages+" 页；原页数和后续损失未知，不补造像素或页面。");
  }
  /// <summary>
  /// Draws every page into a 32-bit bitmap so that its pixel data is actually decoded. It allows 1
  /// to 32 pages and at most 40,000,000 pixels in total, and reports the first page's size.
  /// </summary>
  static void ReadTiff(byte[] bytes,RepairResult result){using(var stream=new MemoryStream(bytes))using(var image=Image.FromStream(stream,false,true)){int frames=image.GetFrameCount(FrameDimension.Page);if(frames<1||frames>32)throw new InvalidDataException();long pixels=0;for(int i=0;i<frames;i++){image.SelectActiveFrame(FrameDimension.Page,i);Dimensions(image.Width,image.Height);pixels+=(long)image.Width*image.Height;if(pixels>40000000)throw new InvalidDataException();using(var page=new Bitmap(image.Width,image.Height,PixelFormat.Format32bppArgb))using(var graphics=Graphics.FromImage(page))graphics.DrawImageUnscaled(image,0,0);if(i==0){result.Width=image.Width;result.Height=image.Height;}}}}
  /// <summary>
  /// Validates the chunks after the 12-byte header and returns a copy with the signature and length
  /// rewritten; bytes 0–11 are replaced, never checked.
  /// </summary>
  static byte[] WebpStructure(byte[] bytes,out int width,out int height){
   if(bytes.Length<25)throw new InvalidDataException();width=height=0;int image=0,position=12,canvasWidth=0,canvasHeight=0;
   // An odd-sized payload must be followed by a zero pad byte. If more than 256 chunks exist,
   // position stops short of the end and the check after the loop throws.
   for(int chunks=0;position+8<=bytes.Length&&chunks<256;chunks++){string id=Encoding.ASCII.GetString(bytes,position,4);uint size=Number(bytes,position+4);int payload=position+8;if(size>bytes.Length-payload||payload+size+(size&1)>bytes.Length||((size&1)!=0&&bytes[payload+(int)size]!=0))throw new InvalidDataException();
    if(id=="ANIM"||id=="ANMF")throw new NotSupportedException("WebP 动画暂不支持，当前不只导出首帧冒充完整动画。");
    // VP8X must come first with a 10-byte payload and its animation flag (value 2) clear; canvas
    // sizes are stored minus one.
    if(id=="VP8X"){if(position!=12||size!=10||(bytes[payload]&2)!=0)throw new NotSupportedException("WebP 扩展或动画头暂不支持。");canvasWidth=(int)Number(bytes,payload+4,true,3)+1;canvasHeight=(int)Number(bytes,payload+7,true,3)+1;}
    // Lossless header: signature 0x2f, 14-bit width−1 and height−1, and the top three version bits
    // must be zero.
    if(id=="VP8L"){if(size<5||bytes[payload]!=0x2f)throw new InvalidDataException();uint bits=Number(bytes,payload+1);if(bits>>29!=0)throw new InvalidDataException();width=(int)(bits&0x3fff)+1;height=(int)((bits>>14)&0x3fff)+1;image++;}
    // A clear bit 0 marks a key frame before the 9d 01 2a start code; the low 14 bits hold the
    // size, without the scale bits.
    if(id=="VP8 "){if(size<10||(bytes[payload]&1)!=0||bytes[payload+3]!=0x9d||bytes[payload+4]!=1||bytes[payload+5]!=0x2a)throw new InvalidDataException();width=(int)Number(bytes,payload+6,true,2)&0x3fff;height=(int)Number(bytes,payload+8,true,2)&0x3fff;image++;}
    position=checked(payload+(int)size+(int)(size&1));}
   // Chunks must end exactly at the file end, exactly one image chunk is allowed, and a VP8X
   // canvas must match the image size.
   if(position!=bytes.Length||image!=1||(canvasWidth!=0&&(canvasWidth!=width||canvasHeight!=height)))throw new InvalidDataException();
   // The length field covers all bytes after the first eight: a 1,000-byte file gets 992.
   Dimensions(width,height);var output=(byte[])bytes.Clone();Encoding.ASCII.GetBytes("RIFF").CopyTo(output,0);Encoding.ASCII.GetBytes("WEBP").CopyTo(output,8);Put(output,4,(uint)(output.Length-8));return output;
  }
  /// <summary>
  /// Returns the path of a PNG built from FFmpeg's raw BGRA decode of the first frame.
  /// </summary>
  static string WebpPixels(RepairRequest request,string file,int width,int height,JobWorkspace work){
   // A missing FFmpeg becomes Unsupported. Raw size is width×height×4, for example 100×50 gives
   // 20,000 bytes; twice that plus 64 MiB must be free.
   if(!File.Exists(request.Tools.FfmpegPath))throw new NotSupportedException("静态 WebP 读取需要完整包中的 FFmpeg。");long bytes=(long)width*height*4;SafeFiles.EnsureSpace(request,bytes*2+64L*1024*1024);string raw=work.FilePath("pixels.raw"),png=work.FilePath("pixels.png");
   // -err_detect explode makes decoder errors fatal, and -n refuses to overwrite existing files.
   var args=new[]{"-v","error","-nostdin","-n","-protocol_whitelist","file,pipe","-err_detect","explode","-i",file,"-map","0:v:0","-frames:v","1","-an","-pix_fmt","bgra","-f","rawvideo",raw};var read=VideoRepair.Run(request,request.Tools.FfmpegPath,args,0,"");
   // Any stderr text counts as failure even with exit code 0.
   if(read.ExitCode!=0||!string.IsNullOrWhiteSpace(read.Error)||!File.Exists(raw)||new FileInfo(raw).Length!=bytes)throw new InvalidDataException();
   // 32bppArgb memory is BGRA on little-endian systems, matching FFmpeg's bgra output. Rows are
   // copied one at a time because the bitmap stride may exceed width×4.
   using(var image=new Bitmap(width,height,PixelFormat.Format32bppArgb)){var data=image.LockBits(new Rectangle(0,0,width,height),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);try{using(var stream=File.OpenRead(raw)){var row=new byte[width*4];for(int y=0;y<height;y++){SafeFiles.CheckOperation(request);if(stream.Read(row,0,row.Length)!=row.Length)throw new InvalidDataException();Marshal.Copy(row,0,IntPtr.Add(data.Scan0,y*data.Stride),row.Length);}}}finally{image.UnlockBits(data);}image.Save(png,ImageFormat.Png);}using(ImageRepair.Decode(File.ReadAllBytes(png))){}return png;
  }
  /// <summary>
  /// Accepts files up to 64 MiB. Cancelling token writes the CancellationFile carried by the
  /// request, ignoring IOException. Structure errors are thrown to the caller, since no
  /// RepairResult exists here.
  /// </summary>
  public static string PreviewWebp(string file,string directory,ToolSettings tools,CancellationToken token){token.ThrowIfCancellationRequested();if(new FileInfo(file).Length>64L*1024*1024)throw new InvalidDataException();var request=new RepairRequest{InputPath=file,OutputDirectory=directory,Tools=tools??ToolSettings.Bundled(),TimeoutSeconds=15};SafeFiles.Validate(request);var source=new SourceIdentity(file);int width,height;var normalized=WebpStructure(File.ReadAllBytes(file),out width,out height);using(var work=new JobWorkspace(directory,request.WorkspaceId)){request.CancellationFile=work.FilePath("cancel.flag");using(token.Register(()=>{try{File.WriteAllText(request.CancellationFile,"cancel");}catch(IOException){}})){var container=work.FilePath("preview.webp");File.WriteAllBytes(container,normalized);var decoded=WebpPixels(request,container,width,height,work);token.ThrowIfCancellationRequested();source.AssertUnchanged();return SafeFiles.Promote(decoded,file,directory,".png");}}}
 }
}
