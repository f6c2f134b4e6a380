/*
 * Unity editor window, opened from the GameBox/ServiceCenter menu, for choosing which remote
 * services and libraries a project uses and installing their files. AppProject keeps the remote
 * catalog (services.conf) and the local selection (project.conf) in memory, with each assembly's
 * state stored as -1 (invalid), 0 (unused) or 1 (used). Pull reconciles those states with the
 * catalog. Update expands the used set through its dependencies, deletes the previously installed
 * files, saves, and downloads the new file list. Async callbacks only store a progress value,
 * which _OnUpdate polls on every editor tick to draw the progress bar and, at 1, refresh the asset
 * database.
 */
using System;
using UnityEditor;
using UnityEngine;

namespace GameBox.Framework
{
	public class ServiceCenterEditor : EditorWindow
	{
		/// <summary>
		/// The state lives in memory; toggles change it, and it reaches disk only through _Save.
		/// </summary>
		private class AppProject
		{
			/// <summary>
			/// States are read back with (long) unboxing casts, so any value stored in the
			/// dictionaries must be a boxed long.
			/// </summary>
			public const long AssemblyInvalid = -1;
			public const long AssemblyUnused = 0;
			public const long AssemblyUsed = 1;
			
			private string dataPath;
			private ServicesConf servicesConf;
			private ProjectConf projectConf;
			
			public AppProject()
			{
				dataPath = Application.dataPath;

				// Without project.conf, servicesConf stays null until a pull reads services.conf.
				// GetServiceName, GetLibraryName, RemoteVersion and _Save all need it.
				if(Exists())
				{
					servicesConf = Project.ReadServices(dataPath);
					projectConf = Project.ReadProject(dataPath);
				}
				else
				{
					projectConf = new ProjectConf() {
						Name = Application.productName,
						Version = "0.0.0.0",
						Files = new string[]{},
						Services = new System.Collections.Generic.Dictionary<string, object>(),
						Libraries = new System.Collections.Generic.Dictionary<string, object>()
					};
				}
			}
			
			public void PullAsync(Action<float> callback, bool save)
			{
				Project.PullAsync(dataPath, delegate(float progress) {
					// Reconciliation runs only on the final report, and only if services.conf is
					// present. A first pull that fails also reports 1 but leaves no file.
					if(1F == progress && Project.ServicesExists(dataPath))
					{
						servicesConf = Project.ReadServices(dataPath);

						// Catalog entries that are new to the project are added as unused; entries
						// that already exist keep their state.
						foreach(var name in servicesConf.Services.Keys)
						{
							if(!projectConf.Services.ContainsKey(name))
							{
								projectConf.Services.Add(name, AssemblyUnused);
							}
						}

						foreach(var name in servicesConf.Libraries.Keys)
						{
							if(!projectConf.Libraries.ContainsKey(name))
							{
								projectConf.Libraries.Add(name, AssemblyUnused);
							}
						}

						// The keys are copied to a list first, so entries can be reassigned while
						// the loop runs.
						foreach(var name in new System.Collections.Generic.List<string>(projectConf.Services.Keys))
						{
							if(!servicesConf.Services.ContainsKey(name))
							{
								// Names missing from the catalog are marked invalid rather than
								// removed. The window shows them unchecked and ignores their
								// toggle.
								projectConf.Services[name] = AssemblyInvalid;
							}
						}

						foreach(var name in new System.Collections.Generic.List<string>(projectConf.Libraries.Keys))
						{
							if(!servicesConf.Libraries.ContainsKey(name))
							{
								projectConf.Libraries[name] = AssemblyInvalid;
							}
						}

						// Create passes true, so the first pull writes project.conf and Exists
						// turns true. Pull passes false and leaves the disk untouched.
						if(save)
						{
							_Save();
						}
					}
					
					_NotifyCallback(progress, callback);
				});
			}
			
			public void UpdateAsync(Action<float> callback)
			{
				var assemblies = new System.Collections.Generic.List<string>();

				// Only assemblies currently marked used are roots of the dependency walk.
				assemblies.AddRange(_GetUsedServices());
				assemblies.AddRange(_GetUsedLibraries());

				Project.CollectAssemblyInfoAsync(assemblies.ToArray(), delegate(string[] services, string[] libraries, string[] files) {
					for(var i = 0; i < services.Length; ++i)
					{
						// Dependencies found by the walk become used as well. For example,
						// selecting a service that needs library B also marks B used.
						projectConf.Services[services[i]] = AssemblyUsed;
					}

					for(var i = 0; i < libraries.Length; ++i)
					{
						projectConf.Libraries[libraries[i]] = AssemblyUsed;
					}

					// _Clean must run before Files is replaced, so it deletes the files from the
					// previous update, including those of assemblies no longer selected.
					_Clean();

					projectConf.Files = files;
					// The project is saved before any download starts, so project.conf lists the
					// new files even if some of them fail.
					_Save();
					Project.UpdateFiles(dataPath, files, delegate(float progress) {
						_NotifyCallback(progress, callback);
					});
				});
			}
				
			public bool Exists()
			{
				return Project.ProjectExists(dataPath);
			}
			
			public string GetServiceName(string service)
			{
				return servicesConf.Services[service];
			}
			
			public void SetServiceState(string service, long state)
			{
				projectConf.Services[service] = state;
			}

			public long GetServiceState(string service)
			{
				// The cast throws if the stored value is not a boxed long.
				return (long)projectConf.Services[service];
			}

			public string GetLibraryName(string library)
			{
				return servicesConf.Libraries[library];
			}
			
			public void SetLibraryState(string library, long state)
			{
				projectConf.Libraries[library] = state;
			}
			
			public long GetLibraryState(string library)
			{
				return (long)projectConf.Libraries[library];
			}

	        public string Name
			{
	            get { return projectConf.Name; }
	        }
			
	        public string RemoteVersion
			{
	            get { return servicesConf.Version; }
	        }
			
	        public string LocalVersion
			{
	            get { return projectConf.Version; }
	        }
			
	        public string[] Services
			{
	            get {
					var services = new System.Collections.Generic.List<string>();
					foreach(var service in projectConf.Services)
					{
						services.Add(service.Key);
					}
					return services.ToArray();
				}
	        }
			
	        public string[] Libraries
			{
	            get {
					var libraries = new System.Collections.Generic.List<string>();
					foreach(var library in projectConf.Libraries)
					{
						libraries.Add(library.Key);
					}
					return libraries.ToArray();
				}
	        }

			private void _Save()
			{
				// Every save stamps the local version with the catalog version, so after a save
				// LocalVersion equals RemoteVersion.
				projectConf.Version = servicesConf.Version;
				Project.WriteProject(dataPath, projectConf);
			}
			
			private void _Clean()
			{
				for(var i = 0; i < projectConf.Files.Length; ++i)
				{
					var fileInfo = new System.IO.FileInfo(System.IO.Path.Combine(dataPath, projectConf.Files[i]));
					if(!_IsInsideDataPath(fileInfo.FullName))
					{
						Debug.LogWarningFormat("Skipped file outside of the project folder [{0}]", projectConf.Files[i]);
					}
					else if(fileInfo.Exists)
					{
						try
						{
							System.IO.File.Delete(fileInfo.FullName);
						}
						catch(Exception e)
						{
							Debug.LogWarningFormat("Operation failed, please restart Unity manually because [{0}]", e.Message);
						}
					}
				}
			}

			/// <summary>
			/// The same containment rule as Project._IsInsideFolder, checked against dataPath.
			/// </summary>
			private bool _IsInsideDataPath(string fullPath)
			{
				var root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(dataPath) ? "." : dataPath);
				if(!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
				{
					root += System.IO.Path.DirectorySeparatorChar;
				}
				return System.IO.Path.GetFullPath(fullPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
			}

			private string[] _GetUsedServices()
			{
				var services = new System.Collections.Generic.List<string>();

				foreach(var pair in projectConf.Services)
				{
					if(AssemblyUsed == (long)pair.Value)
					{
						services.Add(pair.Key);
					}
				}

				return services.ToArray();
			}

			private string[] _GetUsedLibraries()
			{
				var libraries = new System.Collections.Generic.List<string>();
				
				foreach(var pair in projectConf.Libraries)
				{
					if(AssemblyUsed == (long)pair.Value)
					{
						libraries.Add(pair.Key);
					}
				}
				
				return libraries.ToArray();
			}

			private void _NotifyCallback<T>(T t, Action<T> callback)
			{
				if(null != callback)
				{
					callback(t);
				}
			}
		}
		
		[MenuItem("GameBox/ServiceCenter")]
		public static void ShowFrameworkEditor()
		{
			GetWindowWithRect<ServiceCenterEditor>(new Rect(0, 0, 500, 590), false, "ServiceCenter");
		}

		private AppProject project;
		/// <summary>
		/// -1 means nothing is running. Callbacks write values from 0 to 1 here, and _OnUpdate
		/// turns them into UI.
		/// </summary>
		private float progress = -1f;
		private Vector2 serviceScrollPos = Vector2.zero;
		private Vector2 libraryScrollPos = Vector2.zero;

		public void OnEnable()
		{
			// The project is reloaded from disk each time the window is enabled, so toggles that
			// were never saved are lost.
			project = new AppProject();
			EditorApplication.update += _OnUpdate;
		}

		public void OnDisable()
		{
			EditorApplication.update -= _OnUpdate;
		}

		public void OnGUI()
		{
			// The button style is shared skin state, so it is restored at the end of OnGUI.
			var oldFontSize = GUI.skin.button.fontSize;
			var oldFontStyle = GUI.skin.button.fontStyle;
			GUI.skin.button.fontSize = 18;
			GUI.skin.button.fontStyle = FontStyle.BoldAndItalic;

			if(project.Exists())
			{
				EditorGUILayout.BeginVertical(EditorStyles.helpBox);
				EditorGUILayout.LabelField("GameBox Version: ", _VersionInfo(), EditorStyles.boldLabel);
				if(GUILayout.Button("Pull", GUILayout.Height(25)))
				{
					progress = 0f;
					project.PullAsync(delegate(float progress) {
						this.progress = progress;
					}, false);
				}
				EditorGUILayout.EndVertical();

				EditorGUILayout.Separator();

				EditorGUILayout.BeginVertical(EditorStyles.helpBox);
				EditorGUILayout.LabelField("Project: ", project.Name, EditorStyles.boldLabel);
				
				EditorGUILayout.Separator();
				
				EditorGUILayout.BeginVertical(EditorStyles.helpBox);
				EditorGUILayout.BeginVertical(EditorStyles.toolbar);
				EditorGUILayout.LabelField("Services");
				EditorGUILayout.EndVertical();
				serviceScrollPos = EditorGUILayout.BeginScrollView(serviceScrollPos, GUILayout.Height(300));
				// An exception is logged and ends the list early, but EndScrollView still runs, so
				// the layout Begin and End calls stay balanced.
				try
				{
					foreach(var service in project.Services)
					{
						var state = project.GetServiceState(service);
						if(AppProject.AssemblyInvalid == state)
						{
							// An invalid entry shows its raw id, and the toggle result is
							// discarded, so it cannot be selected.
							EditorGUILayout.ToggleLeft(service, false, EditorStyles.boldLabel);
						}
						else
						{
							var pre = (AppProject.AssemblyUsed == state);
							var post = EditorGUILayout.ToggleLeft(project.GetServiceName(service), pre, EditorStyles.whiteLabel);
							// The toggle is written back on every GUI pass. For example,
							// unchecking a used service stores 0 at once, in memory only.
							project.SetServiceState(service, post ? AppProject.AssemblyUsed : AppProject.AssemblyUnused);
						}
					}
				}
				catch(Exception e)
				{
					Debug.LogException(e);
				}
				EditorGUILayout.EndScrollView();
				EditorGUILayout.EndVertical();

				EditorGUILayout.BeginVertical(EditorStyles.helpBox);
				EditorGUILayout.BeginVertical(EditorStyles.toolbar);
				EditorGUILayout.LabelField("Libraries");
				EditorGUILayout.EndVertical();
				libraryScrollPos = EditorGUILayout.BeginScrollView(libraryScrollPos, GUILayout.Height(100));
				try
				{
					foreach(var library in project.Libraries)
					{
						var state = project.GetLibraryState(library);
						if(AppProject.AssemblyInvalid == state)
						{
							EditorGUILayout.ToggleLeft(library, false, EditorStyles.boldLabel);
						}
						else
						{
							var pre = (AppProject.AssemblyUsed == state);
							var post = EditorGUILayout.ToggleLeft(project.GetLibraryName(library), pre, EditorStyles.whiteLabel);
							project.SetLibraryState(library, post ? AppProject.AssemblyUsed : AppProject.AssemblyUnused);
						}
					}
				}
				catch(Exception e)
				{
					Debug.LogException(e);
				}
				EditorGUILayout.EndScrollView();
				EditorGUILayout.EndVertical();
				
				if(GUILayout.Button("Update", GUILayout.Height(25)))
				{
					progress = 0f;
					project.UpdateAsync(delegate(float progress) {
						this.progress = progress;
					});
				}
				
				EditorGUILayout.EndVertical();
			}
			else
			{
				EditorGUILayout.BeginVertical(EditorStyles.helpBox);
				EditorGUILayout.HelpBox("Initial GameBox setting.", MessageType.Warning);
				if(GUILayout.Button("Create", GUILayout.Height(25)))
				{
					progress = 0f;
					project.PullAsync(delegate(float progress) {
						this.progress = progress;
					}, true);
				}
				EditorGUILayout.EndVertical();
			}

			GUI.skin.button.fontSize = oldFontSize;
			GUI.skin.button.fontStyle = oldFontStyle;
		}

		private void _OnUpdate()
		{
			if(progress >= 0f)
			{
				EditorUtility.DisplayProgressBar("GameBox", "", progress);
				// An exact comparison works because every finishing path reports the literal 1F.
				if(1f == progress)
				{
					progress = -1f;
					// ForceUpdate makes Unity reimport the files that were downloaded or deleted.
					AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
					EditorUtility.ClearProgressBar();
				}
			}
		}

		private string _VersionInfo()
		{
			return project.LocalVersion + ((project.LocalVersion != project.RemoteVersion) ? (" (Latest version is " + project.RemoteVersion + ")") : "");
		}
	}
}
