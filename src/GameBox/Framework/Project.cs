/*
 * Reads and writes GameBox/project.conf and GameBox/services.conf under an application folder, and
 * downloads files from a remote root. PullAsync saves a fresh services.conf and then fetches its
 * core files. CollectAssemblyInfoAsync walks assembly manifests and their dependencies, one
 * request after another. UpdateFiles downloads a list of files in parallel. Every progress
 * callback ends with exactly 1F, even when downloads fail, so the caller's waiting state always
 * finishes. A downloaded file whose path resolves outside the application folder is skipped rather
 * than written.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace GameBox.Framework
{
	internal static class Project
	{
		/// <summary>
		/// The remote root comes from the GAMEBOX_REMOTE environment variable when it is set, and
		/// from the built-in default otherwise. File names are appended to it directly, so it must
		/// end with a slash.
		/// </summary>
		private static string GAMEBOX_REMOTE { get { return Environment.GetEnvironmentVariable("GAMEBOX_REMOTE") ?? "http://203.0.113.10/GameBox/assets/"; } }
		private const string GAMEBOX_FOLDER = "GameBox/";
		private const string SERVICES_FILE = "services";
		private const string PROJECT_FILE = "project";
		private const string FILE_EXTENSION = ".conf";
		/// <summary>
		/// Assembly ids that start with this prefix are sorted as services; every other id is
		/// sorted as a library.
		/// </summary>
		private const string SERVICE_PREFIX = "com.giant.service.";

		/// <summary>
		/// Whether the project exists.
		/// </summary>
		/// <returns>
		///		<c>True</c> if the project exists; otherwise, <c>false</c>.
		/// </returns>
		/// <param name='appFolder'>
		/// Application folder.
		/// </param>
		public static bool ProjectExists(string appFolder)
		{
			return File.Exists(new FileInfo(Path.Combine(appFolder, GAMEBOX_FOLDER + PROJECT_FILE + FILE_EXTENSION)).FullName);
		}

		/// <summary>
		/// Whether the pulled services exist.
		/// </summary>
		/// <returns>
		///		<c>True</c> if the services exist; otherwise, <c>false</c>.
		/// </returns>
		/// <param name='appFolder'>
		/// Application folder.
		/// </param>
		public static bool ServicesExists(string appFolder)
		{
			return File.Exists(new FileInfo(Path.Combine(appFolder, GAMEBOX_FOLDER + SERVICES_FILE + FILE_EXTENSION)).FullName);
		}

		/// <summary>
		/// Reads the project.
		/// </summary>
		/// <returns>
		/// The project.
		/// </returns>
		/// <param name='appFolder'>
		/// Application folder.
		/// </param>
		public static ProjectConf ReadProject(string appFolder)
		{
			using(FileStream fs = new FileStream(new FileInfo(Path.Combine(appFolder, GAMEBOX_FOLDER + PROJECT_FILE + FILE_EXTENSION)).FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var bytes = new byte[fs.Length];
				fs.Read (bytes, 0, bytes.Length);
				fs.Close ();

				var projectConf = SimpleJson.SimpleJson.DeserializeObject<ProjectConf>(Encoding.UTF8.GetString(bytes));

				// A project file with no "Services" key leaves the field null. It is replaced with
				// an empty dictionary so callers can add entries to it.
				if(null == projectConf.Services)
				{
					projectConf.Services = new Dictionary<string, object>();
				}

				return projectConf;
			}
		}

		/// <summary>
		/// Writes the project.
		/// </summary>
		/// <param name='appFolder'>
		/// Application folder.
		/// </param>
		/// <param name='projectConf'>
		/// Project conf.
		/// </param>
		public static void WriteProject(string appFolder, ProjectConf projectConf)
		{
			var fileInfo = new FileInfo(Path.Combine(appFolder, GAMEBOX_FOLDER + PROJECT_FILE + FILE_EXTENSION));
			if (! Directory.Exists (fileInfo.DirectoryName)) {
				Directory.CreateDirectory (fileInfo.DirectoryName);
			}

			using(FileStream fs = new FileStream(fileInfo.FullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
			{
				var json = SimpleJson.SimpleJson.SerializeObject(projectConf);
				var bytes = Encoding.UTF8.GetBytes(json);
				fs.Write(bytes, 0, bytes.Length);
				// The file is opened with OpenOrCreate, so it is truncated afterwards. Otherwise a
				// shorter JSON text would leave old bytes at the end.
				fs.SetLength (bytes.Length);
				fs.Flush ();
				fs.Close ();
			}
		}

		/// <summary>
		/// Reads the services.
		/// </summary>
		/// <returns>
		/// The services.
		/// </returns>
		/// <param name='appFolder'>
		/// Application folder.
		/// </param>
		public static ServicesConf ReadServices(string appFolder)
		{
			using(FileStream fs = new FileStream(new FileInfo(Path.Combine(appFolder, GAMEBOX_FOLDER + SERVICES_FILE + FILE_EXTENSION)).FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var bytes = new byte[fs.Length];
				fs.Read (bytes, 0, bytes.Length);
				fs.Close ();
				return SimpleJson.SimpleJson.DeserializeObject<ServicesConf>(Encoding.UTF8.GetString(bytes));
			}
		}

		/// <summary>
		/// Pull asynchronous.
		/// </summary>
		/// <param name='appFolder'>
		/// Application folder.
		/// </param>
		/// <param name='callback'>
		/// Callback.
		/// </param>
		public static void PullAsync(string appFolder, Action<float> callback)
		{
			var request = new FileRequest(GAMEBOX_REMOTE + SERVICES_FILE + FILE_EXTENSION);

			request.Start(delegate(byte[] bytes) {
				if(null == bytes)
				{
					// A failed catalog download still reports 1, so the caller stops waiting even
					// though nothing was written.
					Debug.LogWarning("Download failed, please update again!");
					_NotifyAction(1F, callback);
					return;
				}

				var fileInfo = new FileInfo(Path.Combine(appFolder, GAMEBOX_FOLDER + SERVICES_FILE + FILE_EXTENSION));
				if (! Directory.Exists (fileInfo.DirectoryName)) {
					Directory.CreateDirectory (fileInfo.DirectoryName);
				}

				using(FileStream fs = new FileStream(fileInfo.FullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
				{
					fs.Write(bytes, 0, bytes.Length);
					fs.SetLength (bytes.Length);
					fs.Close ();
				}

				// Saving the catalog counts as the first 20% of the progress.
				_NotifyAction(0.2f, callback);

				var servicesConf = ReadServices(appFolder);

				var total = servicesConf.Core.Length;
				var current = 0;

				// With no core files, no download callback will ever fire, so completion is
				// reported here.
				if(0 == total)
				{
					_NotifyAction(1F, callback);
				}

				for(var i = 0; i < total; ++i)
				{
					_UpdateFileAsync(appFolder, servicesConf.Core[i], delegate() {
						// Downloads finish in any order, so progress counts completions instead of
						// indexes. For example, with 4 core files the reports are 0.25, 0.5, 0.75
						// and 1.
						var progress = (++current) * 1F / total;
						if(current == total)
						{
							// This pins the final report to exactly 1F, because listeners test it
							// with ==.
							progress = 1F;
						}
						_NotifyAction(progress, callback);
					});
				}
			});
		}

		/// <summary>
		/// Collects the assembly info asynchronous.
		/// </summary>
		/// <param name='assemblies'>
		/// Assemblies.
		/// </param>
		/// <param name='callback'>
		/// Callback.
		/// </param>
		public static void CollectAssemblyInfoAsync(string[] assemblies, Action<string[], string[], string[]> callback)
		{
			// A null or empty list skips the walk and returns three empty arrays at once.
			if(null != assemblies && 0 != assemblies.Length)
			{
				var queue = new Queue<string>(assemblies);
				var services = new List<string>();
				var libraries = new List<string>();
				var files = new List<string>();
				
				_CollectAssemblyInfoQueueAsync(queue, services, libraries, files, delegate() {
					_NotifyAction(services.ToArray(), libraries.ToArray(), files.ToArray(), callback);
				});
			}
			else
			{
				_NotifyAction(new string[]{}, new string[]{}, new string[]{}, callback);
			}
		}
		
		/// <summary>
		/// Updates the files.
		/// </summary>
		/// <param name='appFolder'>
		/// The local root directory.
		/// </param>
		/// <param name='files'>
		/// The relative path.
		/// </param>
		/// <param name='callback'>
		/// The update progress callback.
		/// </param>
		public static void UpdateFiles(string appFolder, string[] files, Action<float> callback)
		{
			// An empty list reports 1 immediately, because no download callback would otherwise
			// fire.
			if(0 == files.Length)
			{
				_NotifyAction(1F, callback);
			}
			else
			{
				var current = 0;
				for(var i = 0; i < files.Length; ++i)
				{
					_UpdateFileAsync(appFolder, files[i], delegate() {
						// The same completion counting as PullAsync: with 2 files the reports are
						// 0.5 and then 1.
						var progress = (++current) * 1F / files.Length;
						if(current == files.Length)
						{
							progress = 1F;
						}
						_NotifyAction(progress, callback);
					});
				}
			}
		}
		
		/// <summary>
		/// Handles one queued assembly per call. It recurses from inside that assembly's download
		/// callback, so requests run strictly one after another, and it ends when the queue is
		/// empty. The services, libraries and files lists are shared across every step. Files are
		/// appended with no deduplication.
		/// </summary>
		private static void _CollectAssemblyInfoQueueAsync(Queue<string> queue, List<string> services, List<string> libraries, List<string> files, Action callback)
		{
			if(0 < queue.Count)
			{
				var assembly = queue.Dequeue();
				
				if(assembly.StartsWith(SERVICE_PREFIX))
				{
					services.Add(assembly);
				}
				else
				{
					libraries.Add(assembly);
				}
				
				_RequestAssemblyInfoAsync(assembly, delegate(AssemblyConf conf) {
					files.AddRange(conf.Files);
					for(var i = 0; i < conf.Dependencies.Length; ++i)
					{
						var dependency = conf.Dependencies[i];
						// This check stops cycles and repeat requests. If A depends on B and B
						// depends on A, B is queued once, and A is already in a list when B's
						// manifest names it.
						if(!services.Contains(dependency) && !libraries.Contains(dependency) && !queue.Contains(dependency))
						{
							queue.Enqueue(dependency);
						}
					}
					_CollectAssemblyInfoQueueAsync(queue, services, libraries, files, callback);
				});
			}
			else
			{
				_NotifyAction(callback);
			}
		}
		
		private static void _RequestAssemblyInfoAsync(string assembly, Action<AssemblyConf> callback)
		{
			var request = new FileRequest(GAMEBOX_REMOTE + assembly + FILE_EXTENSION);
			
			request.Start(delegate(byte[] bytes) {
				if(null == bytes)
				{
					Debug.LogWarning("Download failed, please update again!");
					// A failed manifest download is replaced by an empty one, so the walk
					// continues. That assembly then adds no files and no dependencies.
					_NotifyAction(new AssemblyConf() { Id = assembly, Files = new string[]{}, Dependencies = new string[]{} }, callback);
					return;
				}
				_NotifyAction(SimpleJson.SimpleJson.DeserializeObject<AssemblyConf>(Encoding.UTF8.GetString(bytes)), callback);
			});
		}

		private static void _UpdateFileAsync(string appFolder, string fileName, Action callback)
		{
			// The same relative name is used twice: appended to the remote root to download, and
			// combined with appFolder to save.
			var request = new FileRequest(GAMEBOX_REMOTE + fileName);
			
			request.Start(delegate(byte[] bytes) {
				if(null == bytes)
				{
					Debug.LogWarning("Download failed, please update again!");
				}
				else
				{
					try
					{
						var fileInfo = new FileInfo(Path.Combine(appFolder, fileName));
						// A name such as "../x" resolves above appFolder and is skipped.
						if(!_IsInsideFolder(appFolder, fileInfo.FullName))
						{
							Debug.LogWarningFormat("Skipped file outside of the project folder [{0}]", fileName);
						}
						else
						{
							if(!Directory.Exists(fileInfo.DirectoryName))
							{
								Directory.CreateDirectory(fileInfo.DirectoryName);
							}
							
							using(FileStream fs = new FileStream(fileInfo.FullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
							{
								fs.Write(bytes, 0, bytes.Length);
								fs.SetLength(bytes.Length);
								fs.Close();
							}
						}
					}
					catch(Exception e)
					{
						Debug.LogWarningFormat("Operation failed, please restart Unity manually because [{0}]", e.Message);
					}
				}

				// The callback runs whether the file was written, failed to download, was skipped
				// or threw. This keeps the callers' completion counters able to reach the total.
				_NotifyAction(callback);
			});
		}

		private static bool _IsInsideFolder(string folder, string fullPath)
		{
			// An empty folder is treated as the current directory.
			var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			if(!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{
				// The trailing separator keeps a sibling folder such as "AssetsOld" from matching
				// the root "Assets".
				root += Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// These overloads invoke a callback only when it is non-null.
		/// </summary>
		private static void _NotifyAction(Action callback)
		{
			if(null != callback)
			{
				callback();
			}
		}

		private static void _NotifyAction<T>(T t, Action<T> callback)
		{
			if(null != callback)
			{
				callback(t);
			}
		}

		private static void _NotifyAction<T1, T2, T3>(T1 t1, T2 t2, T3 t3, Action<T1, T2, T3> callback)
		{
			if(null != callback)
			{
				callback(t1, t2, t3);
			}
		}
	}
}
