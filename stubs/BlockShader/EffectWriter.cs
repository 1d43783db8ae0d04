// Stand-in for the compiled shaders of the BlockShader library and of the content effects Effects/Sky and
// Effects/NVIDIA/FXAA: MonoGame cannot compile HLSL here, so this writes MonoGame's OpenGL effect format
// (MGFX version 10, profile 0, as read by Effect's constructor) directly from small GLSL shaders, and the
// uncompressed DesktopGL xnb that MonoGame's EffectReader loads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework.Graphics;

namespace BlockShader
{
    public static class EffectWriter
    {
        /// <summary>One effect parameter; Count > 0 makes it an array of that many elements.</summary>
        internal sealed class Param
        {
            public string Name;
            public EffectParameterClass Class;
            public EffectParameterType Type;
            public int Rows, Columns, Count;

            /// <summary>Constant registers (vec4) taken: a matrix takes 4, anything else 1 per element.</summary>
            public int Registers { get { return Math.Max(Count, 1) * (Class == EffectParameterClass.Matrix ? Columns : Rows); } }
        }

        internal static Param Int(string name, int count = 0) { return new Param { Name = name, Class = EffectParameterClass.Scalar, Type = EffectParameterType.Int32, Rows = 1, Columns = 1, Count = count }; }
        internal static Param Float(string name, int count = 0) { return new Param { Name = name, Class = EffectParameterClass.Scalar, Type = EffectParameterType.Single, Rows = 1, Columns = 1, Count = count }; }
        internal static Param Vector(string name, int size, int count = 0) { return new Param { Name = name, Class = EffectParameterClass.Vector, Type = EffectParameterType.Single, Rows = 1, Columns = size, Count = count }; }
        internal static Param MatrixParam(string name) { return new Param { Name = name, Class = EffectParameterClass.Matrix, Type = EffectParameterType.Single, Rows = 4, Columns = 4 }; }
        internal static Param TextureParam(string name) { return new Param { Name = name, Class = EffectParameterClass.Object, Type = EffectParameterType.Texture2D }; }

        /// <summary>
        /// One GLSL shader. Uses names the parameters it reads: they are packed in that order into one vec4 array
        /// (vs_uniforms_vec4 or ps_uniforms_vec4), and the generated header defines P_Name as each one's first register,
        /// U as the array and MUL(v, P_Matrix) as v times that matrix. A vertex shader ends with Fix(position), which
        /// applies MonoGame's posFixup (render-target flip) and maps depth 0..1 to OpenGL's -1..1.
        /// Attributes pairs each GLSL attribute name with the vertex element it reads; Texture names the texture
        /// parameter sampled through "uniform sampler2D s0".
        /// </summary>
        internal sealed class Shader
        {
            public bool Vertex;
            public string Source;
            public string[] Uses = new string[0];
            public (string Name, VertexElementUsage Usage, int Index)[] Attributes = new (string, VertexElementUsage, int)[0];
            public string Texture;
            public bool ClampSampler;
        }

        private const int Signature = 0x5846474D; // "MGFX"

        /// <summary>Technique name with the vertex and pixel shader (indices into shaders) of its single pass.</summary>
        internal static byte[] Build(Param[] parameters, Shader[] shaders, (string Name, int VS, int PS)[] techniques)
        {
            var index = new Dictionary<string, int>();
            for (int i = 0; i < parameters.Length; i++)
                index.Add(parameters[i].Name, i);

            var body = new MemoryStream();
            var w = new BinaryWriter(body);

            // One constant buffer per shader that reads parameters.
            var buffers = new List<(string Name, int Size, List<(int Param, int Offset)> Members)>();
            var sources = new string[shaders.Length];
            var bufferOf = new int[shaders.Length];
            for (int s = 0; s < shaders.Length; s++)
            {
                Shader shader = shaders[s];
                string array = shader.Vertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4";
                var header = new StringBuilder();
                var members = new List<(int, int)>();
                int register = 0;
                foreach (string name in shader.Uses)
                {
                    members.Add((index[name], register * 16));
                    header.Append("#define P_").Append(name).Append(' ').Append(register).Append('\n');
                    register += parameters[index[name]].Registers;
                }
                bufferOf[s] = -1;
                if (register > 0)
                {
                    header.Insert(0, "uniform vec4 " + array + "[" + register + "];\n#define U " + array + "\n");
                    header.Append("#define MUL(v, m) vec4(dot(v, U[m]), dot(v, U[m + 1]), dot(v, U[m + 2]), dot(v, U[m + 3]))\n");
                    bufferOf[s] = buffers.Count;
                    buffers.Add((array, register * 16, members));
                }
                if (shader.Vertex)
                    header.Append("uniform vec4 posFixup;\n"
                        + "void Fix(vec4 p) { gl_Position = p; gl_Position.y *= posFixup.y; gl_Position.xy += posFixup.zw * p.ww; gl_Position.z = p.z * 2.0 - p.w; }\n");
                if (shader.Texture != null)
                    header.Append("uniform sampler2D s0;\n");
                sources[s] = header.ToString() + shader.Source;
            }

            w.Write(buffers.Count);
            foreach (var buffer in buffers)
            {
                w.Write(buffer.Name);
                w.Write((short)buffer.Size);
                w.Write(buffer.Members.Count);
                foreach (var member in buffer.Members)
                {
                    w.Write(member.Param);
                    w.Write((ushort)member.Offset);
                }
            }

            w.Write(shaders.Length);
            for (int s = 0; s < shaders.Length; s++)
            {
                Shader shader = shaders[s];
                byte[] code = Encoding.ASCII.GetBytes(sources[s]);
                w.Write(shader.Vertex);
                w.Write(code.Length);
                w.Write(code);
                if (shader.Texture == null)
                    w.Write((byte)0);
                else
                {
                    w.Write((byte)1);
                    w.Write((byte)0); // SamplerType.Sampler2D
                    w.Write((byte)0); // texture slot
                    w.Write((byte)0); // sampler slot
                    w.Write(shader.ClampSampler);
                    if (shader.ClampSampler)
                    {
                        w.Write((byte)TextureAddressMode.Clamp);
                        w.Write((byte)TextureAddressMode.Clamp);
                        w.Write((byte)TextureAddressMode.Clamp);
                        w.Write(new byte[4]); // border colour
                        w.Write((byte)TextureFilter.Linear);
                        w.Write(0); // max anisotropy
                        w.Write(0); // max mip level
                        w.Write(0f); // mip bias
                    }
                    w.Write("s0");
                    w.Write((byte)index[shader.Texture]);
                }
                if (bufferOf[s] < 0)
                    w.Write((byte)0);
                else
                {
                    w.Write((byte)1);
                    w.Write((byte)bufferOf[s]);
                }
                w.Write((byte)shader.Attributes.Length);
                foreach (var attribute in shader.Attributes)
                {
                    w.Write(attribute.Name);
                    w.Write((byte)attribute.Usage);
                    w.Write((byte)attribute.Index);
                    w.Write((short)0);
                }
            }

            w.Write(parameters.Length);
            foreach (Param p in parameters)
            {
                WriteParameter(w, p, p.Name);
                if (p.Count > 0)
                {
                    w.Write(p.Count);
                    for (int e = 0; e < p.Count; e++)
                    {
                        WriteParameter(w, p, "");
                        w.Write(0); // elements
                        w.Write(0); // structure members
                        WriteData(w, p);
                    }
                }
                else
                    w.Write(0); // elements
                w.Write(0); // structure members
                if (p.Count == 0)
                    WriteData(w, p);
            }

            w.Write(techniques.Length);
            foreach (var technique in techniques)
            {
                w.Write(technique.Name);
                w.Write(0); // annotations
                w.Write(1); // passes
                w.Write("P0");
                w.Write(0); // annotations
                w.Write(technique.VS);
                w.Write(technique.PS);
                w.Write(false); // blend state
                w.Write(false); // depth-stencil state
                w.Write(false); // rasterizer state
            }
            w.Write(Signature);
            w.Flush();

            byte[] bytes = body.ToArray();
            // The key under which the device caches the parsed effect: a hash of the whole body.
            int key = unchecked((int)2166136261);
            foreach (byte b in bytes)
                key = unchecked((key ^ b) * 16777619);
            var result = new MemoryStream();
            var r = new BinaryWriter(result);
            r.Write(Signature);
            r.Write((byte)10); // MGFX version of MonoGame 3.8
            r.Write((byte)0); // OpenGL profile
            r.Write(key);
            r.Write(bytes);
            r.Flush();
            return result.ToArray();
        }

        private static void WriteParameter(BinaryWriter w, Param p, string name)
        {
            w.Write((byte)p.Class);
            w.Write((byte)p.Type);
            w.Write(name);
            w.Write(""); // semantic
            w.Write(0); // annotations
            w.Write((byte)p.Rows);
            w.Write((byte)p.Columns);
        }

        private static void WriteData(BinaryWriter w, Param p)
        {
            if (p.Class != EffectParameterClass.Object)
                for (int i = 0; i < p.Rows * p.Columns; i++)
                    w.Write(0f);
        }

        /// <summary>Writes effect code as an uncompressed DesktopGL xnb that ContentManager.Load&lt;Effect&gt; reads.</summary>
        public static void WriteXnb(string path, byte[] effectCode)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var content = new MemoryStream();
            var c = new BinaryWriter(content);
            c.Write7BitEncodedInt(1); // type readers
            c.Write("Microsoft.Xna.Framework.Content.EffectReader, Microsoft.Xna.Framework.Graphics, Version=4.0.0.0, Culture=neutral, PublicKeyToken=842cf8be1de50553");
            c.Write(0); // reader version
            c.Write7BitEncodedInt(0); // shared resources
            c.Write7BitEncodedInt(1); // the asset, read by type reader 1
            c.Write(effectCode.Length);
            c.Write(effectCode);
            c.Flush();
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("XNBd"));
                w.Write((byte)5); // xnb version
                w.Write((byte)0); // flags: not compressed, reach profile
                w.Write(10 + (int)content.Length);
                w.Write(content.ToArray());
            }
        }

        /// <summary>
        /// Writes the two placeholder content effects under the game's content folder: Effects/Sky.xnb (a plain sky
        /// behind the scene) and Effects/NVIDIA/FXAA.xnb (copies gScreenTexture to the screen, no anti-aliasing).
        /// Both are drawn as SpriteBatch custom effects; SCREEN_WIDTH and SCREEN_HEIGHT (pixels) place the sprite.
        /// </summary>
        public static void WriteContentEffects(string contentRoot)
        {
            WriteXnb(Path.Combine(contentRoot, "Effects", "Sky.xnb"), SpriteEffectCode(false));
            WriteXnb(Path.Combine(contentRoot, "Effects", "NVIDIA", "FXAA.xnb"), SpriteEffectCode(true));
        }

        private static byte[] SpriteEffectCode(bool fxaa)
        {
            var parameters = new List<Param> { Int("SCREEN_WIDTH"), Int("SCREEN_HEIGHT") };
            if (fxaa)
                parameters.AddRange(new[] { Int("FXAA_SCREEN_WIDTH"), Int("FXAA_SCREEN_HEIGHT"), TextureParam("gScreenTexture") });
            var vertex = new Shader
            {
                Vertex = true,
                Uses = new[] { "SCREEN_WIDTH", "SCREEN_HEIGHT" },
                Attributes = new[] { ("a_pos", VertexElementUsage.Position, 0), ("a_uv", VertexElementUsage.TextureCoordinate, 0) },
                Source = "attribute vec4 a_pos; attribute vec4 a_uv; varying vec2 v_uv;\n"
                    + "void main() { v_uv = a_uv.xy; Fix(vec4(a_pos.x / U[P_SCREEN_WIDTH].x * 2.0 - 1.0, 1.0 - a_pos.y / U[P_SCREEN_HEIGHT].x * 2.0, 0.0, 1.0)); }\n",
            };
            var pixel = fxaa
                ? new Shader { Texture = "gScreenTexture", Source = "varying vec2 v_uv;\nvoid main() { gl_FragColor = vec4(texture2D(s0, v_uv).rgb, 1.0); }\n" }
                : new Shader { Source = "varying vec2 v_uv;\nvoid main() { gl_FragColor = vec4(mix(vec3(0.42, 0.62, 0.9), vec3(0.78, 0.87, 0.96), v_uv.y), 1.0); }\n" };
            return Build(parameters.ToArray(), new[] { vertex, pixel }, new[] { (fxaa ? "FXAA" : "Sky", 0, 1) });
        }
    }
}
