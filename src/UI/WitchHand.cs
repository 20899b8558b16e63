/*
 * Loads a skinned hand model from a binary file under the plugin folder, then shows it at a
 * player's chest and animates it on the CPU. Load reads the file once into static arrays. Show
 * builds the shared meshes and materials on first use, creates a GameObject for the hand and a
 * child for the outline, and poses the first frame. Animate, called with the clip time, blends the
 * bone keyframes, skins the vertices, colours each triangle by its angle to the viewing camera and
 * pushes out the outline shell. Hide destroys the objects but keeps the meshes and materials for
 * the next Show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalZero.UI
{
    /// <summary>
    /// The Witch's hand: a skinned, flat-shaded mesh read from 'witch_hand.zmesh', posed from its
    /// baked keyframes and placed at the taken player's chest, with an outline shell drawn
    /// around it. It is painted with HDRP/Unlit where the game has it.
    ///
    /// Each triangle is shaded by how far it turns away from the camera the hand is seen through.
    /// </summary>
    internal static class WitchHand
    {
        private const string FileName = "witch_hand.zmesh";
        internal const float ArmYaw = 35f;
        internal const float ArmPitch = 12f;
        internal const float PortalDistance = 2.9f;

        /// <summary>
        /// Show multiplies this onto the player's rotation, so the arm is turned 35° about the up
        /// axis and tilted 12° from the player's facing.
        /// </summary>
        private static readonly Quaternion ArmComesFrom = Quaternion.Euler(-ArmPitch, ArmYaw, 0f);
        private static readonly Color32 OutlineColour = new Color32(0x80, 0x2C, 0xB0, 0xFF);
        // Outline width per metre of distance from the eye, clamped to these bounds.
        private const float OutlinePerMetre = 0.004f;
        /// <summary>
        /// Example: a vertex 2 m from the eye gets 2 × 0.004 = 0.008; at 0.2 m the 0.0008 is raised
        /// to 0.0015, and at 5 m the 0.02 is lowered to 0.016.
        /// </summary>
        private const float OutlineThinnest = 0.0015f;
        private const float OutlineThickest = 0.016f;

        // The eye height the model is authored at. A player's own eye height over it is the
        // factor the whole hand is scaled by.
        private const float ModelEyeHeight = 1.62f;
        // The fraction of the eye height at which the hand is placed.
        private const float HeartOfEyeHeight = 0.77f;

        // Decoded once from the file.
        private static bool loaded;
        /// <summary>
        /// Header values; Pose multiplies clip seconds by fps to find a keyframe, and the last
        /// usable frame is frameCount - 1.
        /// </summary>
        private static float fps;
        private static int frameCount;
        private static int boneCount;
        private static int triangleCount;
        /// <summary>
        /// Parent index per bone, negative for a root; Read rejects any parent not below its own
        /// index, so Pose can walk bones in order.
        /// </summary>
        private static int[] parents;
        /// <summary>
        /// Read fills the top three rows and leaves the bottom row as identity.
        /// </summary>
        private static Matrix4x4[] inverseBind;
        private static Vector3[] bindVertices;
        /// <summary>
        /// Each vertex follows at most two bones; weightA is boneA's share from 0 to 1 and boneB
        /// takes the rest.
        /// </summary>
        private static byte[] boneA, boneB;
        private static float[] weightA;
        private static int[] corners;     // three per triangle
        /// <summary>
        /// Row of the palette, already clamped in Read to the palette's height.
        /// </summary>
        private static byte[] grain;      // per triangle
        private static bool[] plain;      // per triangle: outline has nothing here
        // Stored frame by frame, bone by bone.
        private static Vector3[] framePosition;
        private static Quaternion[] frameRotation;
        /// <summary>
        /// Index is frame × boneCount + bone; a single uniform scale per key.
        /// </summary>
        private static float[] frameScale;

        // The palette the bands pick from, in the file's own order.
        private static int paletteWidth, paletteHeight;
        private static Color32[] palette;
        /// <summary>
        /// Thresholds on how edge-on a triangle is, splitting it into four bands 0 to 3.
        /// </summary>
        private static readonly float[] bandEdges = new float[3];

        // Arm-local per frame, rebuilt in place every tick.
        private static Matrix4x4[] world;
        /// <summary>
        /// world[bone] × inverseBind[bone]: moves a bind-pose vertex to where the bone now puts it.
        /// </summary>
        private static Matrix4x4[] skin;
        private static Vector3[] skinned;
        /// <summary>
        /// Three entries per triangle, one per corner, so no vertex is shared between triangles.
        /// </summary>
        private static Vector3[] meshVertices;
        private static Vector2[] meshUv;
        private static Mesh mesh;
        private static Material material;
        /// <summary>
        /// Once set, Prepare returns false at once and no later Show builds anything.
        /// </summary>
        private static bool noShader;

        // The outline: the skinned vertices pushed out along their smoothed normals, with plain
        // triangles left out and the winding reversed. The push is scaled by the size of the
        // bone under each vertex.
        private static Vector3[] normals;
        private static Vector3[] outlineVertices;
        private static float[] boneSize;     // arm-local, one per bone
        private static Mesh outlineMesh;
        private static Material outlineMaterial;

        // Follows the taken player, placed at their chest and turned with them.
        private static GameObject root;
        private static PlayerControllerB victim;
        private static bool firstPerson;
        /// <summary>
        /// Captured once in Show; Animate reuses it, so the hand keeps the rotation the player had
        /// when it appeared.
        /// </summary>
        private static Quaternion armFrom;

        /// <summary>
        /// False until Read finishes without throwing.
        /// </summary>
        internal static bool Available => loaded;

        internal static void Load()
        {
            try
            {
                string path = Find();
                if (path == null)
                {
                    Plugin.Log.LogWarning(
                        "'witch_hand.zmesh' is not next to LethalZero.dll; the Witch's hand will not be shown.");
                    return;
                }

                // Read throws on a bad or truncated file, which lands in the catch below with
                // loaded still false.
                Read(File.ReadAllBytes(path));
                loaded = true;
                // Example: 45 frames at 30 fps logs 1.50 s.
                Plugin.Log.LogInfo(string.Format(
                    "Witch's hand: {0} triangles, {1} bones, {2:0.00} s of animation.",
                    triangleCount, boneCount, frameCount / fps));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not read 'witch_hand.zmesh' ("
                    + exception.Message + "); the Witch's hand will not be shown.");
            }
        }

        /// <summary>
        /// Brought up at the start of its animation for the taken player, failing quietly and
        /// leaving no hand if anything goes wrong.
        /// </summary>
        internal static void Show(PlayerControllerB taken, bool throughTheirEyes)
        {
            // Clears any earlier hand first, so at most one exists at a time.
            Hide();
            if (!loaded || taken == null || !Prepare()) return;
            try
            {
                // Seen through the taken player's own camera, or else through the watcher's.
                Camera cam = throughTheirEyes ? taken.gameplayCamera : Watcher();
                // Returns before any state is set; the watcher path goes on even with a null
                // camera, and VisibleLayer then gives layer 0.
                if (throughTheirEyes && cam == null) return;

                victim = taken;
                firstPerson = throughTheirEyes;
                armFrom = taken.transform.rotation * ArmComesFrom;

                // On a layer the chosen camera draws, so the hand is not culled from that view.
                root = new GameObject("LethalZero.WitchHand") { layer = VisibleLayer(cam) };
                Dress(root, mesh, material);
                if (outlineMaterial != null)
                {
                    GameObject line = new GameObject("Outline") { layer = root.layer };
                    line.transform.SetParent(root.transform, false);
                    Dress(line, outlineMesh, outlineMaterial);
                }
                // Poses frame zero right away so the first drawn frame is not the empty, zeroed
                // vertex buffer.
                Animate(0f);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("The Witch's hand could not be shown: " + exception.Message);
                // Destroys whatever part was built, leaving no half-made hand.
                Hide();
            }
        }

        /// <summary>
        /// Places and poses the hand for the given time into its animation, then shades and
        /// outlines it for the camera it is seen through.
        /// </summary>
        internal static void Animate(float clipSeconds)
        {
            // Nothing to do when no hand is shown.
            if (root == null) return;
            // Unity's null check is also true for a destroyed player object, which takes the hand
            // down with it.
            if (victim == null)
            {
                Hide();
                return;
            }
            Transform t = root.transform;
            // Position follows the player every tick; rotation stays the one captured in Show.
            t.SetPositionAndRotation(Heart(victim), armFrom);
            t.localScale = Vector3.one * Size(victim);
            // Must run before Facet and Outline, which read the skinned vertices and bone sizes it
            // writes.
            Pose(clipSeconds);

            Camera cam = firstPerson ? victim.gameplayCamera : Watcher();
            // The eye is put in the root's local space, the same space as the skinned vertices, so
            // the local scale is taken into account; without a camera a fixed point slightly above
            // and behind the hand is used.
            Vector3 eye = cam != null
                ? t.InverseTransformPoint(cam.transform.position)
                : new Vector3(0f, 0.2f, -0.5f);
            Facet(eye);
            mesh.vertices = meshVertices;
            mesh.uv = meshUv;
            mesh.RecalculateBounds();

            // Outline uses the smoothed normals of this tick's pose, so it runs after Pose here
            // too.
            if (outlineMaterial != null)
            {
                Outline(eye);
                outlineMesh.vertices = outlineVertices;
                outlineMesh.RecalculateBounds();
            }
        }

        internal static void Hide()
        {
            // Destroying the root also takes the outline child; the meshes and materials are left
            // for reuse.
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            victim = null;
        }

        /// <summary>
        /// Example: an eye height of 1.62 places the hand 1.62 × 0.77 ≈ 1.25 m along the player's
        /// up from their origin.
        /// </summary>
        internal static Vector3 Heart(PlayerControllerB p)
            => p.transform.position + p.transform.up * (EyeHeight(p) * HeartOfEyeHeight);

        /// <summary>
        /// Example: eye height 2.43 gives 2.43 / 1.62 = 1.5; with no eye transform EyeHeight
        /// returns 1.62 and the scale is 1.
        /// </summary>
        internal static float Size(PlayerControllerB p) => EyeHeight(p) / ModelEyeHeight;

        private static void Dress(GameObject go, Mesh shape, Material look)
        {
            // sharedMesh and sharedMaterial make every showing use the one mesh and material that
            // Animate rewrites.
            go.AddComponent<MeshFilter>().sharedMesh = shape;
            // No shadows, probes or motion vectors.
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = look;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }

        private static Camera Watcher()
        {
            // Prefers the round's active camera, then the local player's, then Camera.main, which
            // may itself be null.
            StartOfRound start = StartOfRound.Instance;
            if (start != null && start.activeCamera != null) return start.activeCamera;
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            return local != null && local.gameplayCamera != null ? local.gameplayCamera : Camera.main;
        }

        private static float EyeHeight(PlayerControllerB p)
        {
            // Height is the eye's offset projected on the player's up, so a tilted player is
            // measured along their own axis, clamped to 0.8–4.
            Transform eye = p.gameplayCamera != null ? p.gameplayCamera.transform : p.playerEye;
            if (eye == null) return ModelEyeHeight;
            return Mathf.Clamp(Vector3.Dot(eye.position - p.transform.position, p.transform.up),
                0.8f, 4f);
        }

        private static int VisibleLayer(Camera cam)
        {
            // Layer 0 when the camera sees the default layer or there is no camera; otherwise the
            // lowest layer in its mask, e.g. a mask of only bit 3 gives layer 3.
            if (cam == null || (cam.cullingMask & 1) != 0) return 0;
            for (int i = 1; i < 32; i++)
                if ((cam.cullingMask & (1 << i)) != 0) return i;
            return 0;
        }

        private static void Pose(float clipSeconds)
        {
            // Example at 30 fps: 0.51 s gives t = 15.3, so a = 15, b = 16, f = 0.3; past the end t
            // clamps to the last frame and b equals a.
            float t = Mathf.Clamp(clipSeconds * fps, 0f, frameCount - 1);
            int a = (int)t;
            int b = Math.Min(a + 1, frameCount - 1);
            float f = t - a;

            for (int bone = 0; bone < boneCount; bone++)
            {
                int qa = a * boneCount + bone, qb = b * boneCount + bone;
                float scale = Mathf.LerpUnclamped(frameScale[qa], frameScale[qb], f);
                Matrix4x4 local = Matrix4x4.TRS(
                    Vector3.LerpUnclamped(framePosition[qa], framePosition[qb], f),
                    Quaternion.SlerpUnclamped(frameRotation[qa], frameRotation[qb], f),
                    new Vector3(scale, scale, scale));
                // The parent's world matrix is already this tick's because parents always come
                // before their children.
                world[bone] = parents[bone] >= 0 ? world[parents[bone]] * local : local;
                skin[bone] = world[bone] * inverseBind[bone];
                // Product of the scales down the chain from the root, used by Outline to thin the
                // stroke on shrunken bones.
                boneSize[bone] = parents[bone] >= 0 ? boneSize[parents[bone]] * scale : scale;
            }

            for (int i = 0; i < bindVertices.Length; i++)
            {
                Vector3 p = skin[boneA[i]].MultiplyPoint3x4(bindVertices[i]);
                float w = weightA[i];
                // A weight of 1 (byte 255) uses boneA alone and skips the second transform.
                if (w < 1f)
                {
                    // Blended linearly with the second bone.
                    p = p * w + skin[boneB[i]].MultiplyPoint3x4(bindVertices[i]) * (1f - w);
                }
                skinned[i] = p;
            }
        }

        // One colour for all of a triangle's corners: its column in the palette is the band of
        // how far it turns away from the eye, its row is its grain.
        private static void Facet(Vector3 eye)
        {
            for (int t = 0; t < triangleCount; t++)
            {
                int o = t * 3;
                Vector3 a = skinned[corners[o]], b = skinned[corners[o + 1]], c = skinned[corners[o + 2]];
                // Corners are copied into their own slots, matching the one-to-one triangle
                // indices built in Prepare.
                meshVertices[o] = a; meshVertices[o + 1] = b; meshVertices[o + 2] = c;

                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                Vector3 toEye = (eye - (a + b + c) / 3f).normalized;
                // 0 when the triangle faces the eye head on or directly away, rising towards 1 as
                // it turns edge-on.
                float faced = 1f - Mathf.Abs(Vector3.Dot(normal, toEye));
                // Checked from the highest edge down; e.g. with edges 0.2, 0.5, 0.8 a value of 0.6
                // falls in band 2.
                int band = faced >= bandEdges[2] ? 3
                    : faced >= bandEdges[1] ? 2
                    : faced >= bandEdges[0] ? 1 : 0;

                // UV at a texel centre. Example: palette width 4, band 2 gives u = 2.5 / 4 =
                // 0.625; height 3, grain 1 gives v = 1.5 / 3 = 0.5. A band past the palette's
                // width uses its last column.
                Vector2 u = new Vector2(
                    (Math.Min(band, paletteWidth - 1) + 0.5f) / paletteWidth,
                    (grain[t] + 0.5f) / paletteHeight);
                meshUv[o] = u; meshUv[o + 1] = u; meshUv[o + 2] = u;
            }
        }

        private static void Outline(Vector3 eye)
        {
            // Area-weighted normals summed per vertex; each vertex is pushed out along its normal
            // by a width that grows with its distance from the eye and shrinks with its bone.
            Array.Clear(normals, 0, normals.Length);
            for (int c = 0; c < corners.Length; c += 3)
            {
                int a = corners[c], b = corners[c + 1], d = corners[c + 2];
                // The cross product's length is twice the triangle's area, so larger triangles
                // weigh more in the summed normal.
                Vector3 area = Vector3.Cross(skinned[b] - skinned[a], skinned[d] - skinned[a]);
                normals[a] += area; normals[b] += area; normals[d] += area;
            }
            for (int v = 0; v < skinned.Length; v++)
            {
                Vector3 n = normals[v];
                float size = n.magnitude;
                // A vertex with no usable normal stays on the skin instead of dividing by a
                // near-zero length.
                if (size < 1e-20f) { outlineVertices[v] = skinned[v]; continue; }

                float stroke = Mathf.Clamp(
                    Vector3.Distance(eye, skinned[v]) * OutlinePerMetre,
                    OutlineThinnest, OutlineThickest);
                // Dividing by the length makes n a unit direction; the push is the stroke times
                // the bone's size, capped at 1, so scaled-down bones get a thinner line.
                outlineVertices[v] = skinned[v] + n *
                    (stroke * Mathf.Min(1f, boneSize[boneA[v]]) / size);
            }
        }

        /// <summary>
        /// Builds the meshes and materials once rather than once per showing.
        /// A build of the game with none of the shaders keeps no hand at all.
        /// </summary>
        private static bool Prepare()
        {
            if (noShader) return false;

            if (mesh == null)
            {
                // Three vertices per triangle, no sharing, so each triangle can hold its own UV
                // and so its own colour.
                int n = triangleCount * 3;
                meshVertices = new Vector3[n];
                meshUv = new Vector2[n];
                // Every corner its own vertex, so each triangle holds one colour.
                int[] tris = new int[n];
                for (int i = 0; i < n; i++) tris[i] = i;
                mesh = new Mesh { name = "LethalZero.WitchHand", hideFlags = HideFlags.HideAndDontSave };
                mesh.MarkDynamic();
                // Vertices are assigned before triangles so every index is in range when the
                // triangle list is set.
                mesh.vertices = meshVertices;
                mesh.uv = meshUv;
                mesh.triangles = tris;
            }

            if (outlineMesh == null)
            {
                // The outline indexes the skinned vertices directly, sharing them between
                // triangles so summed normals are smooth and the shell stays closed.
                outlineVertices = new Vector3[bindVertices.Length];
                normals = new Vector3[bindVertices.Length];
                var tris = new List<int>(corners.Length);
                for (int c = 0; c < corners.Length; c += 3)
                {
                    if (plain[c / 3]) continue;
                    // Corners 1 and 2 are swapped to reverse the winding, which flips the side of
                    // the shell that single-sided drawing keeps.
                    tris.Add(corners[c]); tris.Add(corners[c + 2]); tris.Add(corners[c + 1]);
                }
                outlineMesh = new Mesh { name = "LethalZero.WitchHandOutline", hideFlags = HideFlags.HideAndDontSave };
                outlineMesh.MarkDynamic();
                outlineMesh.vertices = outlineVertices;
                outlineMesh.triangles = tris.ToArray();
            }

            if (material == null)
            {
                material = Paint("LethalZero.WitchHand", Swatch("LethalZero.WitchHandPalette",
                    paletteWidth, paletteHeight, palette), true);
                if (material == null)
                {
                    // The texture made for this attempt is not kept; noShader stops any later
                    // attempt.
                    noShader = true;
                    Plugin.Log.LogWarning(
                        "Witch's hand: no usable shader in this build of the game; the hand will not be shown.");
                    return false;
                }
                // The outline is one flat colour, drawn single-sided.
                outlineMaterial = Paint("LethalZero.WitchHandOutline",
                    Swatch("LethalZero.WitchHandOutlineColour", 1, 1, new[] { OutlineColour }), false);
            }
            return true;
        }

        private static Texture2D Swatch(string name, int width, int height, Color32[] colours)
        {
            // Point filtering with clamping makes each texel-centre UV read exactly one palette
            // colour with no blending.
            Texture2D t = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Fills rows from the bottom, so palette row 0 is the row that grain 0 samples.
            t.SetPixels32(colours);
            t.Apply(false, false);
            return t;
        }

        private static Material Paint(string name, Texture2D texture, bool bothSides)
        {
            // First shader found wins.
            (string shader, string map, string colour)[] looks =
            {
                ("HDRP/Unlit", "_UnlitColorMap", "_UnlitColor"),
                ("HDRP/Lit", "_BaseColorMap", "_BaseColor"),
                ("Unlit/Texture", "_MainTex", "_Color"),
            };
            // HDRP/Unlit first, then HDRP/Lit, then Unlit/Texture; null only when none is in the
            // build.
            foreach (var look in looks)
            {
                Shader sh = Shader.Find(look.shader);
                if (sh == null) continue;

                Material m = new Material(sh) { name = name, hideFlags = HideFlags.HideAndDontSave };
                if (m.HasProperty(look.map)) m.SetTexture(look.map, texture);
                // A white tint leaves the texture's colours unchanged.
                if (m.HasProperty(look.colour)) m.SetColor(look.colour, Color.white);
                // Only the hand asks for both sides, so the fallback notice below is logged once,
                // for the hand.
                if (bothSides)
                {
                    // Drawn from both sides.
                    if (m.HasProperty("_DoubleSidedEnable")) m.SetFloat("_DoubleSidedEnable", 1f);
                    // Each property is set only where the found shader has it.
                    if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", (float)CullMode.Off);
                    if (m.HasProperty("_CullModeForward")) m.SetFloat("_CullModeForward", (float)CullMode.Off);
                    m.EnableKeyword("_DOUBLESIDED_ON");
                    if (look.shader != "HDRP/Unlit")
                        Plugin.Log.LogInfo("Witch's hand: HDRP/Unlit is not in this build, using " + look.shader + ".");
                }
                return m;
            }
            return null;
        }

        private static string Find()
        {
            if (string.IsNullOrEmpty(Plugin.PluginDir)) return null;
            // Searches every subfolder; the first match is used.
            string[] found = Directory.GetFiles(Plugin.PluginDir, FileName, SearchOption.AllDirectories);
            return found.Length > 0 ? found[0] : null;
        }

        private static void Read(byte[] data)
        {
            // BinaryReader reads little-endian values; a short file throws EndOfStreamException,
            // which Load catches.
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                if (r.ReadByte() != 'Z' || r.ReadByte() != 'H' || r.ReadByte() != 'N' || r.ReadByte() != 'D')
                    throw new InvalidDataException("not a hand file");
                int version = r.ReadUInt16();
                if (version != 2)
                    throw new InvalidDataException("version " + version
                        + " is not understood (this build reads version 2)");

                // Header after the four marker bytes and version: fps, frame count, bone count,
                // vertex count, triangle count.
                fps = r.ReadSingle();
                frameCount = r.ReadUInt16();
                boneCount = r.ReadByte();
                int vertexCount = r.ReadUInt16();
                triangleCount = r.ReadUInt16();
                if (fps <= 0f || frameCount < 1 || boneCount < 1 || vertexCount < 3 || triangleCount < 1)
                    throw new InvalidDataException("empty");

                paletteWidth = r.ReadByte();
                paletteHeight = r.ReadByte();
                if (paletteWidth < 1 || paletteHeight < 1) throw new InvalidDataException("no palette");
                // Four bytes per colour, red, green, blue, alpha, row by row.
                palette = new Color32[paletteWidth * paletteHeight];
                for (int i = 0; i < palette.Length; i++)
                    palette[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                for (int i = 0; i < 3; i++) bandEdges[i] = r.ReadSingle();

                parents = new int[boneCount];
                inverseBind = new Matrix4x4[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    // Signed byte, so a negative value marks a root bone.
                    parents[i] = r.ReadSByte();
                    if (parents[i] >= i) throw new InvalidDataException("bones out of order");
                    Matrix4x4 m = Matrix4x4.identity;
                    for (int row = 0; row < 3; row++)
                        for (int col = 0; col < 4; col++) m[row, col] = r.ReadSingle();
                    inverseBind[i] = m;
                }

                bindVertices = new Vector3[vertexCount];
                boneA = new byte[vertexCount];
                boneB = new byte[vertexCount];
                weightA = new float[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    bindVertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    boneA[i] = r.ReadByte();
                    boneB[i] = r.ReadByte();
                    // A byte weight scaled to 0–1, e.g. 128 gives about 0.502.
                    weightA[i] = r.ReadByte() / 255f;
                    if (boneA[i] >= boneCount || boneB[i] >= boneCount)
                        throw new InvalidDataException("vertex on a missing bone");
                }

                corners = new int[triangleCount * 3];
                grain = new byte[triangleCount];
                plain = new bool[triangleCount];
                for (int t = 0; t < triangleCount; t++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int v = r.ReadUInt16();
                        if (v >= vertexCount) throw new InvalidDataException("triangle on a missing vertex");
                        corners[t * 3 + c] = v;
                    }
                    // High bit marks a plain triangle, the low seven bits are its grain; e.g. 133
                    // gives plain and grain 5, lowered if the palette has fewer rows.
                    int packed = r.ReadByte();
                    plain[t] = (packed & 128) != 0;
                    grain[t] = (byte)Math.Min(packed & 127, paletteHeight - 1);
                }

                // Keys are read frame by frame, each holding every bone in order.
                int keys = frameCount * boneCount;
                framePosition = new Vector3[keys];
                frameRotation = new Quaternion[keys];
                frameScale = new float[keys];
                for (int i = 0; i < keys; i++)
                {
                    framePosition[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    frameRotation[i] = new Quaternion(
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    frameScale[i] = r.ReadSingle();
                }

                // Work buffers sized to the counts just read; Pose rewrites them in place on every
                // tick.
                world = new Matrix4x4[boneCount];
                skin = new Matrix4x4[boneCount];
                skinned = new Vector3[vertexCount];
                boneSize = new float[boneCount];
            }
        }
    }
}
