using System.IO;
using Microsoft.Xna.Framework;

namespace FenmeNia.IO
{
    /// <summary>
    /// Binary reads and writes of the XNA maths types, as consecutive floats.
    /// </summary>
    public static class FileIO
    {
        public static void WriteVector3(BinaryWriter writer, Vector3 value)
        {
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
        }

        public static Vector3 ReadVector3(BinaryReader reader)
        {
            // C# evaluates arguments left to right, so the three reads return X, Y and Z in the
            // order WriteVector3 wrote them.
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public static void WriteMatrix(BinaryWriter writer, Matrix value)
        {
            // Writes the 16 elements in Matrix indexer order (0..15), 64 bytes in all. ReadMatrix
            // reads them back through the same indexer, so both must keep this order.
            for (int i = 0; i < 16; i++)
                writer.Write(value[i]);
        }

        public static Matrix ReadMatrix(BinaryReader reader)
        {
            Matrix result = new Matrix();
            for (int i = 0; i < 16; i++)
                result[i] = reader.ReadSingle();
            return result;
        }
    }
}
