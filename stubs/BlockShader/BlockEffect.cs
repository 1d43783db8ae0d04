// Stand-in for BlockShader.BlockEffect, the game's shader class (a renderer): a MonoGame Effect whose own
// bytecode (written by EffectWriter) declares every technique and parameter the game uses, with a BasicEffect-like
// surface. Only WorldXbox (block faces in flat block colours), Tank and the GUI techniques draw; the others draw nothing.
// Tank draws each tank's hull, turret and cannon in its colour at its place and heading; the turret and cannon do not
// turn, and wheels, tracks, the death fall and the flag (pole, antenna) are undrawn parts of this stand-in.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static BlockShader.EffectWriter;

namespace BlockShader
{
    public class BlockEffect : Effect
    {
        private static readonly byte[] Code = BuildCode();

        public BlockEffect(GraphicsDevice device)
            : base(device, Code)
        {
            DirectionalLight0 = new DirectionalLight(null, null, null, null);
            DirectionalLight1 = new DirectionalLight(null, null, null, null);
            DirectionalLight2 = new DirectionalLight(null, null, null, null);
            DiffuseColor = Vector3.One;
            View = Matrix.Identity;
            Projection = Matrix.Identity;
        }

        private Matrix view, projection;

        public Matrix View
        {
            get { return view; }
            set { view = value; Parameters["View"].SetValue(value); }
        }

        public Matrix Projection
        {
            get { return projection; }
            set { projection = value; Parameters["Projection"].SetValue(value); }
        }

        public DirectionalLight DirectionalLight0 { get; private set; }
        public DirectionalLight DirectionalLight1 { get; private set; }
        public DirectionalLight DirectionalLight2 { get; private set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 EmissiveColor { get; set; }
        public Vector3 AmbientLightColor { get; set; }
        public bool VertexColorEnabled { get; set; }

        /// <summary>A key light from above, a weaker fill light and a dim back light, plus a little ambient.</summary>
        public void EnableDefaultLighting()
        {
            SetLight(DirectionalLight0, new Vector3(-0.5f, -0.7f, -0.5f), new Vector3(1f, 0.95f, 0.85f));
            SetLight(DirectionalLight1, new Vector3(0.7f, 0.3f, 0.6f), new Vector3(0.8f, 0.7f, 0.45f));
            SetLight(DirectionalLight2, new Vector3(0.45f, -0.75f, 0.45f), new Vector3(0.3f, 0.35f, 0.4f));
            AmbientLightColor = new Vector3(0.05f, 0.1f, 0.18f);
        }

        private static void SetLight(DirectionalLight light, Vector3 direction, Vector3 color)
        {
            light.Direction = Vector3.Normalize(direction);
            light.DiffuseColor = color;
            light.SpecularColor = color;
            light.Enabled = true;
        }

        /// <summary>Entries of TransitionsGUI: one per GUI quad (the menus hold about 80).</summary>
        private const int MaxGuiItems = 128;

        private static byte[] BuildCode()
        {
            Param[] parameters =
            {
                MatrixParam("World"), MatrixParam("View"), MatrixParam("Projection"), MatrixParam("ViewProjGUI"),
                // World blocks
                Vector("BlockColors", 3, 16), Float("PreComputedColorRandomizationAmounts", 16), Int("PreComputedColorRandomizationIsShadeOfGrey", 16),
                Vector("BlockNormals", 3, 6), Int("PowersOf2", 17), Float("PowersOf2Inverse", 17), Float("ShadingRatios", 16),
                Int("TankShadingRadius"), Float("Alpha"),
                // Per frame
                Int("ExplosionEnabled"), Vector("ExplosionData", 4), Vector("ExplosionData2", 3), Vector("TankPositions", 4, 8),
                Int("TankShadingCount"), Float("TimeUnpaused"),
                // Tanks
                Vector("TankColors", 3, 8), TextureParam("TankFlag"), Int("MaxPlayers"),
                Int("TankIndexBase"), Int("TankIndexBaseNoColor"), Int("TankIndexWheelFL"), Int("TankIndexWheelFR"), Int("TankIndexWheelRL"), Int("TankIndexWheelRR"),
                Int("TankIndexTurret"), Int("TankIndexCannon"), Int("TankIndexCannonEnd"), Int("TankIndexFlag"), Int("TankIndexFlagPole"), Int("TankIndexAntenna"),
                Int("TankIndexTurretControls"), Int("TankIndexTurretControlsNoColor"), Int("TankIndexTurretControlsGlass"),
                Float("TankCannonLength"), Vector("TankCannonInitialOffset", 3), Vector("TankPoleInitialOffset", 3), Float("TankPoleLength"),
                Vector("TankAntennaInitialOffset", 3), Vector("TankWheelInitialOffset", 3),
                Float("TankTrackOffsetLateral"), Float("TankTrackOffsetForward"), Float("TankTrackOffsetUp"),
                Vector("ControlPoints_TrackPartPos", 2, 9), Float("ControlPoints_TrackPartRot", 9),
                // Special blocks
                Vector("ColorsSpecialBlocks", 3, 16), Vector("ScalesSpecialBlocks", 3, 16), Float("GravitysSpecialBlocks", 16), Float("LifeTimesSpecialBlocks", 16),
                // Environment and aiming
                TextureParam("CloudsTexture"), TextureParam("WaterTexture"), Vector("WaterDeepColor", 3), Vector("LevelCenter2D", 3), Vector("AimingRayColor", 3),
                // GUI
                Vector("SelectedColorGUI", 3), Vector("TransitionsGUI", 3, MaxGuiItems), TextureParam("TextureGUI"), Int("IndexCursorGUI"),
                Float("HealfOffsetUVxGUI"), Vector("PlayerPositionsGUI", 3, 8), Vector("CamPosGUI", 3),
            };

            const string world =
                "attribute vec4 a_pos; attribute vec4 a_info; varying vec4 v_color;\n"
                + "void main()\n{\n"
                // Byte4 word: b0 = Y >> 2, b1 = (Y & 3) << 6 | Z >> 5, b2 = (Z & 31) << 3 | X >> 8, b3 = X & 255.
                + "    vec4 b = a_pos;\n"
                + "    vec4 p = vec4(mod(b.z, 8.0) * 256.0 + b.w, b.x * 4.0 + floor(b.y / 64.0), mod(b.y, 64.0) * 32.0 + floor(b.z / 8.0), 1.0);\n"
                // Info word: type (4 bits), normal code (4), shading (4), random (8).
                + "    float w = a_info.x;\n"
                + "    int kind = int(mod(w, 16.0));\n"
                + "    float normal = mod(floor(w / 16.0), 16.0);\n"
                + "    int shading = int(mod(floor(w / 256.0), 16.0));\n"
                + "    float random = floor(w / 4096.0) / 254.0 - 0.5;\n"
                + "    vec3 c = U[P_BlockColors + kind].xyz + random * abs(U[P_PreComputedColorRandomizationAmounts + kind].x);\n"
                // Up, Down, Right, Left, Back, Front.
                + "    float side = normal < 0.5 ? 1.0 : normal < 1.5 ? 0.55 : normal < 3.5 ? 0.82 : 0.7;\n"
                + "    v_color = vec4(c * side * U[P_ShadingRatios + shading].x, U[P_Alpha].x);\n"
                + "    Fix(MUL(MUL(p, P_View), P_Projection));\n}\n";

            // Tank.VertexModel per vertex, Tank.Vertex per instance: world = position + rotation rows x (mesh x scale).
            // Parts that the game's shader moves into place (wheels, flag, pole, antenna) and the tracks (negative
            // part indices) are left out; the cannon is put back at rest. A disabled slot has scale 0.
            const string tank =
                "attribute vec4 a_pos; attribute vec4 a_normal; attribute vec4 a_part; attribute vec4 a_at;\n"
                + "attribute vec4 a_r0; attribute vec4 a_r1; attribute vec4 a_r2; attribute vec4 a_scale; attribute vec4 a_index;\n"
                + "varying vec4 v_color;\n"
                + "void main()\n{\n"
                + "    float k = a_part.x;\n"
                + "    vec3 m = a_pos.xyz;\n"
                + "    if (k > 16.5 && k < 19.5)\n"
                + "        m -= U[P_TankCannonInitialOffset].xyz + vec3(0.0, 0.0, k > 18.5 ? U[P_TankCannonLength].x : 0.0);\n"
                + "    m *= a_scale.xyz;\n"
                + "    vec3 p = a_at.xyz + m.x * a_r0.xyz + m.y * a_r1.xyz + m.z * a_r2.xyz;\n"
                + "    vec3 n = a_normal.x * a_r0.xyz + a_normal.y * a_r1.xyz + a_normal.z * a_r2.xyz;\n"
                + "    float light = 0.55 + 0.45 * max(dot(n, vec3(0.27, 0.9, 0.34)), 0.0);\n"
                + "    v_color = vec4(U[P_TankColors + int(a_index.x)].xyz * light, 1.0);\n"
                + "    bool shown = k > -0.5 && (k < 2.5 || (k > 15.5 && k < 19.5) || k > 25.5);\n"
                + "    Fix(shown ? MUL(MUL(vec4(p, 1.0), P_View), P_Projection) : vec4(0.0, 0.0, 2.0, 1.0));\n}\n";

            // Items: X = selection (or cursor position along the panel), Y = shown, Z = cursor position down the panel.
            const string gui =
                "attribute vec4 a_pos; attribute vec4 a_uv; attribute vec4 a_index; attribute vec4 a_rotX; attribute vec4 a_selected;\n"
                + "varying vec2 v_uv; varying vec4 v_tint;\n"
                + "void main()\n{\n"
                + "    int i = int(a_index.x + 0.5);\n"
                + "    vec3 t = U[P_TransitionsGUI + i].xyz;\n"
                + "    vec3 p = a_pos.xyz;\n"
                + "    v_uv = a_uv.xy;\n"
                + "    v_tint = vec4(1.0, 1.0, 1.0, t.y);\n"
                + "#ifdef NAMES\n"
                // A name tag floats above its player; the cell is stored upside down, hence the half turn.
                + "    vec3 head = U[P_PlayerPositionsGUI + i].xyz + vec3(0.0, 3.0, 0.0);\n"
                + "    vec4 c = MUL(MUL(vec4(head, 1.0), P_View), P_Projection);\n"
                + "    float s = clamp(8.0 / max(length(U[P_CamPosGUI].xyz - head), 0.01), 0.08, 0.4);\n"
                + "    vec4 o = MUL(vec4(c.x / c.w * 17.78 - p.x * s, c.y / c.w * 10.0 - p.y * s, 0.0, 1.0), P_ViewProjGUI);\n"
                + "    o.z = clamp(c.z / c.w, 0.0, 1.0) * o.w;\n"
                + "    v_tint.a *= t.x;\n"
                + "    Fix(c.w > 0.0 ? o : vec4(0.0, 0.0, 2.0, 1.0));\n"
                + "#else\n"
                + "#ifdef MENUS\n"
                // The cursor moves across its panel; other items move toward the camera and turn gold when selected.
                + "    if (i == int(U[P_IndexCursorGUI].x))\n"
                + "        p.xy += a_selected.xy * t.xz;\n"
                + "    else\n"
                + "    {\n"
                + "        p += a_selected.xyz * t.x;\n"
                + "        v_tint.rgb = mix(vec3(1.0), U[P_SelectedColorGUI].xyz, t.x);\n"
                + "    }\n"
                + "#else\n"
                // HUD: the health strip slides along its row; unselected items are dimmed.
                + "    if (i == 3)\n"
                + "        v_uv.x += U[P_HealfOffsetUVxGUI].x;\n"
                + "    v_tint.rgb *= mix(0.45, 1.0, t.x);\n"
                + "#endif\n"
                // Items swing in around their vertical edge as they appear.
                + "    float a = (1.0 - t.y) * 1.5708;\n"
                + "    float dx = p.x - a_rotX.x;\n"
                + "    p.x = a_rotX.x + dx * cos(a);\n"
                + "    p.z -= abs(dx) * sin(a);\n"
                + "    Fix(MUL(vec4(p, 1.0), P_ViewProjGUI));\n"
                + "#endif\n"
                + "}\n";

            var guiAttributes = new[]
            {
                ("a_pos", VertexElementUsage.Position, 0), ("a_uv", VertexElementUsage.TextureCoordinate, 0), ("a_index", VertexElementUsage.BlendWeight, 0),
                ("a_rotX", VertexElementUsage.BlendWeight, 1), ("a_selected", VertexElementUsage.BlendWeight, 2),
            };
            Shader[] shaders =
            {
                // 0, 1: draw nothing (the position lies beyond the far plane).
                new Shader { Vertex = true, Source = "void main() { gl_Position = vec4(0.0, 0.0, 2.0, 1.0); }\n" },
                new Shader { Source = "void main() { gl_FragColor = vec4(0.0); }\n" },
                // 2, 3: WorldXbox
                new Shader
                {
                    Vertex = true, Source = world,
                    Uses = new[] { "View", "Projection", "BlockColors", "PreComputedColorRandomizationAmounts", "ShadingRatios", "Alpha" },
                    Attributes = new[] { ("a_pos", VertexElementUsage.Position, 1), ("a_info", VertexElementUsage.Position, 3) },
                },
                new Shader { Source = "varying vec4 v_color;\nvoid main() { gl_FragColor = v_color; }\n" },
                // 4, 5, 6: GUImenus, GUIgameplayItems, GUInames; 7: their pixel shader
                new Shader { Vertex = true, Source = "#define MENUS\n" + gui, Attributes = guiAttributes, Uses = new[] { "ViewProjGUI", "TransitionsGUI", "IndexCursorGUI", "SelectedColorGUI" } },
                new Shader { Vertex = true, Source = gui, Attributes = guiAttributes, Uses = new[] { "ViewProjGUI", "TransitionsGUI", "HealfOffsetUVxGUI" } },
                new Shader
                {
                    Vertex = true, Source = "#define NAMES\n" + gui, Attributes = guiAttributes,
                    Uses = new[] { "ViewProjGUI", "TransitionsGUI", "View", "Projection", "PlayerPositionsGUI", "CamPosGUI" },
                },
                new Shader { Texture = "TextureGUI", ClampSampler = true, Source = "varying vec2 v_uv; varying vec4 v_tint;\nvoid main() { gl_FragColor = texture2D(s0, v_uv) * v_tint; }\n" },
                // 8: Tank (pixel shader 3)
                new Shader
                {
                    Vertex = true, Source = tank, Uses = new[] { "View", "Projection", "TankColors", "TankCannonInitialOffset", "TankCannonLength" },
                    Attributes = new[]
                    {
                        ("a_pos", VertexElementUsage.Position, 0), ("a_normal", VertexElementUsage.Normal, 0), ("a_part", VertexElementUsage.Normal, 3),
                        ("a_at", VertexElementUsage.Position, 1), ("a_r0", VertexElementUsage.Position, 2), ("a_r1", VertexElementUsage.Position, 3),
                        ("a_r2", VertexElementUsage.Position, 4), ("a_scale", VertexElementUsage.BlendWeight, 1), ("a_index", VertexElementUsage.BlendWeight, 2),
                    },
                },
            };

            var techniques = new[]
            {
                ("WorldXbox", 2, 3), ("GUImenus", 4, 7), ("GUIgameplayItems", 5, 7), ("GUInames", 6, 7),
                ("TankWorldShading", 0, 1), ("Tank", 8, 3), ("SpecialBlock", 0, 1), ("ParticleBlock", 0, 1), ("HiderBlock", 0, 1),
                ("AimingRay", 0, 1), ("BuilderAimingBlock", 0, 1), ("EnvironmentClouds", 0, 1), ("EnvironmentWaterDeep", 0, 1), ("EnvironmentWater", 0, 1),
            };
            return Build(parameters, shaders, techniques);
        }
    }
}
