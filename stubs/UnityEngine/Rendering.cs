// Stand-in for the Unity engine's rendering: cameras, shaders, materials, textures, meshes and renderers
// kept as plain data. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	/// <summary>
	/// Camera.main here takes the first enabled camera of any tag, unlike Unity, which returns the
	/// first enabled camera tagged MainCamera.
	/// </summary>
	public class Camera : Behaviour
	{
		public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.enabled);
	}

	public class Shader : Object
	{
		// Host-side: a shader as the engine or a bundle provides it.
		public Shader(string name, bool isSupported = true)
		{
			this.name = name;
			this.isSupported = isSupported;
		}

		public bool isSupported { get; }

		public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
	}

	public class Material : Object
	{
		public Material(Shader shader)
		{
			this.shader = shader;
			name = shader.name;
		}

		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			color = source.color;
			mainTexture = source.mainTexture;
			renderQueue = source.renderQueue;
		}

		public Shader shader { get; }
		public Color color { get; set; } = Color.white;
		public Texture mainTexture { get; set; }
		public int renderQueue { get; set; } = -1;
	}

	public enum TextureFormat
	{
		RGBA32 = 4,
	}

	public enum TextureWrapMode
	{
		Repeat,
		Clamp,
	}

	public class Texture : Object
	{
		public TextureWrapMode wrapMode { get; set; }
	}

	public class Texture2D : Texture
	{
		private readonly Color[] _pixels;

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
		{
			this.width = width;
			this.height = height;
			_pixels = new Color[width * height];
		}

		public int width { get; }
		public int height { get; }

		public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

		public void Apply()
		{
		}
	}

	public class Mesh : Object
	{
		public Vector3[] vertices { get; set; } = [];
		public Vector2[] uv { get; set; } = [];
		public Color[] colors { get; set; } = [];
		public int[] triangles { get; set; } = [];

		public void MarkDynamic()
		{
		}

		public void Clear()
		{
			vertices = [];
			uv = [];
			colors = [];
			triangles = [];
		}

		public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
		/// <summary>
		/// The submesh argument is ignored, and the list replaces the whole triangle array, unlike
		/// Unity, which sets the triangles of the given submesh only.
		/// </summary>
		public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();

		public void RecalculateBounds()
		{
		}
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	public class Renderer : Component
	{
		public bool enabled { get; set; } = true;
		public Material material { get; set; }

		/// <summary>
		/// Reading or writing this gives the very same Material as material, unlike Unity, where
		/// reading material makes a copy for this renderer and sharedMaterial returns the asset
		/// shared with other renderers.
		/// </summary>
		public Material sharedMaterial
		{
			get => material;
			set => material = value;
		}

		public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
		public bool receiveShadows { get; set; } = true;
	}

	public class MeshRenderer : Renderer
	{
	}

	public enum LineAlignment
	{
		View,
		TransformZ,
	}

	public enum LineTextureMode
	{
		Stretch,
		Tile,
	}

	public class LineRenderer : Renderer
	{
		private Vector3[] _positions = [];

		public bool useWorldSpace { get; set; }
		public bool loop { get; set; }
		public LineAlignment alignment { get; set; }
		public LineTextureMode textureMode { get; set; }
		public int numCapVertices { get; set; }
		public int numCornerVertices { get; set; }
		public float widthMultiplier { get; set; } = 1f;
		public Color startColor { get; set; }
		public Color endColor { get; set; }

		public int positionCount
		{
			get => _positions.Length;
			set => System.Array.Resize(ref _positions, value);
		}

		public void SetPositions(Vector3[] positions) => positions.Take(_positions.Length).ToArray().CopyTo(_positions, 0);
		public Vector3 GetPosition(int index) => _positions[index];
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off,
		On,
	}
}
