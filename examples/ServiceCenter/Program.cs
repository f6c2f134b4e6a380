// Does the Unity Editor's part for the Unity project in the current folder: opens the ServiceCenter
// window through its [MenuItem] method and draws it once per argument, clicking the button or flipping
// the entry that the argument names; after each click it runs the editor's loop until the progress bar is cleared.
using System.Collections.Concurrent;
using System.Threading;
using GameBox.Framework;
using UnityEditor;

namespace ServiceCenter
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var context = new MainThreadContext();
			var previous = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(context);
			try
			{
				ServiceCenterEditor.ShowFrameworkEditor();
				var window = (ServiceCenterEditor)EditorWindow.focusedWindow;
				foreach(var arg in args)
				{
					System.Console.WriteLine("> " + arg);
					EditorHost.Pick = arg;
					window.OnGUI();
					EditorHost.Pick = null;
					do
					{
						if(null != EditorApplication.update)
						{
							EditorApplication.update();
						}
						context.RunPosted();
					}
					while(EditorHost.ProgressBarUp);
				}
				System.Console.WriteLine(">");
				window.OnGUI();
				window.OnDisable();
			}
			finally
			{
				SynchronizationContext.SetSynchronizationContext(previous);
			}
		}

		/// <summary>
		/// Runs what other threads post back to the main thread, as Unity's main-thread context does.
		/// </summary>
		private sealed class MainThreadContext : SynchronizationContext
		{
			private readonly BlockingCollection<(SendOrPostCallback, object)> posted = new BlockingCollection<(SendOrPostCallback, object)>();

			public override void Post(SendOrPostCallback callback, object state)
			{
				posted.Add((callback, state));
			}

			public void RunPosted()
			{
				(SendOrPostCallback, object) item;
				if(posted.TryTake(out item, 100))
				{
					do
					{
						item.Item1(item.Item2);
					}
					while(posted.TryTake(out item));
				}
			}
		}
	}
}
