// Stand-in for the Unity engine's object model: lifetime (a destroyed object equals null), game objects,
// components, the transform tree, the per-frame calls, time and keyboard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
	// Every object that is alive, as Resources.FindObjectsOfTypeAll sees them.
	internal static readonly List<Object> Live = new();
	private string _name = "";
	private bool _destroyed;

	public Object() => Live.Add(this);

	public virtual string name
	{
		get => _name;
		set => _name = value;
	}

	/// <summary>
	/// Destruction here takes effect at once, so the object compares equal to null and leaves the
	/// live list right away, unlike Unity, which defers Object.Destroy until the end of the current
	/// frame.
	/// </summary>
	public static void Destroy(Object obj)
	{
		if (IsNull(obj)) return;
		obj._destroyed = true;
		Live.Remove(obj);
		obj.OnDestroyed();
	}

	internal virtual void OnDestroyed()
	{
	}

	// Lets an asset that lives only inside a bundle drop out of the live objects, or come back when loaded.
	internal void SetLoaded(bool loaded)
	{
		Live.Remove(this);
		if (loaded) Live.Add(this);
	}

	private static bool IsNull(Object obj) => obj is null || obj._destroyed;

	public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
	public static bool operator !=(Object a, Object b) => !(a == b);
	public override bool Equals(object other) => base.Equals(other);
	public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object
{
	internal readonly List<Component> Components = new();
	private bool _active = true;

	public GameObject(string name = "", params Type[] components)
	{
		this.name = name;
		transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
		Attach(transform);
		foreach (Type type in components.Where(t => t != typeof(RectTransform)))
			AddComponent(type);
	}

	public Transform transform { get; }
	public int layer { get; set; }
	public bool activeSelf => _active;

	public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

	/// <summary>
	/// Only the flag changes here, and no OnEnable or OnDisable message is sent, unlike Unity.
	/// </summary>
	public void SetActive(bool value) => _active = value;

	public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

	public Component AddComponent(Type type)
	{
		var component = (Component)Activator.CreateInstance(type, true);
		Attach(component);
		(component as MonoBehaviour)?.Send("Awake");
		return component;
	}

	private void Attach(Component component)
	{
		component.gameObject = this;
		Components.Add(component);
	}

	public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

	public T GetComponentInChildren<T>(bool includeInactive = false) =>
		GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

	public T[] GetComponentsInChildren<T>(bool includeInactive = false)
	{
		var found = new List<T>();
		Collect(this, includeInactive, found);
		return found.ToArray();
	}

	private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
	{
		if (!includeInactive && !go.activeInHierarchy) return;
		found.AddRange(go.Components.OfType<T>());
		foreach (Transform child in go.transform.Children)
			Collect(child.gameObject, includeInactive, found);
	}

	public T GetComponentInParent<T>()
	{
		for (Transform t = transform; t != null; t = t.parent)
		{
			T found = t.gameObject.GetComponent<T>();
			if (found != null) return found;
		}
		return default;
	}

	internal override void OnDestroyed()
	{
		foreach (Transform child in transform.Children.ToList())
			Destroy(child.gameObject);
		foreach (Component component in Components.ToList())
			Destroy(component);
		transform.SetParent(null);
	}
}

public class Component : Object
{
	public GameObject gameObject { get; internal set; }
	public Transform transform => gameObject.transform;

	public override string name
	{
		get => gameObject.name;
		set => gameObject.name = value;
	}

	public T GetComponent<T>() => gameObject.GetComponent<T>();
	public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
	public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

	internal override void OnDestroyed()
	{
		(this as MonoBehaviour)?.Send("OnDestroy");
		gameObject.Components.Remove(this);
	}
}

public class Behaviour : Component
{
	public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
	private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

	// Calls a Unity message (Awake, Update, LateUpdate, OnDestroy) when the behaviour declares it.
	internal void Send(string message)
	{
		Type type = GetType();
		if (!Messages.TryGetValue((type, message), out MethodInfo method))
		{
			for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
				method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
			Messages[(type, message)] = method;
		}
		method?.Invoke(this, null);
	}
}

public class Transform : Component
{
	internal readonly List<Transform> Children = new();

	/// <summary>
	/// Position is a stored world value that does not follow the parent, so moving a parent leaves
	/// its children where they were, unlike Unity.
	/// </summary>
	public Vector3 position { get; set; }
	public Vector3 right { get; set; } = Vector3.right;
	public Vector3 localScale { get; set; } = Vector3.one;
	public Transform parent { get; private set; }

	/// <summary>
	/// The worldPositionStays argument is ignored here, because positions never depend on the
	/// parent.
	/// </summary>
	public void SetParent(Transform newParent, bool worldPositionStays = true)
	{
		parent?.Children.Remove(this);
		parent = newParent;
		newParent?.Children.Add(this);
	}

	/// <summary>
	/// Only a direct child with exactly this name matches, unlike Unity's Find, which also follows
	/// paths split by '/'.
	/// </summary>
	public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);
}

public class RectTransform : Transform
{
	public Vector2 anchorMin { get; set; }
	public Vector2 anchorMax { get; set; }
	public Vector2 pivot { get; set; }
	public Vector2 sizeDelta { get; set; }
	public Vector2 anchoredPosition { get; set; }
	public Vector2 offsetMin { get; set; }
	public Vector2 offsetMax { get; set; }
}

public static class Resources
{
	public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}

public class AssetBundle : Object
{
	private readonly Object[] _assets;

	// Host-side: a bundle holding the given assets, which stay unloaded until LoadAllAssets.
	public AssetBundle(string name, params Object[] assets)
	{
		this.name = name;
		_assets = assets;
		foreach (Object asset in assets) asset.SetLoaded(false);
	}

	public bool isStreamedSceneAssetBundle { get; set; }

	public T[] LoadAllAssets<T>() where T : Object
	{
		T[] loaded = _assets.OfType<T>().ToArray();
		foreach (T asset in loaded) asset.SetLoaded(true);
		return loaded;
	}
}

public static class Time
{
	public static float time { get; private set; }
	public static float unscaledTime { get; private set; }
	public static float deltaTime { get; private set; }
	public static int frameCount { get; private set; }

	// Host-side: runs one frame as the engine does, Update then LateUpdate on every enabled behaviour of an
	// active object.
	public static void RunFrame(float delta = 1f / 30f)
	{
		frameCount++;
		deltaTime = delta;
		time += delta;
		unscaledTime += delta;
		// Start, OnEnable and FixedUpdate are never sent in this stub, unlike Unity, which calls
		// Start before a behaviour's first Update.
		Send("Update");
		Send("LateUpdate");
	}

	private static void Send(string message)
	{
		foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
			if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
				behaviour.Send(message);
	}
}

public enum KeyCode
{
	None = 0,
	Alpha1 = 49,
	Alpha2 = 50,
	Keypad5 = 261,
	LeftAlt = 308,
}

public static class Input
{
	// The keys held, each with the frame it went down on.
	private static readonly Dictionary<KeyCode, int> Held = new();

	public static bool GetKey(KeyCode key) => Held.ContainsKey(key);

	public static bool GetKeyDown(KeyCode key) => Held.TryGetValue(key, out int frame) && frame == Time.frameCount;

	// Host-side: presses or releases a key; a press counts as down on the next frame that runs.
	public static void SetKey(KeyCode key, bool held)
	{
		if (!held) Held.Remove(key);
		else Held.TryAdd(key, Time.frameCount + 1);
	}
}
