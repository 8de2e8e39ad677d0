/*
 * Validates a placed PNG against a strict profile and rebuilds a re-encoded PNG so that it carries
 * the original's color metadata. Validate walks the chunks in order, checking each CRC and
 * limiting chunk order and counts. It requires the IHDR size to match the placed raster and
 * accepts only 8-bit RGB or RGBA images. PreserveColorMetadata copies the sRGB, gAMA and cHRM
 * chunks found in the original before its first IDAT and writes them right after the encoded
 * file's IHDR, dropping the encoder's own copies. Both methods rewind their input streams to
 * position zero when they finish and report failures, including IOException, as
 * CAPTURE_RASTER_PIXELS_UNAVAILABLE.
 */
using System.Buffers.Binary;
using System.Text;
namespace NanoCAD.Contracts;
public static class ExternalRasterPng
{
    static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    /// <summary>
    /// Builds the 256-entry lookup table for the reflected CRC-32 that PNG chunks carry, one entry
    /// per byte value.
    /// </summary>
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(i=>{ uint c=(uint)i; for(int k=0;k<8;k++) c=(c & 1)!=0 ? 0xedb88320u^(c>>1) : c>>1; return c; }).ToArray();
    static DomainException Unavailable(string message)=>new("CAPTURE_RASTER_PIXELS_UNAVAILABLE",message);
    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so the loop keeps reading until the span
    /// is full. A zero-byte read means the file ended early.
    /// </summary>
    static void Read(Stream input,Span<byte> target,CancellationToken cancel){ while(!target.IsEmpty){ cancel.ThrowIfCancellationRequested(); int n=input.Read(target); if(n==0) throw Unavailable("The external PNG is truncated."); target=target.Slice(n);} }
    /// <summary>
    /// Callers start from uint.MaxValue and complement the final value before comparing it, as in
    /// the chunk loop.
    /// </summary>
    static uint Crc(uint value,ReadOnlySpan<byte> bytes){foreach(byte b in bytes)value=CrcTable[(byte)(value^b)]^(value>>8);return value;}
    static bool ColorChunk(string type)=>type is "sRGB" or "gAMA" or "cHRM";
    static uint ChunkSize(Stream input,ReadOnlySpan<byte> header)
    {
        uint size=BinaryPrimitives.ReadUInt32BigEndian(header);
        // The declared length plus its 4 CRC bytes must fit in what remains; the addition is done
        // in ulong to avoid overflow. Example: 10 bytes left and size 7 gives 11, which is
        // rejected.
        if(size>int.MaxValue || input.Length-input.Position<(long)(size+4UL))throw Unavailable("The external PNG declares a chunk outside its file.");
        return size;
    }
    public static void Validate(Stream input, double width, double height, CancellationToken cancel)
    {
        if (!input.CanRead || !input.CanSeek) throw Unavailable("The external PNG must be a readable, seekable file.");
        try {
        input.Position=0;
        Span<byte> small=stackalloc byte[8]; Read(input,small,cancel);
        if(!small.SequenceEqual(Signature))throw Unavailable("The placed file does not have the PNG signature.");
        // The scratch buffer streams the part of any chunk body that does not fit in the data
        // buffer, so large IDAT chunks are never held whole.
        long end=input.Length;byte[] scratch=new byte[32768];
        var chunks=new HashSet<string>(StringComparer.Ordinal);bool sawHeader=false,sawData=false,dataSequenceEnded=false,sawSample=false;byte colorType=0;
        // Only the first 80 bytes of each chunk are kept for field checks. IHDR (13), cHRM (32)
        // and tRNS (6) fit entirely, but a text keyword must end within these bytes.
        Span<byte> data=stackalloc byte[80];
        // Declared outside the loop so the end check can see the IEND chunk's length.
        uint size;
        // Chunk type is at offset 4.
        while(true)
        {
            Read(input,small,cancel);size=ChunkSize(input,small);
            foreach(byte c in small.Slice(4))if(!(c is >= 65 and <= 90 or >= 97 and <= 122))throw Unavailable("The external PNG has an invalid chunk type.");
            string type=Encoding.ASCII.GetString(small.Slice(4));
            if(!sawHeader && type!="IHDR")throw Unavailable("The PNG must begin with its IHDR.");
            // These chunk types may appear at most once.
            if(type is "IHDR" or "PLTE" or "tRNS" || ColorChunk(type)) if(!chunks.Add(type))throw Unavailable("The external PNG repeats its "+type+" chunk.");
            if(type is "acTL" or "fcTL" or "fdAT" or "sTER" or "eXIf" or "iCCP" or "cICP" or "mDCV" or "cLLI")
                throw Unavailable("The external PNG uses "+type+" metadata whose presentation is outside this bitmap capture mode.");
            // An uppercase first letter marks a critical chunk, which a decoder must understand,
            // so only the four basic critical chunks pass.
            if(char.IsUpper(type[0]) && type is not ("IHDR" or "PLTE" or "IDAT" or "IEND"))throw Unavailable("The external PNG has an unsupported critical chunk "+type+".");
            if(type=="IDAT"&&dataSequenceEnded)throw Unavailable("PNG image-data chunks must be consecutive.");
            // Once any chunk follows an IDAT, a later IDAT is rejected by the check above.
            if(sawData&&type!="IDAT")dataSequenceEnded=true;
            // The CRC covers the type and data bytes but not the length field.
            int remembered=(int)Math.Min(data.Length,size);uint actual=Crc(uint.MaxValue,small.Slice(4));
            Read(input,data.Slice(0,remembered),cancel);actual=Crc(actual,data.Slice(0,remembered));long rest=size-remembered;
            while(rest>0){int n=(int)Math.Min(rest,scratch.Length);Read(input,scratch.AsSpan(0,n),cancel);actual=Crc(actual,scratch.AsSpan(0,n));rest-=n;}
            Read(input,small.Slice(0,4),cancel);if((~actual)!=BinaryPrimitives.ReadUInt32BigEndian(small))throw Unavailable("The external PNG "+type+" checksum is invalid.");
            switch(type)
            {
                case "IEND":goto done;
                // Width and height are compared exactly with the doubles passed in, so a
                // fractional placed size never matches.
                case "IHDR": if(size!=13)throw Unavailable("The PNG has an invalid IHDR length.");uint w=BinaryPrimitives.ReadUInt32BigEndian(data),h=BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4));colorType=data[9];
                    if(w>int.MaxValue||h>int.MaxValue||w==0||h==0||w!=width||h!=height) throw Unavailable("The external PNG dimensions do not match the placed raster.");
                    // Bytes 8 to 12 hold bit depth, color type, compression, filter and interlace;
                    // Adam7 interlacing (1) is allowed.
                    if(data[8] != 8 || colorType is not (2 or 6) || data[10]!=0 || data[11]!=0 || data[12]>1) throw Unavailable("The external PNG must encode ordinary 8-bit RGB or RGBA samples.");
                    sawHeader=true;break;
                // A palette must come before image data and before tRNS, and hold 1 to 256
                // three-byte entries.
                case "PLTE": if(sawData || chunks.Contains("tRNS") || size==0 || size>768||size%3!=0)throw Unavailable("The PNG has an invalid or misplaced suggested palette.");break;
                // Color chunks must precede PLTE and IDAT and have fixed sizes. A gAMA value of
                // zero, or one above int.MaxValue, is rejected.
                case "sRGB": case "gAMA": case "cHRM": if(sawData || chunks.Contains("PLTE") || size != (type=="sRGB"?1:type=="gAMA"?4:32) || (type=="sRGB" && data[0]>3) || (type=="gAMA"&&(BinaryPrimitives.ReadUInt32BigEndian(data)is>int.MaxValue or 0)))throw Unavailable("The external PNG has an invalid or misplaced "+type+" chunk.");break;
                // The key holds three 16-bit samples; each high byte must be zero so the key fits
                // 8-bit samples.
                case "tRNS": if(!sawHeader || sawData || colorType!=2 || size!=6 || data[0]!=0 || data[2]!=0 || data[4]!=0)throw Unavailable("The PNG has an invalid or misplaced 8-bit RGB transparency key.");break;
                // IndexOf returns -1 when no separator lies within the remembered bytes, and 0 for
                // an empty keyword; both cases fail the check.
                case "tEXt": case "iTXt": case "zTXt": int separator=data.Slice(0,remembered).IndexOf((byte)0);if(separator<1)throw Unavailable("The PNG has an invalid text keyword.");string keyword=Encoding.Latin1.GetString(data.Slice(0,separator));if(keyword.Equals("XML:com.adobe.xmp",StringComparison.OrdinalIgnoreCase) || keyword.StartsWith("Raw profile type ",StringComparison.OrdinalIgnoreCase))throw Unavailable("The external PNG contains embedded profile or orientation metadata in a text chunk.");break;
                // Empty IDAT chunks are allowed, but at least one must carry bytes.
                case "IDAT": sawData=true;sawSample|=size!=0;break;
            }
        }
        // IEND must be empty and must be the last bytes of the file.
        done: if(!sawSample||size!=0||input.Position!=end)throw Unavailable("The PNG has missing image data or an invalid end.");
        }
        catch(IOException error){throw Unavailable("Cannot read the complete external PNG: "+error.Message);}
        finally{input.Position=0;}
    }
    static void CopyBytes(Stream source,Stream destination,long length,byte[] buffer,CancellationToken cancel)
    {
        while(length>0){int n=(int)Math.Min(length,buffer.Length);Read(source,buffer.AsSpan(0,n),cancel);destination.Write(buffer,0,n);length-=n;}
    }
    public static void PreserveColorMetadata(Stream original,Stream encoded,Stream output,CancellationToken cancel)
    {
        // The streams must be distinct, because the method reads both inputs while writing the
        // output; a seekable output must also be empty and at position zero.
        if(!original.CanSeek || !original.CanRead || !encoded.CanSeek || !encoded.CanRead || !output.CanWrite || ReferenceEquals(original,output) || ReferenceEquals(encoded,output) || ReferenceEquals(original,encoded) || (output.CanSeek && (output.Position!=0 || output.Length!=0)))throw Unavailable("Color-preserving PNG output needs two distinct seekable input files and a fresh output.");
        original.Position=encoded.Position=0;
        try {
        byte[] buffer=new byte[32768];
        Span<byte> header=stackalloc byte[8];Read(original,header,cancel);if(!header.SequenceEqual(Signature))throw Unavailable("The original PNG signature changed.");
        using var colorChunks=new MemoryStream();var copied=new HashSet<string>(StringComparer.Ordinal);
        while(true)
        {
            Read(original,header,cancel);uint size=ChunkSize(original,header);string type=Encoding.ASCII.GetString(header.Slice(4));
            // Only metadata placed before the first IDAT is collected.
            if(type is "IDAT")break;if(type is "IEND")throw Unavailable("The original PNG has no image data.");
            // The header, body and stored CRC are copied unchanged, so each chunk stays
            // self-consistent.
            if(ColorChunk(type)){int expected=type=="sRGB"?1:type=="gAMA"?4:32;if(size!=expected || !copied.Add(type))throw Unavailable("The validated PNG color metadata changed.");colorChunks.Write(header);CopyBytes(original,colorChunks,size+4L,buffer,cancel);}
            else original.Seek(size+4L,SeekOrigin.Current);
        }
        Read(encoded,header,cancel);if(!header.SequenceEqual(Signature))throw Unavailable("The encoded bitmap is not a PNG.");
        output.Write(header);bool first=true;
        while(true)
        {
            Read(encoded,header,cancel);uint size=ChunkSize(encoded,header);string type=Encoding.ASCII.GetString(header.Slice(4));
            // The first chunk must be a 13-byte IHDR, and an IHDR in any later position is
            // rejected.
            if(first != (type=="IHDR") || (first && size != 13))throw Unavailable("Invalid header in the encoded PNG.");
            if(ColorChunk(type))encoded.Seek(size+4L,SeekOrigin.Current);
            else {output.Write(header);CopyBytes(encoded,output,size+4L,buffer,cancel);if(first){colorChunks.WriteTo(output);first=false;}}
            // Bytes after IEND make the encoded file invalid.
            if(type=="IEND"){if(size != 0 || encoded.Position!=encoded.Length)throw Unavailable("Invalid end of the encoded PNG.");return;}
        }
        }
        catch(IOException error){throw Unavailable("Cannot preserve the external PNG color metadata: "+error.Message);}
        finally{original.Position=encoded.Position=0;}
    }
}
