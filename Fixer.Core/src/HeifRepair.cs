/*
 * Checks that a HEIF/HEIC file's primary image is an unencrypted HEVC item with a narrow set of
 * verified properties, and repairs one defect: a top-level mdat whose declared size runs past the
 * end of the data. Inspect walks the box tree through Boxes, Field and U32 and returns the primary
 * item's id, size and rotation; Boxes may rewrite that mdat size inside the array it parses.
 * Pixels then has ffprobe and ffmpeg decode exactly the pitm item and checks it against the parsed
 * size. Repair promotes a repaired .heic, and Preview exports a rotated PNG.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Fixer.Core
{
    public static class HeifRepair
    {
        private static uint U32(byte[] b,int p)
        { if(p<0||p+4L>b.Length) throw new InvalidDataException("HEIF字段越界。"); return ((uint)b[p]<<24)|((uint)b[p+1]<<16)|((uint)b[p+2]<<8)|b[p+3]; }
        /// <summary>
        /// Writes n as four big-endian bytes with no range check of its own; its one caller, Boxes,
        /// writes where U32 has just read.
        /// </summary>
        private static void Put(byte[] b,int p,uint n)
        { for(int a=0;a<4;a++) b[p+a]=(byte)(n>>(24-8*a)); }
        /// <summary>
        /// Reads count bytes as a big-endian unsigned value, advancing p and never passing end. A
        /// count of 0 returns 0 without reading, which is how zero-width iloc fields are skipped;
        /// counts above 8 come from 4-bit size nibbles and are refused. E.g. bytes 01 2C with count
        /// 2 give 300.
        /// </summary>
        private static ulong Field(byte[] b,ref int p,int count,int end)
        {
            if(count<0||count>8||p<0||(long)p+count>end) throw new InvalidDataException("HEIF整数越界。");
            ulong v=0;
            for(int a=0;a<count;a++) v=(v<<8)|b[p++];
            return v;
        }
        /// <summary>
        /// Splits b[start..end) into boxes by their 32-bit size and type headers, at most 4096 of
        /// them. Sizes 0 and 1 and any overrun are refused, except that with tail set an
        /// overrunning mdat is cut to end and the new size written into b. E.g. an mdat at 1000
        /// declaring 5000 in a 4000-byte range becomes 3000, after which p equals end, so only a
        /// final box can change.
        /// </summary>
        internal static List<IsoBox> Boxes(byte[] b,int start,int end,bool tail=false)
        {
            List<IsoBox> values=new List<IsoBox>(); int p=start;
            while(p<end)
            {
                if(p+8L>end||values.Count>=4096) throw new InvalidDataException("HEIF块头不足或超限。");
                uint size=U32(b,p); string type=Encoding.ASCII.GetString(b,p+4,4);
                if(size<8||p+size>end)
                {
                    if(tail&&type=="mdat"&&size>8&&p+size>end) { size=(uint)(end-p); Put(b,p,size); }
                    else throw new InvalidDataException("HEIF块范围异常。");
                }
                values.Add(new IsoBox{Start=p,End=p+(int)size,Type=type}); p+=(int)size;
            }
            return values;
        }
        internal static HeifImage Inspect(byte[] b)
        {
            if(b.Length<20||Encoding.ASCII.GetString(b,4,4)!="ftyp") throw new NotSupportedException("HEIF格式头不足，未取得受支持主图。");
            List<IsoBox> top=Boxes(b,0,b.Length,true);
            IsoBox meta=top.SingleOrDefault(x=>x.Type=="meta");
            if(meta==null) throw new NotSupportedException("HEIF缺少完整主图目录。");
            // meta is a full box: version 0 is required, and its children start after the version
            // and three flag bytes; a repeated meta, pitm, iloc, iprp or iinf makes
            // SingleOrDefault throw InvalidOperationException.
            if(b[meta.Data]!=0) throw new NotSupportedException("HEIF目录版本暂不支持。");
            List<IsoBox> metaChildren=Boxes(b,meta.Data+4,meta.End);
            IsoBox pitm=metaChildren.SingleOrDefault(x=>x.Type=="pitm"); IsoBox iloc=metaChildren.SingleOrDefault(x=>x.Type=="iloc");
            IsoBox iprp=metaChildren.SingleOrDefault(x=>x.Type=="iprp"); IsoBox iinf=metaChildren.SingleOrDefault(x=>x.Type=="iinf");
            if(pitm==null||iloc==null||iprp==null||iinf==null) throw new InvalidDataException("HEIF主图目录不完整。");
            // Version 0 of pitm stores a 16-bit item id and later versions a 32-bit one; the iinf
            // entry count widens the same way.
            int p=pitm.Data+4; uint primary=(uint)Field(b,ref p,b[pitm.Data]==0?2:4,pitm.End);
            p=iinf.Data+4; int count=(int)Field(b,ref p,b[iinf.Data]==0?2:4,iinf.End);
            List<IsoBox> entries=Boxes(b,p,iinf.End);
            if(entries.Count!=count||count>1024) throw new InvalidDataException("HEIF图像条目数量异常。");
            bool found=false;
            foreach(IsoBox entry in entries)
            {
                if(entry.Type!="infe") throw new NotSupportedException("HEIF条目格式不支持。");
                // Every entry must be infe version 2 or 3: a 2- or 4-byte item id, a 2-byte
                // protection index, then the four-letter item type, which for the primary must be
                // hvc1 with protection 0.
                int ev=b[entry.Data]; if(ev!=2&&ev!=3) throw new NotSupportedException("HEIF条目版本不支持。");
                p=entry.Data+4; uint id=(uint)Field(b,ref p,ev==2?2:4,entry.End); int protection=(int)Field(b,ref p,2,entry.End);
                if(p+4>entry.End) throw new InvalidDataException("HEIF条目类型不足。");
                if(id==primary) { if(protection!=0||Encoding.ASCII.GetString(b,p,4)!="hvc1") throw new NotSupportedException("目前支持未加密的直接HEVC主图；网格、派生或其他主图尚不支持。"); found=true; }
            }
            if(!found) throw new InvalidDataException("HEIF主图条目不存在。");
            IsoBox iref=metaChildren.SingleOrDefault(x=>x.Type=="iref");
            if(iref!=null)
            {
                if(Boxes(b,iref.Data+4,iref.End).Any(x=>x.Type=="auxl"||x.Type=="dimg"))
                    throw new NotSupportedException("含辅助图或派生图的HEIF需要进一步验证。");
            }
            // After version and flags come two bytes of 4-bit sizes: offset and length, then base
            // offset and, from version 1, extent index. E.g. 0x44 0x00 means 4-byte offsets and
            // lengths and no base offset.
            p=iloc.Data; int version=b[p]; if(version>2) throw new NotSupportedException("HEIF位置版本不支持。"); p+=4;
            int sizes=(int)Field(b,ref p,1,iloc.End), bases=(int)Field(b,ref p,1,iloc.End);
            int offSize=sizes>>4, lenSize=sizes&15, baseSize=bases>>4, indexSize=version==0?0:bases&15;
            count=(int)Field(b,ref p,version<2?2:4,iloc.End);
            if(count>1024||lenSize==0) throw new InvalidDataException("HEIF位置数量或长度不足。");
            bool primaryRange=false;
            for(int i=0;i<count;i++)
            {
                uint id=(uint)Field(b,ref p,version<2?2:4,iloc.End);
                // Construction method exists only from version 1; only method 0 with data
                // reference index 0, meaning offsets into this file, is accepted.
                int method=version==0?0:(int)Field(b,ref p,2,iloc.End)&15;
                if(method!=0||Field(b,ref p,2,iloc.End)!=0) throw new NotSupportedException("目前只支持本文件mdat位置，外部及idat数据不支持。");
                ulong baseOffset=Field(b,ref p,baseSize,iloc.End); int extents=(int)Field(b,ref p,2,iloc.End);
                if(extents<1||extents>64) throw new InvalidDataException("HEIF数据范围数量异常。");
                for(int n=0;n<extents;n++)
                {
                    if(indexSize>0) Field(b,ref p,indexSize,iloc.End);
                    ulong relative=Field(b,ref p,offSize,iloc.End), length=Field(b,ref p,lenSize,iloc.End);
                    ulong position=checked(baseOffset+relative);
                    // Every extent of every item must be nonempty and sit inside one top-level
                    // mdat payload, using the shortened mdat if Boxes cut it. E.g. with a payload
                    // from 1008 to 4000, offset 1008 and length 2992 pass but length 2993 fails.
                    if(length==0||position>(ulong)b.Length||length>(ulong)(b.Length-(long)position)||!top.Any(x=>x.Type=="mdat"&&position>=(ulong)x.Data&&position+length<=(ulong)x.End))
                        throw new InvalidDataException("HEIF压缩载荷不完整或不属于媒体块。");
                    if(id==primary) primaryRange=true;
                }
            }
            if(!primaryRange||p!=iloc.End) throw new InvalidDataException("HEIF主图位置缺失或位置结构异常。");
            HeifImage image=new HeifImage{Id=primary}; List<IsoBox> ip=Boxes(b,iprp.Data,iprp.End);
            IsoBox ipco=ip.Single(x=>x.Type=="ipco"), ipma=ip.Single(x=>x.Type=="ipma");
            List<IsoBox> properties=Boxes(b,ipco.Data,ipco.End); p=ipma.Data+4; int associations=(int)Field(b,ref p,4,ipma.End);
            if(associations>1024) throw new InvalidDataException(); bool seen=false;
            for(int i=0;i<associations;i++)
            {
                uint id=(uint)Field(b,ref p,b[ipma.Data]==0?2:4,ipma.End); int pairs=(int)Field(b,ref p,1,ipma.End);
                for(int j=0;j<pairs;j++)
                {
                    // Bit 0 of ipma's flags selects 16-bit entries; the top bit of each entry is
                    // the essential flag, masked off to leave a 1-based ipco index, so byte 0x83
                    // is index 3. Index 0 is skipped, and indexes are range-checked for every item
                    // though only the primary's are examined.
                    int index=(int)Field(b,ref p,(b[ipma.Data+3]&1)!=0?2:1,ipma.End)&((b[ipma.Data+3]&1)!=0?0x7fff:0x7f);
                    if(index==0) continue; if(index>properties.Count) throw new InvalidDataException("HEIF属性索引越界。");
                    if(id!=primary) continue; IsoBox box=properties[index-1];
                    // hvcC must be at least 23 bytes and marks the configuration as seen; ispe is
                    // version and flags then 32-bit width and height, where a value above int
                    // range throws OverflowException; irot keeps a code from 0 to 3; any property
                    // type not listed here is refused.
                    if(box.Type=="hvcC") { if(box.End-box.Data<23) throw new InvalidDataException(); seen=true; }
                    else if(box.Type=="ispe") { if(box.End-box.Data!=12) throw new InvalidDataException(); image.Width=checked((int)U32(b,box.Data+4)); image.Height=checked((int)U32(b,box.Data+8)); }
                    else if(box.Type=="irot") { if(box.End-box.Data!=1||b[box.Data]>3) throw new InvalidDataException(); image.Rotation=b[box.Data]; }
                    else if(box.Type=="pixi")
                    {
                        if(box.End-box.Data!=8||b[box.Data]!=0||b[box.Data+4]!=3||b[box.Data+5]!=8||b[box.Data+6]!=8||b[box.Data+7]!=8)
                            throw new NotSupportedException("像素位深声明需为已验证的8位三通道SDR；其他配置尚不支持。");
                    }
                    else if(box.Type=="colr")
                    {
                        int q=box.Data; if(box.End-q<11||Encoding.ASCII.GetString(b,q,4)!="nclx") throw new NotSupportedException("ICC或未验证色彩配置暂不支持。");
                        q+=4; int primaries=(int)Field(b,ref q,2,box.End), transfer=(int)Field(b,ref q,2,box.End), matrix=(int)Field(b,ref q,2,box.End);
                        // && binds tighter than ||, so each code is tested on its own list:
                        // primaries and matrix must be 1, 2 or 6, and transfer may also be 13.
                        if(primaries!=1&&primaries!=2&&primaries!=6||transfer!=1&&transfer!=2&&transfer!=6&&transfer!=13||matrix!=1&&matrix!=2&&matrix!=6) throw new NotSupportedException("HDR或其他色彩配置尚未验证。");
                    }
                    else
                    {
                        // Unknown primary-image properties can change whether
                        // the pixels below are the intended representation.
                        // Do not decode or export them merely because the
                        // container and known properties were understood.
                        throw new NotSupportedException("主图属性 " + box.Type + " 尚未验证，不导出不确定画面。");
                    }
                }
            }
            // Needs an hvcC and a positive ispe of at most 40,000,000 pixels; a missing ispe
            // leaves width 0, and the long product keeps 50000 × 50000 from wrapping.
            if(!seen||image.Width<1||image.Height<1||(long)image.Width*image.Height>40000000L) throw new InvalidDataException("HEIF编码配置或主图尺寸无效。");
            return image;
        }
        /// <summary>
        /// A nonzero exit code or any stderr text from either tool counts as failure, and a decoded
        /// frame whose size differs from ispe is refused.
        /// </summary>
        internal static string Pixels(RepairRequest request,string file,HeifImage image,JobWorkspace work,bool strictSdr=false)
        {
            ProcessResult probe=VideoRepair.Run(request,request.Tools.FfprobePath,new[]{"-v","error","-show_entries","stream=index,id,pix_fmt,color_transfer,color_primaries,color_space","-of","json",file},0,"");
            if(probe.ExitCode!=0||!string.IsNullOrWhiteSpace(probe.Error)) throw new InvalidDataException("HEIF主图探测失败。");
            Dictionary<string,object> root=Json.Deserialize<Dictionary<string,object>>(probe.Output); int source=-1;
            foreach(Dictionary<string,object> stream in (System.Collections.IEnumerable)root["streams"])
            {
                string s=Convert.ToString(stream["id"],CultureInfo.InvariantCulture);
                uint id=s.StartsWith("0x",StringComparison.OrdinalIgnoreCase)?uint.Parse(s.Substring(2),NumberStyles.HexNumber,CultureInfo.InvariantCulture):uint.Parse(s,CultureInfo.InvariantCulture);
                if(id!=image.Id) continue;
                if(!new[]{"yuv420p","yuv422p","yuv444p"}.Contains(Convert.ToString(stream["pix_fmt"],CultureInfo.InvariantCulture))) throw new NotSupportedException("目前仅验证8位SDR主图。");
                if(strictSdr)
                {
                    foreach(string key in new[]{"color_transfer","color_primaries","color_space"})
                    {
                        object raw; string value=stream.TryGetValue(key,out raw)?Convert.ToString(raw,CultureInfo.InvariantCulture):"unknown";
                        // With strictSdr each colour tag, treated as unknown when absent, must be
                        // unspecified or a listed SDR value, and the sRGB transfer iec61966-2-1 is
                        // allowed for transfer only.
                        if(!new[]{"unknown","unspecified","bt709","bt470bg","smpte170m"}.Contains(value) && !(key=="color_transfer"&&value=="iec61966-2-1")) throw new NotSupportedException("HEVC载荷声明了未支持的色彩或HDR配置。");
                    }
                }
                source=Convert.ToInt32(stream["index"],CultureInfo.InvariantCulture);
            }
            if(source<0) throw new InvalidDataException("未找到pitm指定主图，拒绝使用缩略图代替。");
            string bmp=work.FilePath("heif-pixels.bmp");
            // Reserves 12 bytes per pixel plus 64 MiB, e.g. 4000 × 3000 asks for 144,000,000 +
            // 67,108,864 = 211,108,864 bytes.
            SafeFiles.EnsureSpace(request,(long)image.Width*image.Height*12L+64L*1024*1024);
            // -n refuses to overwrite, the whitelist limits input to files and pipes, -xerror with
            // -err_detect explode turns any decode error into failure, and -noautorotate leaves
            // rotation to the irot step below.
            ProcessResult decoded=VideoRepair.Run(request,request.Tools.FfmpegPath,new[]{"-v","error","-nostdin","-n","-protocol_whitelist","file,pipe","-xerror","-err_detect","explode","-noautorotate","-i",file,"-map","0:"+source,"-frames:v","1","-c:v","bmp",bmp},0,"");
            if(decoded.ExitCode!=0||!string.IsNullOrWhiteSpace(decoded.Error)||!File.Exists(bmp)) throw new InvalidDataException("HEIF主图严格读取失败。");
            string output=work.FilePath("heif-preview.png");
            using(System.Drawing.Bitmap bitmap=ImageRepair.Decode(File.ReadAllBytes(bmp)))
            {
                if(bitmap.Width!=image.Width||bitmap.Height!=image.Height) throw new InvalidDataException("主图像素尺寸与属性不符。");
                // irot counts quarter turns anticlockwise while RotateFlip turns clockwise, so
                // code 1 maps to 270 and code 3 to 90.
                bitmap.RotateFlip(image.Rotation==1?System.Drawing.RotateFlipType.Rotate270FlipNone:image.Rotation==2?System.Drawing.RotateFlipType.Rotate180FlipNone:image.Rotation==3?System.Drawing.RotateFlipType.Rotate90FlipNone:System.Drawing.RotateFlipType.RotateNoneFlipNone);
                bitmap.Save(output,System.Drawing.Imaging.ImageFormat.Png);
            }
            return output;
        }
        /// <summary>
        /// An unchanged clone is reported Healthy with no output file; a changed one is promoted as
        /// a repaired .heic unless the operation is diagnose, which stops at Partial.
        /// NotSupportedException becomes Unsupported, and InvalidOperation, IndexOutOfRange and
        /// Overflow exceptions become Failed, while InvalidDataException is not caught here and
        /// reaches the caller.
        /// </summary>
        public static RepairResult Repair(RepairRequest request,byte[] bytes,Action<RepairProgress> progress=null)
        {
            RepairResult result=new RepairResult{InputPath=request.InputPath,MediaType="image",Method="HEIF container length repair"}; result.Diagnosis.Format="HEIC";
            SourceIdentity identity=new SourceIdentity(request.InputPath);
            result.Assessment=HeifAssessment.Inspect(bytes); result.Warnings.Add(result.Assessment.Summary);
            try
            {
                // The clone keeps the caller's array intact, since Boxes writes a shortened mdat
                // size into the array it parses; any byte difference marks a repair.
                byte[] copy=(byte[])bytes.Clone(); HeifImage item=Inspect(copy); item.Changed=!copy.SequenceEqual(bytes);
                using(JobWorkspace work=new JobWorkspace(request.OutputDirectory,request.WorkspaceId))
                {
                    string candidate=work.FilePath("image.heic"); File.WriteAllBytes(candidate,copy);
                    Pixels(request,candidate,item,work);
                    // Odd irot codes are quarter turns, so the reported size swaps: a 4000 × 3000
                    // ispe with code 1 gives 3000 × 4000.
                    result.Width=item.Rotation%2==0?item.Width:item.Height; result.Height=item.Rotation%2==0?item.Height:item.Width;
                    result.Warnings.Add("只验证pitm直接HEVC主图；辅助图、网格、HDR与ICC暂不支持。未指定色彩的文件以组件默认显示，不能证明原色彩准确。");
                    if(item.Changed&&request.Operation=="diagnose") { result.State=RecoveryState.Partial; result.Message="HEIF末尾媒体块长度异常，完整条目载荷仍存在，可尝试修正。"; identity.AssertUnchanged(); return result; }
                    identity.AssertUnchanged(); SafeFiles.CheckOperation(request); result.Verified=true; result.State=item.Changed?RecoveryState.RecoveredReadable:RecoveryState.Healthy;
                    result.Message=item.Changed?"HEIF媒体块长度已修正，保留原压缩载荷并验证主图。":"已读取pitm指定主图；未发现受支持范围内的结构错误。";
                    if(item.Changed) { result.OutputPath=SafeFiles.Promote(candidate,request.InputPath,request.OutputDirectory,".heic"); result.OutputBytes=new FileInfo(result.OutputPath).Length; }
                }
                return result;
            }
            catch(NotSupportedException ex) { result.State=RecoveryState.Unsupported; result.Message=ex.Message; return result; }
            catch(InvalidOperationException) { result.State=RecoveryState.Failed; result.Message="HEIF主图目录或范围异常，未导出。"; return result; }
            catch(IndexOutOfRangeException) { result.State=RecoveryState.Failed; result.Message="HEIF主图目录或范围异常，未导出。"; return result; }
            catch(OverflowException) { result.State=RecoveryState.Failed; result.Message="HEIF主图目录或范围异常，未导出。"; return result; }
        }
        /// <summary>
        /// Refuses files over 64 MiB and uses a 30-second tool timeout. Inspect works on a
        /// throwaway array, so a shortened mdat is never written and Pixels decodes the file as it
        /// stands; cancelling the token writes the workspace flag file, ignoring any IOException.
        /// </summary>
        public static string Preview(string file,string directory,ToolSettings tools,System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); if(new FileInfo(file).Length>64L*1024*1024) throw new InvalidDataException();
            RepairRequest request=new RepairRequest{InputPath=file,OutputDirectory=directory,Tools=tools,TimeoutSeconds=30}; SafeFiles.Validate(request);
            SourceIdentity identity=new SourceIdentity(file); HeifImage item=Inspect(File.ReadAllBytes(file));
            using(JobWorkspace work=new JobWorkspace(directory,request.WorkspaceId))
            {
                request.CancellationFile=work.FilePath("cancel.flag");
                using(token.Register(()=>{try{File.WriteAllText(request.CancellationFile,"cancel");}catch(IOException){}}))
                {
                    string candidate=Pixels(request,file,item,work);
                    token.ThrowIfCancellationRequested(); identity.AssertUnchanged();
                    return SafeFiles.Promote(candidate,file,directory,".png");
                }
            }
        }
    }
}
