using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Fixer.Core;

namespace Fixer.Tests {
 internal static partial class Program {
  /// <summary>
  /// Incremented outside the code shown here.
  /// </summary>
  static int passed;
  /// <summary>
  /// Scratch directory under which every test here writes its sample and output files.
  /// </summary>
  static string root;
  static bool withoutExternalSamples;
  [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)]static extern bool DeviceIoControl(SafeFileHandle handle,uint code,IntPtr input,uint inputSize,IntPtr output,uint outputSize,out uint returned,IntPtr overlapped);
  /// <summary>
  /// Builds the IHDR payload: width and height through WriteNumber, then bit depth, color type 6
  /// (RGBA), compression 0, filter 0 and the interlace flag.
  /// </summary>
  static byte[] PngHeader(int width,int height,int depth,bool interlace){using(var m=new MemoryStream()){WriteNumber(m,(uint)width);WriteNumber(m,(uint)height);m.Write(new byte[]{(byte)depth,6,0,0,(byte)(interlace?1:0)},0,5);return m.ToArray();}}
  static byte[] PngRaster(int width,int height,int depth,bool interlace,bool compressed) {
   // Each pass is {startX, startY, stepX, stepY}; interlaced images use the seven Adam7 passes,
   // others one pass covering every pixel.
   var passes=interlace?new[]{new[]{0,0,8,8},new[]{4,0,8,8},new[]{0,4,4,8},new[]{2,0,4,4},new[]{0,2,2,4},new[]{1,0,2,2},new[]{0,1,1,2}}:new[]{new[]{0,0,1,1}};
   using(var raw=new MemoryStream()){
    // The pass[0]<width test skips passes with no columns, so a narrow image emits no empty filter
    // rows for them.
    foreach(var pass in passes) for(int y=pass[1];y<height && pass[0]<width;y+=pass[3]){
     // The None filter byte is only written for the compressed form, so the uncompressed return is
     // the bare sample array used as the expected pixels in tests.
     if(compressed) raw.WriteByte(0);
     // Each pixel gets four samples: R=x*6000, G=y*6000, B=0x1234 and A alternating 0 and 0xFFFF
     // in a checkerboard. The high byte is always written and the low byte only at depth 16; for
     // example x=1 gives R=0x1770, written as 0x17,0x70.
     for(int x=pass[0];x<width;x+=pass[2]) foreach(int sample in new[]{x*6000,y*6000,0x1234,(x+y)%2==0?0:0xFFFF}){raw.WriteByte((byte)(sample>>8));if(depth==16)raw.WriteByte((byte)sample);}
    }
    if(!compressed)return raw.ToArray();
    using(var payload=new MemoryStream()){
     // The zlib header goes before the deflate data, which is written with leaveOpen so the
     // payload stream survives disposal of the deflater.
     payload.WriteByte(0x78);payload.WriteByte(0x9C);var bytes=raw.ToArray();
     // Disposing the DeflateStream flushes the final block before the checksum is appended.
     using(var deflate=new DeflateStream(payload,CompressionLevel.Optimal,true))deflate.Write(bytes,0,bytes.Length);
     // Adler-32 over the uncompressed bytes, written as (b<<16)|a; this checksum is the last thing
     // written, which is the byte the badFrame case corrupts.
     uint a=1,b=0;foreach(byte z in bytes){a=(a+z)%65521;b=(b+a)%65521;}WriteNumber(payload,(b<<16)|a);return payload.ToArray();
    }
   }
  }

  /// <summary>
  /// Interlaced images are 9x9 so every Adam7 pass has pixels; others are 2x2.
  /// </summary>
  static byte[] AdvancedPngBytes(int depth=16,bool interlace=false,bool animation=false,bool badFrame=false){
   int width=interlace?9:2,height=interlace?9:2;
   using(var output=new MemoryStream()){
    output.Write(new byte[]{137,80,78,71,13,10,26,10},0,8);
    WriteChunk(output,"IHDR",PngHeader(width,height,depth,interlace));
    if(animation){
     // acTL declares 2 frames and 0 plays. APNG sequence numbers run across fcTL and fdAT, giving
     // 0, 1 and 2 below.
     using(var control=new MemoryStream()){WriteNumber(control,2);WriteNumber(control,0);WriteChunk(output,"acTL",control.ToArray());}
     // The fcTL before IDAT makes the default image frame 0: full canvas with a 25/100 delay,
     // which the tests read as 0.25 s.
     WriteChunk(output,"fcTL",FrameControl(0,width,height,0,0,25,100,0,0));
    }
    WriteChunk(output,"IDAT",PngRaster(width,height,depth,interlace,true));
    if(animation){
     // Frame 1 is a 1x1 rectangle at (1,1) with a 50/100 delay and dispose and blend both set to
     // 1.
     WriteChunk(output,"fcTL",FrameControl(1,1,1,1,1,50,100,1,1));
     // The fdAT payload is sequence number 2 followed by a compressed 1x1 raster. With badFrame,
     // one bit of the final Adler-32 byte is flipped, so the frame data decompresses but fails its
     // checksum.
     using(var sequence=new MemoryStream()){WriteNumber(sequence,2);var frame=PngRaster(1,1,depth,false,true);if(badFrame)frame[frame.Length-1]^=1;sequence.Write(frame,0,frame.Length);WriteChunk(output,"fdAT",sequence.ToArray());}
    }
    WriteChunk(output,"IEND",new byte[0]);return output.ToArray();
   }
  }
  /// <summary>
  /// fcTL payload: sequence, width, height, x and y through WriteNumber, then the delay numerator
  /// and denominator as big-endian 16-bit values, then the dispose and blend bytes.
  /// </summary>
  static byte[] FrameControl(uint sequence,int width,int height,int x,int y,int numerator,int denominator,int dispose,int blend){using(var m=new MemoryStream()){foreach(uint value in new[]{sequence,(uint)width,(uint)height,(uint)x,(uint)y})WriteNumber(m,value);m.Write(new byte[]{(byte)(numerator>>8),(byte)numerator,(byte)(denominator>>8),(byte)denominator,(byte)dispose,(byte)blend},0,6);return m.ToArray();}}
  static void MakePngCases(string directory){
   // Writes the good and broken APNG, plain 16-bit RGBA and Adam7 sample files into the given
   // directory.
   Directory.CreateDirectory(directory);File.WriteAllBytes(Path.Combine(directory,"animation.apng"),AdvancedPngBytes(animation:true));File.WriteAllBytes(Path.Combine(directory,"animation-bad.apng"),AdvancedPngBytes(animation:true,badFrame:true));File.WriteAllBytes(Path.Combine(directory,"rgba16.png"),AdvancedPngBytes());File.WriteAllBytes(Path.Combine(directory,"adam7.png"),AdvancedPngBytes(interlace:true));
  }
  static void RunAdvancedPngTests(){
   // For both storage layouts, a valid file must be Healthy; the file is then cut by 12 bytes, the
   // size of the empty IEND chunk. The repair must verify, keep bit depth 16 at byte 24 (the IHDR
   // depth field) and leave the source hash unchanged. Decoded pixels are compared to the plain
   // row-order raster with the bytes of each 16-bit sample swapped, because the raster stores the
   // high byte first and the decoded buffer is read the other way round, at 8 bytes per pixel.
   Test("16 bit and Adam7 structure recovery preserves precise RGBA samples",()=>{TestTools();foreach(bool interlace in new[]{false,true}){string path=Path.Combine(root,"deep-"+interlace+".png");var valid=AdvancedPngBytes(interlace:interlace);File.WriteAllBytes(path,valid);Equal(RecoveryState.Healthy,RepairEngine.Execute(Request(path)).State);File.WriteAllBytes(path,valid.Take(valid.Length-12).ToArray());string original=Hash(path);var result=RepairEngine.Execute(Request(path));True(result.Verified);Equal(RecoveryState.RecoveredReadable,result.State);Equal(16,File.ReadAllBytes(result.OutputPath)[24]);Equal(original,Hash(path));using(var stream=File.OpenRead(result.OutputPath)){var converted=IndependentDecoder.Create(stream,true).Frames[0];var pixels=new byte[converted.PixelWidth*converted.PixelHeight*8];converted.CopyPixels(pixels,converted.PixelWidth*8,0);var expected=PngRaster(interlace?9:2,interlace?9:2,16,false,false);for(int offset=0;offset<expected.Length;offset+=2){byte value=expected[offset];expected[offset]=expected[offset+1];expected[offset+1]=value;}True(pixels.SequenceEqual(expected));}}});
   // Zeroes the first signature byte and flips a bit at offset 29, just past the IHDR payload;
   // repair must still verify and keep depth 16. An 8-bit interlaced file must come out Healthy at
   // 9x9.
   Test("advanced PNG signature CRC and eight bit interlaced output are verified",()=>{string path=Path.Combine(root,"png-header-crc.png");var deep=AdvancedPngBytes(16);deep[0]=0;deep[29]^=0x04;File.WriteAllBytes(path,deep);var result=RepairEngine.Execute(Request(path));True(result.Verified);Equal(16,File.ReadAllBytes(result.OutputPath)[24]);File.WriteAllBytes(path,AdvancedPngBytes(8,true));result=RepairEngine.Execute(Request(path));Equal(RecoveryState.Healthy,result.State);Equal(9,result.Width);Equal(9,result.Height);});
   // The first 45 bytes end inside the image data, so no output may be produced. The bad-checksum
   // animation, in diagnose mode, must report Partial with one verified frame and write nothing.
   Test("advanced PNG refuses truncated passes and incorrect compressed checksum",()=>{var interlaced=AdvancedPngBytes(16,true);string path=Path.Combine(root,"adam7-broken.png");File.WriteAllBytes(path,interlaced.Take(45).ToArray());var result=RepairEngine.Execute(Request(path));True(!result.Verified);Equal("",result.OutputPath);File.WriteAllBytes(path,AdvancedPngBytes(animation:true,badFrame:true));var diagnose=Request(path);diagnose.Operation="diagnose";result=RepairEngine.Execute(diagnose);Equal(RecoveryState.Partial,result.State);Equal(1,result.Sequence.Frames.Count(frame=>frame.Verified));Equal("",result.OutputPath);});
   // Covers diagnose, export of both frames with their timing, offset and depth, source-hash
   // preservation and reports that leak neither path. A truncated copy must then be repaired into
   // a file whose two frames still verify.
   Test("APNG all frames retain delays offsets transparency depth and independent rectangles",()=>{string path=Path.Combine(root,"animation.apng");var valid=AdvancedPngBytes(animation:true);File.WriteAllBytes(path,valid);var request=Request(path);request.Operation="diagnose";var result=RepairEngine.Execute(request);Equal(RecoveryState.Healthy,result.State);Equal(2,result.Sequence.Frames.Count);Equal("",result.OutputPath);request.Operation="animation-frames";string originalHash=Hash(path);result=RepairEngine.Execute(request);True(result.Verified);Equal(2,result.Exports.Count);Equal(.25,result.Sequence.Frames[0].DelaySeconds);Equal(.5,result.Sequence.Frames[1].DelaySeconds);Equal(1,result.Sequence.Frames[1].X);Equal(1,result.Sequence.Frames[1].Y);Equal(16,result.Sequence.Frames[1].BitDepth);Equal(originalHash,Hash(path));foreach(var frame in result.Sequence.Frames){True(frame.Verified&&File.Exists(frame.Path));Equal(RecoveryState.Healthy,RepairEngine.Execute(Request(frame.Path)).State);}var report=Json.Serialize(RecoveryReports.Create(new[]{result}));True(!report.Contains(path));True(!report.Contains(result.OutputPath));File.WriteAllBytes(path,valid.Take(valid.Length-12).ToArray());request.Operation="repair";result=RepairEngine.Execute(request);Equal(RecoveryState.RecoveredReadable,result.State);Equal("APNG structure",result.Method);var reopened=Request(result.OutputPath);reopened.Operation="diagnose";Equal(2,RepairEngine.Execute(reopened).Sequence.Frames.Count(frame=>frame.Verified));});
   // A corrupt frame 1 must give Partial with one export and an empty path for that frame. Trial
   // mode must only list verified frame paths that exist on disk.
   Test("APNG broken frame is not silently replaced or called a complete animation",()=>{string path=Path.Combine(root,"bad-animation.apng");File.WriteAllBytes(path,AdvancedPngBytes(animation:true,badFrame:true));var request=Request(path);var result=RepairEngine.Execute(request);Equal(RecoveryState.Partial,result.State);Equal(1,result.Exports.Count);True(!result.Sequence.Frames[1].Verified);Equal("",result.Sequence.Frames[1].Path);Equal("APNG verified rectangles",result.Method);request.Operation="trial";result=RepairEngine.Execute(request);True(result.Verified);True(result.Trials.All(candidate=>candidate.Result.Sequence.Frames.Where(frame=>frame.Verified&&frame.Path.Length>0).All(frame=>File.Exists(frame.Path))));});
   // Walks chunks from offset 8, stepping 12 plus the length to skip the length, type and CRC
   // fields, until it reaches fdAT. The cut at offset+15 keeps its 8-byte header and 7 data bytes,
   // while acTL still declares 2 frames.
   Test("APNG truncated later frame preserves only independently readable earlier data",()=>{string path=Path.Combine(root,"truncated-animation.png");var valid=AdvancedPngBytes(animation:true);int offset=8;while(Encoding.ASCII.GetString(valid,offset+4,4)!="fdAT")offset+=12+((valid[offset]<<24)|(valid[offset+1]<<16)|(valid[offset+2]<<8)|valid[offset+3]);File.WriteAllBytes(path,valid.Take(offset+15).ToArray());var result=RepairEngine.Execute(Request(path));Equal(RecoveryState.Partial,result.State);Equal(1,result.Exports.Count);Equal(2,result.Sequence.DeclaredFrames);True(!result.Sequence.Frames[1].Verified);});
   // In the second fcTL, offset+11 is the low byte of its sequence number; setting it to 5 breaks
   // the 0,1,2 order. Ordering and all timings must then be reported unknown, though both
   // rectangles are exported.
   Test("APNG unreadable control sequence never asserts original timing",()=>{string path=Path.Combine(root,"unknown-order.apng");var valid=AdvancedPngBytes(animation:true);int offset=8,seen=0;while(offset+12<valid.Length){int length=(valid[offset]<<24)|(valid[offset+1]<<16)|(valid[offset+2]<<8)|valid[offset+3];if(Encoding.ASCII.GetString(valid,offset+4,4)=="fcTL"&&++seen==2){valid[offset+11]=5;break;}offset+=12+length;}File.WriteAllBytes(path,valid);var result=RepairEngine.Execute(Request(path));Equal(RecoveryState.Partial,result.State);Equal(2,result.Exports.Count);True(!result.Sequence.OrderingKnown);True(result.Sequence.Frames.All(frame=>!frame.TimingKnown));Equal("APNG verified rectangles",result.Method);});
   // The progress callback writes the cancellation flag once a publish message ends in "2". The
   // output directory, seeded with prior.txt, must then hold exactly one file; the flag file is
   // removed afterwards.
   Test("APNG cancellation after a published rectangle preserves prior user files",()=>{string path=Path.Combine(root,"cancel-animation.apng");string output=Path.Combine(root,"png-cancel");var valid=AdvancedPngBytes(animation:true);File.WriteAllBytes(path,valid);Directory.CreateDirectory(output);File.WriteAllText(Path.Combine(output,"prior.txt"),"keep");var request=Request(path);request.OutputDirectory=output;request.Operation="animation-frames";request.CancellationFile=Path.Combine(root,"png-cancel.flag");var result=RepairEngine.Execute(request,update=>{if(update.Stage=="image-publish"&&update.Message.EndsWith("2"))File.WriteAllText(request.CancellationFile,"cancel");});Equal(RecoveryState.Cancelled,result.State);Equal(1,Directory.GetFiles(output).Length);File.Delete(request.CancellationFile);});
  }

  /// <summary>
  /// Packs fixed 3-bit LZW codes least-significant-bit first for a minimum code size of 2. A clear
  /// code (4) comes before every pixel so the width never grows, and 5 ends the data. The broken
  /// form emits 7, which is undefined right after a clear because 6 is the next free code.
  /// </summary>
  static byte[] GifCodes(byte[] pixels,bool broken){
   using(var stream=new MemoryStream()){
    uint buffer=0;int bits=0;Action<int> write=code=>{
     // Moves complete bytes out of the bit buffer and keeps the leftover bits for the next code.
     buffer|=(uint)(code<<bits);bits+=3;while(bits>=8){stream.WriteByte((byte)buffer);buffer>>=8;bits-=8;}};
    foreach(byte pixel in pixels){write(4);write(broken?7:pixel);}write(5);if(bits>0)stream.WriteByte((byte)buffer);return stream.ToArray();
   }
  }
  static byte[] AnimatedGifBytes(bool broken=false,bool control=true){
   using(var stream=new MemoryStream()){
    using(var writer=new BinaryWriter(stream,Encoding.ASCII,true)){
     // Logical screen of 2x2 with flags 0x81: a global table of 4 entries (black, red, green,
     // blue) in 12 bytes, background 0, aspect 0.
     writer.Write(Encoding.ASCII.GetBytes("GIF89a"));writer.Write((ushort)2);writer.Write((ushort)2);writer.Write((byte)0x81);writer.Write((byte)0);writer.Write((byte)0);writer.Write(new byte[]{0,0,0,255,0,0,0,255,0,0,0,255});
     for(int frame=0;frame<2;frame++){
      // Graphic control extension with packed byte 5 (disposal 1 plus the transparency flag), a
      // delay of 25 or 50 hundredths and transparent index 0.
      if(control)writer.Write(new byte[]{0x21,0xF9,4,5,(byte)(frame==0?25:50),0,0,0});
      // Frame 0 covers the 2x2 screen at (0,0); frame 1 is 1x1 at (1,1); there is no local color
      // table.
      writer.Write((byte)0x2C);writer.Write((ushort)(frame==0?0:1));writer.Write((ushort)(frame==0?0:1));writer.Write((ushort)(frame==0?2:1));writer.Write((ushort)(frame==0?2:1));writer.Write((byte)0);
      // Minimum code size 2, then a single sub-block whose length byte is the code count, then the
      // 0 terminator.
      writer.Write((byte)2);var codes=GifCodes(frame==0?new byte[]{1,2,3,0}:new byte[]{1},broken&&frame==1);writer.Write((byte)codes.Length);writer.Write(codes);writer.Write((byte)0);
     }
     writer.Write((byte)0x3B);return stream.ToArray();
    }
   }
  }
  static byte[] AnimatedWebpBytes(bool broken=false){
   // Reads a little-endian 32-bit value from bytes 21-24 of the static sample; width and height
   // are its low and next 14-bit fields plus one.
   var static_=SyntheticSamples.WebpBytes();int raw=static_[21]|(static_[22]<<8)|(static_[23]<<16)|(static_[24]<<24);
   int width=1+(raw&16383),height=1+((raw>>14)&16383);
   using(var output=new MemoryStream()){
    // 12 zero bytes reserve the RIFF header, which is filled in once the total length is known.
    // VP8X flags 0x12 set the alpha and animation bits.
    output.Write(new byte[12],0,12);var extended=new byte[10];extended[0]=0x12;Write24(extended,4,width+1);Write24(extended,7,height-1);RiffChunk(output,"VP8X",extended);
    RiffChunk(output,"ANIM",new byte[6]);
    for(uint frame=0;frame<2;frame++){
     // ANMF header: bytes 0-2 take the frame index, 6-11 width-1 and height-1, 12-14 a duration of
     // 250 or 500, and byte 15 the frame index.
     var header=new byte[16];Write24(header,0,(int)frame);Write24(header,6,width-1);Write24(header,9,height-1);Write24(header,12,frame==0?250:500);header[15]=(byte)frame;
     // The frame body is the static file minus its 12-byte RIFF header; the broken second frame
     // keeps only the first 8 bytes (chunk type and size) and zeroes the rest.
     var animation=static_.Skip(12).ToArray();if(broken&&frame==1)Array.Clear(animation,8,animation.Length-8);
     RiffChunk(output,"ANMF",header.Concat(animation).ToArray());
    }
    // The RIFF size field counts everything after the first 8 bytes.
    var result=output.ToArray();Encoding.ASCII.GetBytes("RIFF").CopyTo(result,0);BitConverter.GetBytes(result.Length-8).CopyTo(result,4);Encoding.ASCII.GetBytes("WEBP").CopyTo(result,8);return result;
   }
  }
  /// <summary>
  /// Writes the low three bytes of value little-endian, dropping higher bits.
  /// </summary>
  static void Write24(byte[] bytes,int p,int value){for(int i=0;i<3;i++)bytes[p+i]=(byte)(value>>(i*8));}
  /// <summary>
  /// Chunk layout is type, 32-bit length, data, and a pad byte for odd lengths that the length
  /// field does not count.
  /// </summary>
  static void RiffChunk(Stream stream,string type,byte[] data){var header=Encoding.ASCII.GetBytes(type).Concat(BitConverter.GetBytes(data.Length)).ToArray();stream.Write(header,0,8);stream.Write(data,0,data.Length);if((data.Length&1)!=0)stream.WriteByte(0);}
  static void MakeAnimatedCases(string directory){
   Directory.CreateDirectory(directory);
   File.WriteAllBytes(Path.Combine(directory,"animation.gif"),AnimatedGifBytes());
   File.WriteAllBytes(Path.Combine(directory,"animation.webp"),AnimatedWebpBytes());
   File.WriteAllBytes(Path.Combine(directory,"bad-animation.gif"),AnimatedGifBytes(true));
   File.WriteAllBytes(Path.Combine(directory,"bad-animation.webp"),AnimatedWebpBytes(true));
  }
 }
}
