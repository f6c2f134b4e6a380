// Stand-in for the Unity Editor's UnityEditor API, not Unity itself: only the members that src/ calls.
// The window's immediate-mode calls print it as plain text lines; EditorHost is where the host
// (examples/ServiceCenter) names the button to click or the toggle to flip in the coming draw.
using System;
using System.Reflection;
using UnityEngine;

namespace UnityEditor
{
	public static class EditorHost
	{
		public static string Pick;
		public static bool ProgressBarUp;
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class MenuItem : Attribute
	{
		/// <summary>
		/// The menu path is ignored and no menu entry is made, whereas Unity adds the method under
		/// that path.
		/// </summary>
		public MenuItem(string itemName)
		{
		}
	}

	public class EditorWindow
	{
		public static EditorWindow focusedWindow { get; private set; }

		public static T GetWindowWithRect<T>(Rect rect, bool utility, string title) where T : EditorWindow, new()
		{
			// A new window is made on every call, whereas Unity returns an open window of that
			// type if there is one.
			var window = new T();
			focusedWindow = window;
			var onEnable = typeof(T).GetMethod("OnEnable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
			if(null != onEnable)
			{
				onEnable.Invoke(window, null);
			}
			return window;
		}
	}

	public static class EditorApplication
	{
		public static Action update;
	}

	public enum MessageType
	{
		Warning
	}

	public static class EditorStyles
	{
		public static readonly GUIStyle helpBox = new GUIStyle();
		public static readonly GUIStyle boldLabel = new GUIStyle();
		public static readonly GUIStyle whiteLabel = new GUIStyle();
		public static readonly GUIStyle toolbar = new GUIStyle();
	}

	public static class EditorGUILayout
	{
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
		{
		}

		public static void EndVertical()
		{
		}

		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
		{
			return scrollPosition;
		}

		public static void EndScrollView()
		{
		}

		public static void Separator()
		{
		}

		public static void LabelField(string label, params GUILayoutOption[] options)
		{
			Console.WriteLine(label);
		}

		public static void LabelField(string label, string label2, GUIStyle style, params GUILayoutOption[] options)
		{
			Console.WriteLine(label + label2);
		}

		public static void HelpBox(string message, MessageType type)
		{
			Console.WriteLine(type + ": " + message);
		}

		public static bool ToggleLeft(string label, bool value, GUIStyle labelStyle, params GUILayoutOption[] options)
		{
			if(label == EditorHost.Pick)
			{
				value = !value;
			}
			Console.WriteLine((value ? "[x] " : "[ ] ") + label);
			return value;
		}
	}

	public static class EditorUtility
	{
		private static float shownProgress;

		public static void DisplayProgressBar(string title, string info, float progress)
		{
			if(!EditorHost.ProgressBarUp || shownProgress != progress)
			{
				Console.WriteLine("{0}: {1:0}%", title, progress * 100);
			}
			EditorHost.ProgressBarUp = true;
			shownProgress = progress;
		}

		public static void ClearProgressBar()
		{
			EditorHost.ProgressBarUp = false;
		}
	}

	public enum ImportAssetOptions
	{
		ForceUpdate
	}

	public static class AssetDatabase
	{
		public static void Refresh(ImportAssetOptions options)
		{
			// Nothing is imported here, whereas Unity's refresh reimports changed assets.
			Console.WriteLine("Assets refreshed");
		}
	}
}
