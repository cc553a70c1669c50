// Stand-in for Unity's engine (UnityEngine), which these machines lack: objects, components,
// behaviours and UI, run by the host loop (EngineLoop).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;

		public string name { get; set; }

		public static void Destroy(Object obj)
		{
			// Marks the object at once; Unity destroys it at the end of the current frame.
			obj.destroyed = true;
			var gameObject = obj as GameObject;
			if (gameObject != null)
			{
				foreach (var component in gameObject.components)
				{
					component.destroyed = true;
				}
				foreach (var child in gameObject.transform.children)
				{
					Destroy(child.gameObject);
				}
			}
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			var found = new List<T>();
			foreach (var gameObject in EngineLoop.gameObjects)
			{
				foreach (var component in gameObject.components)
				{
					if (component is T && !component.destroyed)
					{
						found.Add((T)(Object)component);
					}
				}
			}
			return found.ToArray();
		}
	}

	public class GameObject : Object
	{
		internal List<Component> components = new List<Component>();

		public Transform transform { get; private set; }

		public GameObject(string name)
		{
			this.name = name;
			transform = AddComponent<Transform>();
			EngineLoop.gameObjects.Add(this);
		}

		public T AddComponent<T>() where T : Component, new()
		{
			var component = new T();
			component.gameObject = this;
			component.name = name;
			components.Add(component);
			var behaviour = component as MonoBehaviour;
			if (behaviour != null)
			{
				EngineLoop.behaviours.Add(behaviour);
				EngineLoop.Call(behaviour, "Awake");
			}
			return component;
		}

		public T GetComponent<T>() where T : class
		{
			foreach (var component in components)
			{
				if (component is T)
				{
					return component as T;
				}
			}
			return null;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }

		public Transform transform { get { return gameObject.transform; } }

		public T GetComponent<T>() where T : class
		{
			return gameObject.GetComponent<T>();
		}

		public T GetComponentInChildren<T>() where T : class
		{
			var own = GetComponent<T>();
			if (own != null)
			{
				return own;
			}
			foreach (var child in transform.children)
			{
				var found = child.GetComponentInChildren<T>();
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}
	}

	public class Transform : Component
	{
		Transform parent_;
		internal List<Transform> children = new List<Transform>();

		public Transform parent
		{
			get { return parent_; }
			set
			{
				if (parent_ != null)
				{
					parent_.children.Remove(this);
				}
				parent_ = value;
				if (value != null)
				{
					value.children.Add(this);
				}
			}
		}
	}

	public class Coroutine
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal float wait;

		// Runs the routine up to its next yield; false when it has ended.
		internal bool Step()
		{
			if (!routine.MoveNext())
			{
				return false;
			}
			var seconds = routine.Current as WaitForSeconds;
			wait = seconds != null ? seconds.seconds : 0f;
			return true;
		}
	}

	public class MonoBehaviour : Component
	{
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var coroutine = new Coroutine { owner = this, routine = routine };
			if (coroutine.Step())
			{
				EngineLoop.coroutines.Add(coroutine);
			}
			return coroutine;
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject
		{
			return (T)Activator.CreateInstance(typeof(T), true);
		}
	}
}

namespace UnityEngine.UI
{
	public class Image : Component
	{
		public Color color = new Color(1f, 1f, 1f, 1f);
	}

	public class Text : Component
	{
		public Color color = new Color(0f, 0f, 0f, 1f);
		public string text;
	}
}
