// Build tooling for the placeholder content (no art ships with the project): stands in for the importers and
// the effect compiler that can't run here; see README.md, "Content".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace PlaceholderPipeline
{
    public class EffectDescription
    {
        public string[] Lines;
        public ContentIdentity Identity;
    }

    /// <summary>
    /// Reads a placeholder effect description, one statement a line ('#' starts a comment):
    ///   param TYPE NAME [COUNT]    TYPE: float float2 float3 float4 matrix texture, or struct
    ///                              members as {name:type,name:type}; COUNT makes an array
    ///   vs MATRIX...               vertex shader: position times the matrices in turn (none: as is)
    ///   ps TEXTURE | tex0 | R G B A   pixel shader: sample TEXTURE, or whatever texture unit 0
    ///                              holds, or a constant colour
    ///   technique NAME [PASSES]
    /// </summary>
    [ContentImporter(".fxd", DisplayName = "Placeholder effect - PlaceholderPipeline", DefaultProcessor = "PlaceholderEffectProcessor")]
    public class PlaceholderEffectImporter : ContentImporter<EffectDescription>
    {
        public override EffectDescription Import(string filename, ContentImporterContext context)
        {
            return new EffectDescription { Lines = File.ReadAllLines(filename), Identity = new ContentIdentity(filename) };
        }
    }

    /// <summary>
    /// Assembles an MGFX effect (format version 10, OpenGL profile, as MonoGame 3.8.3's Effect
    /// reads it) with the described parameters and techniques and a trivial GLSL shader pair.
    /// Shader names follow MojoShader's (vs_v0, vTexCoord0, posFixup ...) as MonoGame expects.
    /// </summary>
    [ContentProcessor(DisplayName = "Placeholder effect - PlaceholderPipeline")]
    public class PlaceholderEffectProcessor : ContentProcessor<EffectDescription, CompiledEffectContent>
    {
        class Param
        {
            public string Name, Type;
            public int Count;
        }

        public override CompiledEffectContent Process(EffectDescription input, ContentProcessorContext context)
        {
            List<Param> parameters = new List<Param>();
            List<string> transform = null, techniques = new List<string>();
            List<int> passes = new List<int>();
            string[] ps = null;
            foreach (string line in input.Lines)
            {
                string[] w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0)
                    continue;
                if (w[0] == "param")
                    parameters.Add(new Param { Type = w[1], Name = w[2], Count = w.Length > 3 ? int.Parse(w[3]) : 0 });
                else if (w[0] == "vs")
                    transform = new List<string>(w[1..]);
                else if (w[0] == "ps")
                    ps = w[1..];
                else if (w[0] == "technique")
                {
                    techniques.Add(w[1]);
                    passes.Add(w.Length > 2 ? int.Parse(w[2]) : 1);
                }
                else
                    throw new InvalidContentException("Unknown statement: " + line, input.Identity);
            }

            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body);
            // Constant buffer: the vertex shader's matrices, one vec4 register per row.
            bool hasVs = transform != null;
            writer.Write(hasVs && transform.Count > 0 ? 1 : 0);
            if (hasVs && transform.Count > 0)
            {
                writer.Write("vs_uniforms_vec4");
                writer.Write((short)(transform.Count * 64));
                writer.Write(transform.Count);
                for (int i = 0; i < transform.Count; i++)
                {
                    writer.Write(parameters.FindIndex(p => p.Name == transform[i]));
                    writer.Write((ushort)(i * 64));
                }
            }

            // Shaders: 0 the pixel shader, 1 the vertex shader (when there is one).
            writer.Write(hasVs ? 2 : 1);
            StringBuilder glsl = new StringBuilder("#ifdef GL_ES\nprecision mediump float;\nprecision mediump int;\n#endif\n");
            int texture = ps.Length == 1 && ps[0] != "tex0" ? parameters.FindIndex(p => p.Name == ps[0]) : -1;
            if (ps.Length == 1 && ps[0] != "tex0" && texture < 0)
                throw new InvalidContentException("No texture parameter " + ps[0], input.Identity);
            if (ps.Length == 1)
                glsl.Append("uniform sampler2D ps_s0;\nvarying vec4 vTexCoord0;\nvoid main()\n{\n\tgl_FragColor = texture2D(ps_s0, vTexCoord0.xy);\n}\n");
            else
                glsl.Append("void main()\n{\n\tgl_FragColor = vec4(" + string.Join(", ", ps) + ");\n}\n");
            WriteShader(writer, false, glsl.ToString());
            writer.Write((byte)(texture < 0 ? 0 : 1));
            if (texture >= 0)
            {
                writer.Write(new byte[] { 0, 0, 0, 0 });
                writer.Write("ps_s0");
                writer.Write((byte)texture);
            }
            writer.Write((byte)0);
            writer.Write((byte)0);
            if (hasVs)
            {
                glsl = new StringBuilder("#ifdef GL_ES\nprecision highp float;\nprecision mediump int;\n#endif\n");
                if (transform.Count > 0)
                    glsl.Append("uniform vec4 vs_uniforms_vec4[" + transform.Count * 4 + "];\n");
                glsl.Append("uniform vec4 posFixup;\nattribute vec4 vs_v0;\nattribute vec4 vs_v1;\nvarying vec4 vTexCoord0;\nvoid main()\n{\n\tvec4 p = vs_v0;\n");
                for (int i = 0; i < transform.Count * 4; i += 4)
                    glsl.AppendFormat("\tp = vec4(dot(p, vs_uniforms_vec4[{0}]), dot(p, vs_uniforms_vec4[{1}]), dot(p, vs_uniforms_vec4[{2}]), dot(p, vs_uniforms_vec4[{3}]));\n", i, i + 1, i + 2, i + 3);
                glsl.Append("\tgl_Position = p;\n\tvTexCoord0 = vs_v1;\n\tgl_Position.y = gl_Position.y * posFixup.y;\n"
                    + "\tgl_Position.xy += posFixup.zw * gl_Position.ww;\n\tgl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n}\n");
                WriteShader(writer, true, glsl.ToString());
                writer.Write((byte)0);
                writer.Write((byte)(transform.Count > 0 ? 1 : 0));
                if (transform.Count > 0)
                    writer.Write((byte)0);
                // Attributes: name, usage (Position 0, TextureCoordinate 2), index, location.
                writer.Write((byte)2);
                writer.Write("vs_v0");
                writer.Write(new byte[] { 0, 0, 0, 0 });
                writer.Write("vs_v1");
                writer.Write(new byte[] { 2, 0, 0, 0 });
            }

            writer.Write(parameters.Count);
            foreach (Param p in parameters)
                WriteParameter(writer, p.Type, p.Name, p.Count, input.Identity);

            writer.Write(techniques.Count);
            for (int t = 0; t < techniques.Count; t++)
            {
                writer.Write(techniques[t]);
                writer.Write(0);
                writer.Write(passes[t]);
                for (int i = 0; i < passes[t]; i++)
                {
                    writer.Write("P" + i);
                    writer.Write(0);
                    writer.Write(hasVs ? 1 : -1);
                    writer.Write(0);
                    // No blend, depth-stencil or rasterizer state.
                    writer.Write(new byte[] { 0, 0, 0 });
                }
            }
            writer.Flush();

            byte[] code = body.ToArray();
            MemoryStream effect = new MemoryStream();
            writer = new BinaryWriter(effect);
            writer.Write(Encoding.ASCII.GetBytes("MGFX"));
            writer.Write((byte)10);
            writer.Write((byte)0);
            // The effect key is Effect's cache key: a hash of the body (FNV-1a).
            uint hash = 2166136261;
            foreach (byte b in code)
                hash = (hash ^ b) * 16777619;
            writer.Write(hash);
            writer.Write(code);
            writer.Write(Encoding.ASCII.GetBytes("MGFX"));
            return new CompiledEffectContent(effect.ToArray());
        }

        static void WriteShader(BinaryWriter writer, bool isVertexShader, string glsl)
        {
            byte[] code = Encoding.ASCII.GetBytes(glsl);
            writer.Write(isVertexShader);
            writer.Write(code.Length);
            writer.Write(code);
        }

        // Class (Scalar 0, Vector 1, Matrix 2, Object 3, Struct 4), type (Void 0, Single 3,
        // Texture2D 7), name, semantic, annotations, rows, columns, elements, members, values.
        static void WriteParameter(BinaryWriter writer, string type, string name, int count, ContentIdentity identity)
        {
            int rows = 1, columns = 1;
            byte parameterClass = 0, parameterType = 3;
            if (type.StartsWith("{"))
            {
                parameterClass = 4;
                parameterType = 0;
                rows = columns = 0;
            }
            else if (type == "texture")
            {
                parameterClass = 3;
                parameterType = 7;
                rows = columns = 0;
            }
            else if (type == "matrix")
            {
                parameterClass = 2;
                rows = columns = 4;
            }
            else if (type != "float")
            {
                parameterClass = 1;
                columns = int.Parse(type.Substring(5), CultureInfo.InvariantCulture);
            }
            writer.Write(parameterClass);
            writer.Write(parameterType);
            writer.Write(name);
            writer.Write("");
            writer.Write(0);
            writer.Write((byte)rows);
            writer.Write((byte)columns);
            writer.Write(count);
            for (int i = 0; i < count; i++)
                WriteParameter(writer, type, "", 0, identity);
            string[] members = count == 0 && parameterClass == 4 ? type.Trim('{', '}').Split(',') : new string[0];
            writer.Write(members.Length);
            foreach (string member in members)
                WriteParameter(writer, member.Split(':')[1], member.Split(':')[0], 0, identity);
            if (count == 0 && parameterType == 3)
                writer.Write(new byte[rows * columns * 4]);
        }
    }
}
