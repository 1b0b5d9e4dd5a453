/*
 * Parses a 16-bit PCM RIFF/WAVE stream into floats and holds them with their rate and channel
 * count. Read walks the chunks and converts the data chunk, and the constructor rejects empty
 * data, more than two channels, and sample counts that do not divide evenly into frames.
 */
using System;
using System.IO;

namespace IvoryBastion {
// One interleaved 16-bit PCM clip, mono or stereo.
sealed class BastionPcmClip {
  internal readonly float[] Samples;
  internal readonly int Rate,Channels;
  /// <summary>
  /// A frame holds one sample per channel: 2000 stereo samples make 1000 frames.
  /// </summary>
  internal int Frames=>Samples.Length/Channels;
  internal BastionPcmClip(float[] samples,int rate,int channels) {
    if(samples==null||rate<=0||channels<1||channels>2||samples.Length==0
      ||samples.Length%channels!=0)throw new ArgumentException("Invalid Bastion PCM clip.");
    Samples=samples;Rate=rate;Channels=channels;
  }
  // Chunks other than "fmt " and "data" are skipped.
  internal static BastionPcmClip Read(Stream stream) {
    // A null stream throws, and disposing the reader also closes the stream.
    using(var r=new BinaryReader(stream??throw new FileNotFoundException("Missing Bastion audio.")))
    {
      if(new string(r.ReadChars(4))!="RIFF")throw new InvalidDataException("Invalid Bastion WAV header.");
      // The RIFF size is ignored; the chunk loop is bounded by the stream length instead.
      r.ReadInt32();
      if(new string(r.ReadChars(4))!="WAVE")throw new InvalidDataException("Invalid Bastion WAV container.");
      int channels=0,rate=0,bits=0,format=0;byte[] data=null;
      while(stream.Position+8<=stream.Length) {
        // Chunks are padded to even length, so a 5-byte chunk advances 6 bytes.
        var id=new string(r.ReadChars(4));uint size=r.ReadUInt32();long next=stream.Position+size+(size&1);
        if(size>int.MaxValue||next>stream.Length)throw new InvalidDataException("Invalid Bastion WAV chunk.");
        if(id=="fmt ") {
          if(size<16)throw new InvalidDataException("Truncated Bastion WAV format.");
          // Reads the format tag, channels and rate, skipping byte rate and block align.
          format=r.ReadUInt16();channels=r.ReadUInt16();rate=r.ReadInt32();r.ReadInt32();r.ReadUInt16();
          bits=r.ReadUInt16();
        } else if(id=="data") data=r.ReadBytes((int)size);
        stream.Position=next;
      }
      if(format!=1||bits!=16||channels<1||channels>2||rate<=0||data==null||data.Length%(channels*2)!=0)
        throw new InvalidDataException("Unsupported Bastion WAV format.");
      var samples=new float[data.Length/2];
      // Little-endian signed samples are divided by 32768, giving values from -1 up to just below
      // 1; bytes 00 80 give -1.
      for(int i=0;i<samples.Length;i++)samples[i]=(short)(data[i*2]|(data[i*2+1]<<8))/32768f;
      return new BastionPcmClip(samples,rate,channels);
    }
  }
}
}
