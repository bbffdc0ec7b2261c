/*
 * Holds per-vertex terrain edit data plus a small header, and converts it to and from a compact
 * binary form. Each vertex has a modified flag with level and smoothing values, and a painted flag
 * with a four-float colour. Read and Write share one layout: a version int of 1, the operation
 * count, X, Y, Z and Radius, then each flag array prefixed by its length. Values follow a flag
 * only when that flag is set.
 */
using System;
using System.IO;

namespace RailroadsAutomation
{
    public sealed class TerrainData
    {
        public int Operations;
        public float X, Y, Z, Radius;
        public bool[] Modified, Painted;
        public float[] Level, Smooth;
        public float[][] Colors;

        public TerrainData(int count)
        {
            // All arrays share count, so Write emits two equal lengths, which Read requires.
            // Colors entries stay null until painted.
            Modified = new bool[count]; Painted = new bool[count];
            Level = new float[count]; Smooth = new float[count]; Colors = new float[count][];
        }

        public static TerrainData Read(byte[] bytes, int count)
        {
            TerrainData data = new TerrainData(count);
            // Null or empty input yields cleared data of the requested size.
            if (bytes == null || bytes.Length == 0) return data;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                // Short input surfaces as an end-of-stream exception from BinaryReader. The checks
                // here reject a wrong version, a length other than count, non-finite values and
                // trailing bytes.
                if (reader.ReadInt32() != 1) throw new InvalidOperationException(L.Key("raa_terraindata_001"));
                data.Operations = reader.ReadInt32();
                data.X = reader.ReadSingle(); data.Y = reader.ReadSingle(); data.Z = reader.ReadSingle(); data.Radius = reader.ReadSingle();
                if (reader.ReadInt32() != count) throw new InvalidOperationException(L.Key("raa_terraindata_002"));
                // The assignment stores the flag and also decides whether level and smoothing
                // values follow.
                for (int i = 0; i < count; i++) if (data.Modified[i] = reader.ReadBoolean())
                    {
                        data.Level[i] = reader.ReadSingle(); data.Smooth[i] = reader.ReadSingle();
                        if (!Finite(data.Level[i]) || !Finite(data.Smooth[i])) throw new InvalidOperationException(L.Key("raa_terraindata_003"));
                    }
                if (reader.ReadInt32() != count) throw new InvalidOperationException(L.Key("raa_terraindata_004"));
                for (int i = 0; i < count; i++) if (data.Painted[i] = reader.ReadBoolean())
                    {
                        data.Colors[i] = new float[4];
                        for (int j = 0; j < 4; j++) data.Colors[i][j] = reader.ReadSingle();
                    }
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidOperationException(L.Key("raa_terraindata_005"));
            }
            return data;
        }

        public byte[] Write()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(1); writer.Write(Operations);
                writer.Write(X); writer.Write(Y); writer.Write(Z); writer.Write(Radius);
                writer.Write(Modified.Length);
                for (int i = 0; i < Modified.Length; i++)
                {
                    writer.Write(Modified[i]);
                    if (Modified[i]) { writer.Write(Level[i]); writer.Write(Smooth[i]); }
                }
                writer.Write(Painted.Length);
                for (int i = 0; i < Painted.Length; i++)
                {
                    writer.Write(Painted[i]);
                    // Each painted entry needs a Colors array of at least four elements, and Level
                    // and Smooth must be at least as long as Modified.
                    if (Painted[i]) for (int j = 0; j < 4; j++) writer.Write(Colors[i][j]);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static bool Finite(float f) { return !(float.IsNaN(f) || float.IsInfinity(f)); }
    }
}
