// Stand-in for the Unity engine's UI and TextMeshPro, kept as plain data. Nothing is laid out or drawn.
namespace UnityEngine
{
	public class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
	}
}

namespace UnityEngine.UI
{
	public class Graphic : MonoBehaviour
	{
		public Color color { get; set; } = Color.white;
		public bool raycastTarget { get; set; } = true;
		public RectTransform rectTransform => (RectTransform)transform;
	}

	public class Image : Graphic
	{
	}
}

namespace TMPro
{
	using UnityEngine;

	public class TMP_FontAsset : Object
	{
	}

	/// <summary>
	/// TextMeshPro gives Left, Center and Right 513, 514 and 516; these are its Top values.
	/// </summary>
	public enum TextAlignmentOptions
	{
		Left = 257,
		Center = 258,
		Right = 260,
	}

	public enum TextWrappingModes
	{
		NoWrap,
		Normal,
	}

	public enum TextOverflowModes
	{
		Overflow,
		Ellipsis,
	}

	public class TMP_Text : UnityEngine.UI.Graphic
	{
		public string text { get; set; } = "";
		public TMP_FontAsset font { get; set; }
		public Material fontSharedMaterial { get; set; }
		public float fontSize { get; set; } = 36f;
		public bool enableAutoSizing { get; set; }
		public float fontSizeMax { get; set; } = 72f;
		public float fontSizeMin { get; set; } = 18f;
		public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
		public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
		public TextOverflowModes overflowMode { get; set; }
	}

	public class TextMeshProUGUI : TMP_Text
	{
	}
}
