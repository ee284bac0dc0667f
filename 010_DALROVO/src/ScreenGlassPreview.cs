/*
 * Draws a preview of a screen breaking into glass shards. A shard mesh is generated from material
 * settings, the camera colour target is copied once into a snapshot texture, and the material's
 * GlassPieces pass draws the mesh over the live target while sampling that frozen copy. Prepare
 * rebuilds the mesh only when ray count, seed, scale, branch chance, centre or aspect change, and
 * a rebuild clears the capture flag so the next Render copies the screen again. Render disposes
 * the mesh and snapshot once the phase passes the glass lifetime; both are owned here and freed by
 * Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DALROVO
{
    public sealed class ScreenGlassPreview : IDisposable
    {
        /// <summary>
        /// Property ids are resolved once: SceneId receives the snapshot, and ProjectionYId
        /// receives the sign of the camera's vertical projection.
        /// </summary>
        private static readonly int SceneId = Shader.PropertyToID("_ShardScene");
        private static readonly int ProjectionYId = Shader.PropertyToID("_ShardProjectionY");

        /// <summary>
        /// Cache key for the current Mesh. pattern holds ray count, seed, glass scale and branch
        /// chance; viewport holds centre x, centre y and aspect, in the order Prepare reads them.
        /// </summary>
        private Vector4 pattern;
        private Vector3 viewport;
        /// <summary>
        /// True once the screen has been copied into Snapshot. It is cleared when the mesh is
        /// rebuilt or the snapshot released, which forces a fresh copy on the next Render.
        /// </summary>
        private bool captured;
        public Mesh Mesh { get; private set; }
        public RenderTexture Snapshot { get; private set; }

        /// <summary>
        /// Builds or reuses the shard mesh for the material's current settings; vector equality on
        /// the six read values decides reuse, and any difference destroys the old mesh and
        /// generates a new one.
        /// </summary>
        public void Prepare(Material material)
        {
            if (!material) throw new ArgumentNullException(nameof(material));

            Vector4 nextPattern = new Vector4(
                material.GetFloat("_GlassRayCount"),
                material.GetFloat("_Seed"),
                material.GetFloat("_GlassScale"),
                material.GetFloat("_BranchChance"));
            Vector4 center = material.GetVector("_Center");
            Vector3 nextViewport = new Vector3(
                center.x,
                center.y,
                material.GetFloat("_Aspect"));
            // Reuse requires an existing mesh, so after Dispose the null Mesh forces a rebuild
            // even with unchanged settings.
            if (Mesh && pattern == nextPattern && viewport == nextViewport) return;

            if (Mesh) CoreUtils.Destroy(Mesh);
            pattern = nextPattern;
            viewport = nextViewport;
            Mesh = CreateMesh(nextPattern, nextViewport);
            // Makes the next Render copy the screen again rather than reuse the capture taken for
            // the previous mesh.
            captured = false;
        }

        /// <summary>
        /// Draws one frame of shards for a camera, in this order: style and lifetime checks, mesh
        /// preparation, snapshot allocation, a one-time screen copy, then the draw onto the camera
        /// colour target.
        /// </summary>
        public void Render(
            ScriptableRenderContext context,
            ref RenderingData data,
            Material material)
        {
            // Only a _Style in [0.5, 1.5), which rounds to 1, draws glass; other styles and a
            // missing material return without touching any state.
            if (!material
                || material.GetFloat("_Style") < 0.5f
                || material.GetFloat("_Style") >= 1.5f)
            {
                return;
            }

            float phase = material.GetFloat("_Phase");
            // Shards are finished once the phase passes the detach delay plus 115% of the travel
            // time; with 0.035 and 0.85 that is 0.035 + 0.9775 = 1.0125 s. Mesh and snapshot are
            // then freed, and a later call with a smaller phase rebuilds them through Prepare.
            float lifetime = material.GetFloat("_GlassDetachDelay")
                + material.GetFloat("_GlassTravelTime") * 1.15f;
            if (phase >= lifetime)
            {
                Dispose();
                return;
            }
            // A phase of zero or less, or zero strength, skips drawing but keeps the mesh and
            // snapshot for later frames.
            if (phase <= 0f || material.GetFloat("_Strength") <= 0f) return;

            Prepare(material);
            // The snapshot matches the camera target in size and format, but as a single-sample
            // colour texture without depth, mips or memoryless storage, so it can be blitted into
            // and sampled.
            RenderTextureDescriptor descriptor = data.cameraData.cameraTargetDescriptor;
            descriptor.depthBufferBits = 0;
            descriptor.msaaSamples = 1;
            descriptor.bindMS = false;
            descriptor.useMipMap = false;
            descriptor.autoGenerateMips = false;
            descriptor.memoryless = RenderTextureMemoryless.None;
            // The snapshot is reallocated only on a size or format change; ReleaseSnapshot also
            // clears captured, so a resized target is copied afresh.
            if (!Snapshot
                || Snapshot.width != descriptor.width
                || Snapshot.height != descriptor.height
                || Snapshot.graphicsFormat != descriptor.graphicsFormat)
            {
                ReleaseSnapshot();
                Snapshot = new RenderTexture(descriptor)
                {
                    name = "Screen glass snapshot (runtime)",
                    hideFlags = HideFlags.HideAndDontSave,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                // Allocation failure throws instead of drawing with an unallocated texture.
                if (!Snapshot.Create())
                    throw new InvalidOperationException(
                        "Unable to allocate the glass snapshot.");
            }

            // A material without a GlassPieces pass draws nothing.
            int pass = material.FindPass("GlassPieces");
            if (pass < 0) return;
            // The pooled buffer goes back to the pool in finally, even when recording or execution
            // throws.
            CommandBuffer command = CommandBufferPool.Get("Screen Glass Pieces");
            try
            {
                RenderTargetIdentifier target = data
                    .cameraData.renderer.cameraColorTargetHandle.nameID;
                // The screen is copied only on the first drawn frame after a rebuild or
                // reallocation, so the shards keep showing the image from that moment while the
                // live target changes underneath.
                if (!captured)
                {
                    command.Blit(target, Snapshot);
                    captured = true;
                }
                material.SetTexture(SceneId, Snapshot);
                // The shader is told whether the projection is flipped vertically: -1 when
                // flipped, 1 otherwise.
                material.SetFloat(
                    ProjectionYId,
                    data.cameraData.IsCameraProjectionMatrixFlipped() ? -1 : 1);
                // The shards are drawn straight onto the camera colour target over the full
                // descriptor size, with an identity matrix, so positions are used exactly as
                // CreateMesh built them.
                command.SetRenderTarget(target);
                command.SetViewport(new Rect(
                    0f,
                    0f,
                    descriptor.width,
                    descriptor.height));
                command.DrawMesh(
                    Mesh,
                    Matrix4x4.identity,
                    material,
                    0,
                    pass);
                context.ExecuteCommandBuffer(command);
            }
            finally
            {
                CommandBufferPool.Release(command);
            }
        }

        /// <summary>
        /// Frees the mesh and snapshot; calling it again finds both null and does nothing further.
        /// A later Render rebuilds them through Prepare.
        /// </summary>
        public void Dispose()
        {
            if (Mesh) CoreUtils.Destroy(Mesh);
            Mesh = null;
            ReleaseSnapshot();
        }

        /// <summary>
        /// Releases the GPU memory before destroying the texture object, and resets captured
        /// because no copy exists any more.
        /// </summary>
        private void ReleaseSnapshot()
        {
            if (Snapshot)
            {
                Snapshot.Release();
                CoreUtils.Destroy(Snapshot);
            }
            Snapshot = null;
            captured = false;
        }

        /// <summary>
        /// Generates a radial fracture around the centre: rays split the screen into wedges, and
        /// each wedge is cut into 4 rings. Each ring cell becomes one quad or, at the branch
        /// chance, two triangles. Positions live in a space where x runs 0..aspect and y 0..1, so
        /// distances are not stretched by the screen shape.
        /// </summary>
        private static Mesh CreateMesh(Vector4 settings, Vector3 view)
        {
            // The ray count is rounded and held to 5..16; for example, 11.4 gives 11 and 20 gives
            // 16.
            int rays = Mathf.Clamp(
                Mathf.RoundToInt(settings.x),
                5,
                16);
            int seed = Mathf.RoundToInt(settings.y);
            float aspect = Mathf.Max(0.1f, view.z);

            // Focus is the centre in aspect-scaled space, and extent is 1.2 times the distance to
            // the farthest screen corner. For example, aspect 1.778 with centre (0.5, 0.5) gives
            // focus (0.889, 0.5) and extent 1.2 × 1.02 ≈ 1.22.
            Vector2 focus = new Vector2(
                Mathf.Clamp01(view.x) * aspect,
                Mathf.Clamp01(view.y));
            float extent = new Vector2(
                Mathf.Max(focus.x, aspect - focus.x),
                Mathf.Max(focus.y, 1f - focus.y)).magnitude * 1.2f;
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector4> pivots = new List<Vector4>();
            List<Vector3> barycentrics = new List<Vector3>();
            List<Vector3> edgeFlags = new List<Vector3>();
            List<int> indices = new List<int>();

            // Holds one unit direction per ray, spaced 360°/rays apart and shifted by up to ±0.275
            // of a slot. The extra entry repeats the first, so wedge ray + 1 wraps around without
            // a modulo.
            Vector2[] boundary = new Vector2[rays + 1];
            for (int i = 0; i < rays; i++)
            {
                float angle = (i + (Hash(seed, i) - 0.5f) * 0.55f)
                    / rays * Mathf.PI * 2f;
                boundary[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
            boundary[rays] = boundary[0];
            // sqrt((1 + cos θ) / 2) equals cos(θ/2) for the angle θ between neighbouring rays,
            // which is how close the chord joining their endpoints comes to the focus, relative to
            // the radius. Dividing extent by the smallest value keeps the outer ring's straight
            // edges at least the original extent away. For example, 8 even rays give cos 22.5° ≈
            // 0.924, so extent grows by about 8%.
            float expansion = 1f;
            for (int i = 0; i < rays; i++)
            {
                expansion = Mathf.Min(
                    expansion,
                    Mathf.Sqrt(Mathf.Clamp01(
                        (1f + Vector2.Dot(boundary[i], boundary[i + 1])) * .5f)));
            }
            extent /= Mathf.Max(0.1f, expansion);

            // Clips a candidate polygon to the screen rectangle and emits it as fan triangles that
            // share one pivot; a polygon clipped to fewer than 3 points is dropped.
            void AddShard(List<Vector2> polygon, int shardSeed)
            {
                polygon = Clip(polygon, 0, 0f, true);
                polygon = Clip(polygon, 0, aspect, false);
                polygon = Clip(polygon, 1, 0f, true);
                polygon = Clip(polygon, 1, 1f, false);
                if (polygon.Count < 3) return;

                // Pivot xy is the average of the clipped vertices, and zw are two per-shard random
                // values taken at offsets 301 and 503 from the shard seed.
                Vector2 sum = Vector2.zero;
                foreach (Vector2 point in polygon) sum += point;
                sum /= polygon.Count;
                Vector4 shard = new Vector4(
                    sum.x,
                    sum.y,
                    Hash(seed, shardSeed + 301),
                    Hash(seed, shardSeed + 503));

                // Fans out from vertex 0 and skips any triangle whose doubled area is at most
                // 1e-7, such as three points left on one line by clipping.
                for (int triangle = 1; triangle < polygon.Count - 1; triangle++)
                {
                    Vector2 a = polygon[0];
                    Vector2 b = polygon[triangle];
                    Vector2 c = polygon[triangle + 1];
                    if (Mathf.Abs((b.x - a.x) * (c.y - a.y)
                        - (b.y - a.y) * (c.x - a.x)) <= 0.0000001f)
                    {
                        continue;
                    }

                    // Each component is 1 when the triangle edge opposite that corner (x opposite
                    // a, y opposite b, z opposite c) lies on the polygon outline. Edge b–c always
                    // does, c–a only in the last fan triangle, and a–b only in the first; the
                    // other edges are internal diagonals.
                    Vector3 edges = new Vector3(
                        1f,
                        triangle == polygon.Count - 2 ? 1f : 0f,
                        triangle == 1 ? 1f : 0f);
                    // Every corner gets its own vertex, so no vertex is shared and each carries
                    // its own barycentric corner and its triangle's edge flags.
                    void Add(Vector2 point, Vector3 barycentric)
                    {
                        indices.Add(positions.Count);
                        positions.Add(point);
                        // UV0 maps back to 0..1 screen coordinates by undoing the aspect scaling.
                        uvs.Add(new Vector2(point.x / aspect, point.y));
                        pivots.Add(shard);
                        barycentrics.Add(barycentric);
                        edgeFlags.Add(edges);
                    }
                    Add(a, Vector3.right);
                    Add(b, Vector3.up);
                    Add(c, Vector3.forward);
                }
            }

            // Builds each wedge's ring cells outward; previous and next carry the inner edge from
            // the ring before, starting at the focus.
            for (int ray = 0; ray < rays; ray++)
            {
                Vector2 previous = focus;
                Vector2 next = focus;
                for (int ring = 0; ring < 4; ring++)
                {
                    // Inner radii are the glass scale (at least 0.035) times 2.4^ring, capped at
                    // 16%, 38% or 72% of extent and jittered by 0.8–1.2; the last ring sits
                    // exactly at extent. For example, scale 0.075 gives 0.075, 0.18 and 0.432
                    // before caps and jitter. The jitter is keyed on point % rays, so an endpoint
                    // shared with the neighbouring wedge, including the wrap to ray 0, gets the
                    // same radius in both.
                    float Radius(int point)
                    {
                        if (ring == 3) return extent;
                        float tier = ring == 0
                            ? 0.16f
                            : ring == 1 ? 0.38f : 0.72f;
                        return Mathf.Min(
                            Mathf.Max(0.035f, settings.z)
                                * Mathf.Pow(2.4f, ring),
                            extent * tier) * Mathf.Lerp(
                                0.8f,
                                1.2f,
                                Hash(seed, point % rays * 11 + ring + 101));
                    }
                    Vector2 start = focus + boundary[ray] * Radius(ray);
                    Vector2 end = focus + boundary[ray + 1] * Radius(ray + 1);
                    // Each ring uses two seeds (8 per ray), which leaves shardSeed + 1 free for
                    // the second triangle of a branched cell.
                    int shardSeed = ray * 8 + ring * 2;

                    // The innermost cell is a triangle from the focus; outer cells are bounded by
                    // the previous ring's two points.
                    if (ring == 0)
                    {
                        AddShard(
                            new List<Vector2> { focus, start, end },
                            shardSeed);
                    }
                    else if (Hash(seed, shardSeed + 701) < settings.w)
                    {
                        // A hash below the branch chance splits the cell along previous–end into
                        // two shards, so higher chances split more cells and 0 splits none.
                        AddShard(
                            new List<Vector2> { previous, start, end },
                            shardSeed);
                        AddShard(
                            new List<Vector2> { previous, end, next },
                            shardSeed + 1);
                    }
                    else
                    {
                        AddShard(
                            new List<Vector2> {
                                previous, start, end, next },
                            shardSeed);
                    }
                    previous = start;
                    next = end;
                }
            }

            // HideAndDontSave keeps the generated mesh out of the scene and out of saving, so it
            // must be destroyed explicitly, as Prepare and Dispose do.
            Mesh mesh = new Mesh
            {
                name = "Screen glass shards (runtime)",
                hideFlags = HideFlags.HideAndDontSave,
            };
            mesh.SetVertices(positions);
            mesh.SetUVs(0, uvs);
            // Per-vertex data goes into the UV channels: 0 holds the screen UV, 1 the shard pivot
            // and random pair, 2 the barycentric corner, and 3 the edge flags.
            mesh.SetUVs(1, pivots);
            mesh.SetUVs(2, barycentrics);
            mesh.SetUVs(3, edgeFlags);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            // Passing false keeps a CPU-readable copy of the mesh data.
            mesh.UploadMeshData(false);
            return mesh;
        }

        /// <summary>
        /// Keeps the part of a convex polygon on one side of an axis-aligned line
        /// (Sutherland–Hodgman). previous starts at the last vertex so the closing edge is also
        /// tested. A point on the line counts as inside, so an intersection is computed only when
        /// one end is strictly outside, and the denominator is then never zero. Convex input gains
        /// at most one point, hence the Count + 1 capacity.
        /// </summary>
        private static List<Vector2> Clip(
            List<Vector2> input,
            int axis,
            float boundary,
            bool keepGreater)
        {
            List<Vector2> output = new List<Vector2>(input.Count + 1);
            // Empty input gives an empty polygon.
            if (input.Count == 0) return output;
            Vector2 previous = input[input.Count - 1];
            bool previousInside = keepGreater
                ? previous[axis] >= boundary
                : previous[axis] <= boundary;
            foreach (Vector2 current in input)
            {
                bool currentInside = keepGreater
                    ? current[axis] >= boundary
                    : current[axis] <= boundary;
                if (currentInside != previousInside)
                {
                    float interpolation = (boundary - previous[axis])
                        / (current[axis] - previous[axis]);
                    output.Add(Vector2.LerpUnclamped(
                        previous,
                        current,
                        interpolation));
                }
                if (currentInside) output.Add(current);
                previous = current;
                previousInside = currentInside;
            }
            return output;
        }

        /// <summary>
        /// Deterministic integer hash of seed and index, scaled by 2^32 into 0..1; the same pair
        /// always gives the same value, so identical settings regenerate an identical mesh.
        /// </summary>
        private static float Hash(int seed, int index)
        {
            unchecked
            {
                uint value = (uint)(seed * 747796405)
                    ^ (uint)(index * 2891336453u);
                value = ((value >> ((int)(value >> 28) + 4)) ^ value) * 277803737u;
                return ((value >> 22) ^ value) / 4294967296f;
            }
        }
    }
}
