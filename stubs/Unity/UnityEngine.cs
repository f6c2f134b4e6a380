// Stand-in for the Unity Editor's UnityEngine API, not Unity itself: only the members that src/ calls,
// doing what the editor does for a Unity project opened in the current folder.
using System;
using System.IO;
using UnityEditor;

namespace UnityEngine
{
	public static class Debug
	{
		public static void LogException(Exception exception)
		{
			Console.Error.WriteLine(exception);
		}

		public static void LogWarning(object message)
		{
			Console.Error.WriteLine("Warning: " + message);
		}

		public static void LogWarningFormat(string format, params object[] args)
		{
			LogWarning(string.Format(format, args));
		}
	}

	public static class Application
	{
		public static string dataPath
		{
			// Unity returns forward slashes on every platform, whereas Path.Combine uses the
			// platform separator.
			get { return Path.Combine(Directory.GetCurrentDirectory(), "Assets"); }
		}

		public static string productName
		{
			// Unity gives the product name from Player Settings; here it is the current folder's
			// name.
			get { return new DirectoryInfo(Directory.GetCurrentDirectory()).Name; }
		}
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public struct Vector2
	{
		public static readonly Vector2 zero = new Vector2();
		public float x, y;
	}

	public enum FontStyle
	{
		Normal,
		BoldAndItalic
	}

	public class GUIStyle
	{
		public int fontSize;
		public FontStyle fontStyle;
	}

	public class GUISkin
	{
		public GUIStyle button = new GUIStyle();
	}

	public static class GUI
	{
		public static readonly GUISkin skin = new GUISkin();
	}

	public sealed class GUILayoutOption
	{
	}

	public static class GUILayout
	{
		public static bool Button(string text, params GUILayoutOption[] options)
		{
			Console.WriteLine("[" + text + "]");
			return text == EditorHost.Pick;
		}

		public static GUILayoutOption Height(float height)
		{
			return new GUILayoutOption();
		}
	}
}
