// Build tooling for the placeholder content (no art ships with the project): stands in for the importers and
// the effect compiler that can't run here; see README.md, "Content".
using System;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace PlaceholderPipeline
{
    public class PcmSoundContent
    {
        public byte[] Format;
        public byte[] Data;
    }

    /// <summary>
    /// Reads a PCM .wav as is. Stands in for MonoGame's WavImporter, which needs ffprobe.
    /// </summary>
    [ContentImporter(".wav", DisplayName = "PCM wave - PlaceholderPipeline", DefaultProcessor = "PassThroughProcessor")]
    public class PcmWavImporter : ContentImporter<PcmSoundContent>
    {
        public override PcmSoundContent Import(string filename, ContentImporterContext context)
        {
            PcmSoundContent sound = new PcmSoundContent();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(filename)))
            {
                reader.ReadBytes(12);
                while (sound.Data == null)
                {
                    string id = new string(reader.ReadChars(4));
                    byte[] chunk = reader.ReadBytes(reader.ReadInt32());
                    if (id == "fmt ")
                    {
                        // WAVEFORMATEX: the PCM format chunk plus a zero cbSize.
                        sound.Format = new byte[18];
                        Array.Copy(chunk, sound.Format, 16);
                    }
                    else if (id == "data")
                        sound.Data = chunk;
                }
            }
            return sound;
        }
    }

    /// <summary>
    /// Writes what MonoGame's SoundEffectReader reads: format, data, loop start and length, duration.
    /// </summary>
    [ContentTypeWriter]
    public class PcmSoundWriter : ContentTypeWriter<PcmSoundContent>
    {
        protected override void Write(ContentWriter output, PcmSoundContent value)
        {
            output.Write(value.Format.Length);
            output.Write(value.Format);
            output.Write(value.Data.Length);
            output.Write(value.Data);
            output.Write(0);
            output.Write(value.Data.Length);
            output.Write((int)(value.Data.Length * 1000L / BitConverter.ToInt32(value.Format, 8)));
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "Microsoft.Xna.Framework.Content.SoundEffectReader, MonoGame.Framework";
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return "Microsoft.Xna.Framework.Audio.SoundEffect, MonoGame.Framework";
        }
    }
}
