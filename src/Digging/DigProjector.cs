/*
 * Draws a preview of a dig area that hugs the ground. It has three parts: a looped outline, a
 * translucent gradient fill and a small centre mark. Bind must succeed first, because it creates
 * the LineRenderer and the two child mesh renderers; until then LateUpdate returns at once. Each
 * LateUpdate lays five concentric rings of sample points around the object's position, in the
 * plane facing Normal, and raycasts each point onto colliders in the mask. It then lifts the hits
 * towards the camera and writes them into the line and the fill mesh. If too little of the outer
 * ring lands on ground, all three parts are hidden for that frame. The gradient textures and the
 * camera are cached in static fields that every instance shares.
 */
using System;
using System.Collections.Generic;
using HearthBelow.Util;
using UnityEngine;

namespace HearthBelow.Digging;

public class DigProjector : MonoBehaviour
{
    /// <summary>
    /// Points per ring, and also the line's position count. Vertex 0 of the fill mesh is the
    /// centre, and ring t takes indices 1 + t*Samples to (t+1)*Samples, so 1 + 5*48 = 241 vertices.
    /// </summary>
    private const int Samples = 48;
    private const int Rings = 5;

    /// <summary>
    /// The fraction of Radius used by each ring, innermost first. It must hold Rings entries, and
    /// the last must be 1 so that the outer ring of the fill matches the outline.
    /// </summary>
    private static readonly float[] RingScale = { 0.22f, 0.44f, 0.66f, 0.84f, 1f };
    /// <summary>
    /// Distances in world units used by Lift. The impact mark adds 0.02 on top of SurfaceOffset.
    /// </summary>
    private const float SurfaceOffset = 0.08f;
    private const float CameraBias = 0.12f;

    /// <summary>Shaders that can reach the renderer, tried in order. Each is used only if it
    /// is supported on the running machine.</summary>
    private static readonly string[] TrustedShaders =
    {
        "Sprites/Default",
        "Custom/Decal",
        "Custom/ParticleDecal",
        "Custom/AlphaParticle",
        "Particles/Standard Unlit",
        "Unlit/Transparent",
    };

    /// <summary>
    /// These stay null until Bind succeeds, and LateUpdate, Hide and UpdateImpact check them before
    /// use.
    /// </summary>
    private LineRenderer _line;
    private MeshRenderer _fillRenderer;
    private Mesh _fillMesh;
    private MeshRenderer _impactRenderer;
    private Mesh _impactMesh;
    /// <summary>
    /// Layer mask for the terrain raycasts in ConformRing.
    /// </summary>
    private int _mask;

    /// <summary>
    /// Shared by all instances. GradientTexture rebakes both textures whenever CenterAlpha or
    /// EdgeAlpha differs from the baked values, and the starting value of -1 makes the first call
    /// bake.
    /// </summary>
    private static Texture2D _radial;
    private static Texture2D _boxed;
    private static float _bakedCenter = -1f;
    private static float _bakedEdge = -1f;
    /// <summary>
    /// Filled from Camera.main and read again only while it is null.
    /// </summary>
    private static Camera _camera;

    /// <summary>
    /// The public settings are read every LateUpdate, so changes show on the next frame.
    /// </summary>
    public float Radius = 1.6f;
    public Color Tint = Color.white;
    public Color EdgeTint = Color.white;
    public float Width = 0.06f;
    public bool ShowFill = true;
    public bool ShowOutline = true;
    public bool ShowImpact = true;
    public float ImpactSize = 0.14f;
    public float CenterAlpha = 0.1f;
    public float EdgeAlpha = 0.42f;
    public bool Square;
    /// <summary>
    /// The plane the rings lie in faces this direction; a near-zero vector falls back to up.
    /// </summary>
    public Vector3 Normal = Vector3.up;

    /// <summary>The material actually rendering, and where it came from.</summary>
    public string MaterialSource { get; private set; } = "(none)";

    /// <summary>
    /// Scratch buffers reused every frame. _ring holds the ring being projected, _valid holds its
    /// per-sample hit flags, and _rim holds the lifted outer ring handed to the line.
    /// </summary>
    private readonly Vector3[] _rim = new Vector3[Samples];
    private readonly Vector3[] _ring = new Vector3[Samples];
    private readonly bool[] _valid = new bool[Samples];
    private readonly Vector3[] _vertices = new Vector3[1 + Rings * Samples];
    private readonly Vector2[] _uv = new Vector2[1 + Rings * Samples];
    private readonly Color[] _colors = new Color[1 + Rings * Samples];
    /// <summary>
    /// Built once in BuildFill, because the fill's topology never changes; only the vertex
    /// positions change.
    /// </summary>
    private int[] _triangles = Array.Empty<int>();

    // Returns null when no trusted shader is supported; the caller falls back to a borrowed material.
    private Material NewMaterial()
    {
        // The first shader found and supported wins, and its name is recorded in MaterialSource.
        foreach (string name in TrustedShaders)
        {
            Shader candidate = ShaderLibrary.Find(name);
            if (candidate == null || !candidate.isSupported)
            {
                continue;
            }
            MaterialSource = name;
            // A queue of 3100 draws after Unity's default Transparent queue of 3000.
            return new Material(candidate) { renderQueue = 3100 };
        }
        return null;
    }

    /// <summary>
    /// Returns false, creating nothing, when no listed shader is usable and the prefab offers no
    /// renderer with a material. _mask is stored even in that case.
    /// </summary>
    public bool Bind(GameObject segmentPrefab, int mask)
    {
        _mask = mask;

        Material material = NewMaterial();

        // The true argument includes inactive children in the search.
        Renderer prefabRenderer = segmentPrefab != null
            ? segmentPrefab.GetComponentInChildren<Renderer>(true)
            : null;
        if (material == null && (prefabRenderer == null || prefabRenderer.sharedMaterial == null))
        {
            return false;
        }
        if (material == null)
        {
            MaterialSource = "borrowed (" + prefabRenderer.sharedMaterial.shader.name + ")";
            material = new Material(prefabRenderer.sharedMaterial);
        }

        _line = gameObject.AddComponent<LineRenderer>();
        // The line gets its own copy, so changing its colour leaves the template and the other
        // renderers alone.
        _line.material = new Material(material);
        _line.useWorldSpace = true;
        _line.loop = true;
        _line.alignment = LineAlignment.View;
        _line.textureMode = LineTextureMode.Stretch;
        _line.numCapVertices = 2;
        _line.numCornerVertices = 2;
        _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _line.receiveShadows = false;
        _line.positionCount = Samples;

        // BuildFill and BuildImpact each copy the template, so it must still exist until both have
        // run.
        BuildFill(material);

        BuildImpact(material);
        // Every renderer holds its own copy, so the template is no longer needed.
        Destroy(material);

        return true;
    }

    /// <summary>
    /// Creates the "Fill" child at the projector's origin and computes the index list. The centre
    /// fan makes 48 triangles and four bands of 48 quads make 384, so 432 triangles give 1296
    /// indices.
    /// </summary>
    private void BuildFill(Material source)
    {
        GameObject go = new GameObject("Fill");
        go.transform.SetParent(transform, false);

        _fillMesh = new Mesh { name = "HearthBelow_DigFill" };
        _fillMesh.MarkDynamic();

        go.AddComponent<MeshFilter>().sharedMesh = _fillMesh;
        _fillRenderer = go.AddComponent<MeshRenderer>();
        _fillRenderer.material = new Material(source);
        _fillRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _fillRenderer.receiveShadows = false;

        List<int> indices = new List<int>();

        // Centre fan out to the innermost ring.
        for (int r = 0; r < Samples; r++)
        {
            // The neighbour wraps so the loop closes: for r = 47, q = 0.
            int q = (r + 1) % Samples;
            indices.Add(0);
            indices.Add(1 + r);
            indices.Add(1 + q);
        }

        for (int t = 0; t < Rings - 1; t++)
        {
            // Start indices of the two rings bounding this band; for t = 0 they are 1 and 49.
            int inner = 1 + t * Samples;
            int outer = 1 + (t + 1) * Samples;
            for (int r = 0; r < Samples; r++)
            {
                int q = (r + 1) % Samples;
                indices.Add(inner + r);
                indices.Add(outer + r);
                indices.Add(outer + q);
                indices.Add(inner + r);
                indices.Add(outer + q);
                indices.Add(inner + q);
            }
        }

        _triangles = indices.ToArray();
    }

    private Texture2D GradientTexture(bool square)
    {
        // Either alpha changing drops both cached textures, since both were baked with the old
        // values.
        if (!Mathf.Approximately(_bakedCenter, CenterAlpha)
            || !Mathf.Approximately(_bakedEdge, EdgeAlpha))
        {
            if (_radial != null)
            {
                UnityEngine.Object.Destroy(_radial);
            }
            if (_boxed != null)
            {
                UnityEngine.Object.Destroy(_boxed);
            }
            _radial = null;
            _boxed = null;
            _bakedCenter = CenterAlpha;
            _bakedEdge = EdgeAlpha;
        }

        if (square && _boxed != null)
        {
            return _boxed;
        }
        if (!square && _radial != null)
        {
            return _radial;
        }

        const int size = 64;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
        };

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Maps the pixel centre into the range -1 to 1; for x = 0, u = 0.5/64*2 - 1 ≈
                // -0.984.
                float u = (x + 0.5f) / size * 2f - 1f;
                float v = (y + 0.5f) / size * 2f - 1f;

                // The square uses the larger axis distance, so its gradient follows square
                // contours; the circle uses Euclidean distance.
                float distance = square
                    ? Mathf.Max(Mathf.Abs(u), Mathf.Abs(v))
                    : Mathf.Sqrt(u * u + v * v);

                // Pixels past the unit outline, such as the corners of the radial texture, are
                // fully clear. With the default alphas, distance 0.5 gives SmoothStep 0.5 and
                // alpha 0.1 + 0.5*0.32 = 0.26.
                float alpha = distance > 1f
                    ? 0f
                    : Mathf.Lerp(CenterAlpha, EdgeAlpha, Mathf.SmoothStep(0f, 1f, distance));

                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        texture.Apply();
        if (square)
        {
            _boxed = texture;
        }
        else
        {
            _radial = texture;
        }
        return texture;
    }

    private void Basis(Vector3 normal, out Vector3 right, out Vector3 up)
    {
        // When the normal is within about 45 degrees of vertical, fixed world axes are used.
        // Otherwise right is taken perpendicular to both world up and the normal.
        if (Mathf.Abs(normal.y) > 0.7f)
        {
            right = Vector3.right;
            up = Vector3.forward;
            return;
        }

        right = Vector3.Cross(Vector3.up, normal).normalized;
        // Falls back to world right if the cross product degenerates.
        if (right.sqrMagnitude < 1e-6f)
        {
            right = Vector3.right;
        }
        up = Vector3.Cross(normal, right).normalized;
    }

    /// <summary>Unit outline point at a normalised position: circle or square.</summary>
    private Vector2 OutlinePoint(float progress)
    {
        // The circle starts at (0,1) and runs towards +x, so progress 0.25 gives (1,0).
        if (!Square)
        {
            float theta = progress * Mathf.PI * 2f;
            return new Vector2(Mathf.Sin(theta), Mathf.Cos(theta));
        }

        // Each quarter of progress walks one side, with span running from -1 to 1 along it.
        // Progress 0.375 gives scaled 1.5, side 1 and span 0, so the point is (1,0); progress 0 is
        // the corner (-1,1).
        float scaled = progress * 4f;
        int side = (int)scaled;
        float span = (scaled - Mathf.Floor(scaled)) * 2f - 1f;
        switch (side)
        {
            case 0: return new Vector2(span, 1f);
            case 1: return new Vector2(1f, -span);
            case 2: return new Vector2(-span, -1f);
            default: return new Vector2(-1f, span);
        }
    }

    /// <summary>Project one ring's outline onto the terrain and report whether at least a third
    /// of it sits on ground within reach.</summary>
    private bool ConformRing(Vector3 center, Vector3 normal, Vector3 right, Vector3 up, float scale, float probe)
    {
        // A hit farther than this from its flat sample is rejected. With Radius 1.6 the limit is
        // 1.2.
        float maxLift = Mathf.Max(0.5f, Radius * 0.75f);
        int good = 0;

        for (int i = 0; i < Samples; i++)
        {
            Vector2 local = OutlinePoint(i / (float)Samples) * (Radius * scale);
            Vector3 sample = center + right * local.x + up * local.y;
            _ring[i] = sample;

            // The ray starts probe units above the sample along the normal and travels 2*probe, so
            // it covers probe units on either side of the plane.
            bool hit = Physics.Raycast(sample + normal * probe, -normal, out RaycastHit terrain, probe * 2f, _mask)
                && (terrain.point - sample).sqrMagnitude <= maxLift * maxLift;

            _valid[i] = hit;
            if (hit)
            {
                // A sample that misses keeps its flat plane position.
                _ring[i] = terrain.point;
                good++;
            }
        }

        // Needs 16 of the 48 samples, since 16*3 = 48.
        return good * 3 >= Samples;
    }

    /// <summary>Lift a ground hit off the surface, biased a hair towards the camera, so the
    /// translucent fill is always in front of the terrain that would otherwise occlude it.</summary>
    private Vector3 Lift(Vector3 point, Vector3 normal)
    {
        // Pushes the point out along the normal; CameraBias then pulls it towards the camera.
        point += normal * SurfaceOffset;

        if (_camera == null)
        {
            _camera = Camera.main;
        }
        if (_camera == null)
        {
            return point;
        }

        Vector3 toward = _camera.transform.position - point;
        return toward.sqrMagnitude > 1e-6f
            ? point + toward.normalized * CameraBias
            : point;
    }

    private void LateUpdate()
    {
        if (_line == null)
        {
            return;
        }

        Vector3 n = Normal.sqrMagnitude > 1e-6f ? Normal.normalized : Vector3.up;
        Basis(n, out Vector3 right, out Vector3 up);
        Vector3 center = transform.position;

        // The probe reach is at least 1.5 and grows with the radius.
        float probe = Mathf.Max(1.5f, Radius);
        bool filled = ShowFill && _fillRenderer != null && _fillMesh != null;

        // Without the fill only the outer ring is needed for the outline.
        int from = filled ? 0 : Rings - 1;

        for (int ring = from; ring < Rings; ring++)
        {
            // Only a failed outer ring hides the preview. A failed inner ring still draws with its
            // partly projected points.
            if (!ConformRing(center, n, right, up, RingScale[ring], probe) && ring == Rings - 1)
            {
                Hide();
                return;
            }

            if (ring == Rings - 1)
            {
                for (int i = 0; i < Samples; i++)
                {
                    // Only the outer ring feeds the outline.
                    _rim[i] = Lift(_ring[i], n);
                }
            }

            if (filled)
            {
                for (int i = 0; i < Samples; i++)
                {
                    int index = 1 + ring * Samples + i;
                    // Positions are stored relative to the centre, because the Fill child sits at
                    // the projector's origin.
                    _vertices[index] = Lift(_ring[i], n) - center;

                    // UVs follow the ring scale, so the outer ring reaches the texture edge where
                    // the gradient hits EdgeAlpha.
                    Vector2 outline = OutlinePoint(i / (float)Samples) * RingScale[ring];
                    _uv[index] = new Vector2(0.5f + outline.x * 0.5f, 0.5f + outline.y * 0.5f);
                    _colors[index] = Color.white;
                }
            }
        }

        if (_line.enabled != ShowOutline)
        {
            _line.enabled = ShowOutline;
        }
        if (ShowOutline)
        {
            _line.SetPositions(_rim);

            _line.widthMultiplier = Width;
            // The tint travels in the line's start and end colours, with the material colour left
            // white.
            _line.startColor = _line.endColor = EdgeTint;
            _line.material.color = Color.white;
        }

        // Runs before the early return below, so the mark still updates when the fill is off.
        UpdateImpact(n, right, up);

        if (_fillRenderer != null && _fillRenderer.enabled != filled)
        {
            _fillRenderer.enabled = filled;
        }
        if (!filled)
        {
            return;
        }

        // The centre vertex is written here and the ring vertices in the loop above.
        _vertices[0] = Lift(center, n) - center;
        _uv[0] = new Vector2(0.5f, 0.5f);
        _colors[0] = Color.white;

        _fillMesh.Clear();
        // Vertices are assigned before triangles, because triangle indices are checked against the
        // current vertex count.
        _fillMesh.vertices = _vertices;
        _fillMesh.uv = _uv;
        _fillMesh.colors = _colors;
        _fillMesh.triangles = _triangles;
        _fillMesh.RecalculateBounds();

        _fillRenderer.material.mainTexture = GradientTexture(Square);
        _fillRenderer.material.color = Tint;
    }

    private void Hide()
    {
        if (_line != null && _line.enabled)
        {
            _line.enabled = false;
        }
        if (_fillRenderer != null && _fillRenderer.enabled)
        {
            _fillRenderer.enabled = false;
        }
        if (_impactRenderer != null && _impactRenderer.enabled)
        {
            _impactRenderer.enabled = false;
        }
    }

    private void BuildImpact(Material source)
    {
        GameObject go = new GameObject("Impact");
        go.transform.SetParent(transform, false);

        // The mesh stays empty until UpdateImpact fills it each frame.
        _impactMesh = new Mesh { name = "HearthBelow_DigImpact" };
        _impactMesh.MarkDynamic();

        go.AddComponent<MeshFilter>().sharedMesh = _impactMesh;
        _impactRenderer = go.AddComponent<MeshRenderer>();
        _impactRenderer.material = new Material(source);
        _impactRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _impactRenderer.receiveShadows = false;
    }

    /// <summary>
    /// Shared scratch lists for every instance. They are cleared at the start of each UpdateImpact,
    /// and Disc appends to them.
    /// </summary>
    private static readonly List<Vector3> ImpactVertices = new List<Vector3>();
    private static readonly List<int> ImpactTriangles = new List<int>();

    /// <summary>A small mark at the centre of the cut: a ring around a solid dot with four
    /// short rays, drawn flat on the surface.</summary>
    private void UpdateImpact(Vector3 normal, Vector3 right, Vector3 up)
    {
        if (_impactRenderer == null || _impactMesh == null)
        {
            return;
        }

        if (_impactRenderer.enabled != ShowImpact)
        {
            _impactRenderer.enabled = ShowImpact;
        }
        if (!ShowImpact)
        {
            return;
        }

        // The minimum size is 0.04. With the default 0.14 the core radius is about 0.039, the ring
        // spans about 0.087 to 0.115, and the spokes run from about 0.129 to 0.182.
        float size = Mathf.Max(0.04f, ImpactSize);

        ImpactVertices.Clear();
        ImpactTriangles.Clear();

        // The mark sits 0.02 above the fill's SurfaceOffset, flat in the plane, without terrain
        // projection or camera bias.
        Vector3 lift = normal * (SurfaceOffset + 0.02f);

        // Solid core and an outer ring.
        Disc(right, up, lift, 0f, size * 0.28f, 14);
        Disc(right, up, lift, size * 0.62f, size * 0.82f, 26);

        // Four short spokes, offset from the core.
        for (int i = 0; i < 4; i++)
        {
            // Angles of 0, 90, 180 and 270 degrees point the spokes along up, right, -up and
            // -right. perp is the same direction turned a further 90 degrees.
            float angle = i * Mathf.PI * 0.5f;
            Vector3 spoke = right * Mathf.Sin(angle) + up * Mathf.Cos(angle);
            Vector3 perp = right * Mathf.Sin(angle + Mathf.PI * 0.5f)
                + up * Mathf.Cos(angle + Mathf.PI * 0.5f);

            float near = size * 0.92f;
            float far = size * 1.3f;
            float halfW = size * 0.06f;

            Vector3 a = spoke * near + lift;
            Vector3 b = spoke * far + lift;

            int start = ImpactVertices.Count;
            // Quad corners go near-left, near-right, far-right, far-left, matching the two
            // triangles below.
            ImpactVertices.Add(a - perp * halfW);
            ImpactVertices.Add(a + perp * halfW);
            ImpactVertices.Add(b + perp * halfW);
            ImpactVertices.Add(b - perp * halfW);

            ImpactTriangles.Add(start);
            ImpactTriangles.Add(start + 1);
            ImpactTriangles.Add(start + 2);
            ImpactTriangles.Add(start);
            ImpactTriangles.Add(start + 2);
            ImpactTriangles.Add(start + 3);
        }

        _impactMesh.Clear();
        _impactMesh.SetVertices(ImpactVertices);
        _impactMesh.SetTriangles(ImpactTriangles, 0);
        _impactMesh.RecalculateBounds();

        _impactRenderer.material.color = EdgeTint;
    }

    /// <summary>
    /// Appends a band of interleaved inner and outer vertex pairs. An inner radius of 0 collapses
    /// the inner vertices onto the centre, which gives a solid disc.
    /// </summary>
    private static void Disc(Vector3 right, Vector3 up, Vector3 lift,
        float inner, float outer, int segments)
    {
        int start = ImpactVertices.Count;

        for (int i = 0; i < segments; i++)
        {
            float a = i / (float)segments * Mathf.PI * 2f;
            Vector3 rim = right * Mathf.Sin(a) + up * Mathf.Cos(a);
            ImpactVertices.Add(rim * inner + lift);
            ImpactVertices.Add(rim * outer + lift);
        }

        for (int i = 0; i < segments; i++)
        {
            int r = start + i * 2;
            // The wrap closes the band, so the last segment joins back to the first pair.
            int q = start + ((i + 1) % segments) * 2;

            ImpactTriangles.Add(r);
            ImpactTriangles.Add(r + 1);
            ImpactTriangles.Add(q + 1);
            ImpactTriangles.Add(r);
            ImpactTriangles.Add(q + 1);
            ImpactTriangles.Add(q);
        }
    }
}
