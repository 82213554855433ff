using System.Text;
using GalteNia.Engine.Preview;

namespace GalteNia.Tests.Engine;

public class MediaProbeTests
{
    [Fact]
    public void AWaveFileGivesItsLengthAndSoundFormat()
    {
        // One second of 8 kHz mono 16-bit silence: fmt says 16,000 bytes a second, data holds 16,000.
        var wav = Path.Combine(EngineServices.TempDir(), "memo.wav");
        using (var w = new BinaryWriter(File.Create(wav)))
        {
            // The RIFF size is 36 + data: 4 for "WAVE", 24 for the fmt chunk and 8 for the data
            // header.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 16000); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            // The fmt body is 16 bytes, format 1 is PCM, and there is 1 channel.
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
            // The byte rate is 8000 × 1 channel × 2 bytes = 16000, with a block align of 2.
            w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(16000); w.Write(new byte[16000]);
        }

        var facts = MediaProbe.Read(wav);

        Assert.NotNull(facts);
        // The duration is data size over byte rate: 16000 / 16000 = 1 second.
        Assert.Equal(TimeSpan.FromSeconds(1), facts.Duration);
        Assert.Equal(8000, facts.SampleRate);
        Assert.Equal(1, facts.Channels);
    }
}
