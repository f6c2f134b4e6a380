/*
 * Wraps one asynchronous WebClient download of raw bytes that reports to a single handler: the
 * bytes on success, or null on error, cancellation, or a WebException thrown when the download
 * starts. The other three classes are plain data shapes for the services catalog, a per-assembly
 * manifest and the local project file, all filled from JSON.
 */
using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;

namespace GameBox.Framework
{
	internal sealed class FileRequest
	{
		private string url;
		private WebClient client;
		private Action<byte[]> handler;

		public FileRequest(string url)
		{
			// Appending the current tick count makes every request URL distinct, so a cached copy
			// of the file is not returned.
			this.url = url + "?_t=" + DateTime.Now.Ticks;
			client = new WebClient();
			client.DownloadDataCompleted += _OnDownloadDataCompleted;
		}

		public void Start(Action<byte[]> handler)
		{
			this.handler = handler;
			try
			{
				client.DownloadDataAsync(new Uri(url));
			}
			catch(WebException e)
			{
				Debug.LogException(e);
				client.Dispose();
				client = null;
				
				// Here is not normal
				if(null != handler)
				{
					this.handler(null);
					this.handler = null;
				}
			}
		}

		private void _OnDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs args)
		{
			client.Dispose();
			client = null;
			if(null != handler)
			{
				// A result is passed on only when there is no error and no cancellation, because
				// reading Result in those cases is not usable.
				handler(null == args.Error && !args.Cancelled ? args.Result : null);
				// The handler is cleared after one call, so it runs at most once.
				handler = null;
			}
		}
	}
	
	internal sealed class ServicesConf
	{
		public string Version;
		public string[] Core;
		public Dictionary<string, string> Services;
		public Dictionary<string, string> Libraries;
	}
	
	internal sealed class AssemblyConf
	{
		public string Id;
		public string[] Files;
		public string[] Dependencies;
	}
	
	internal sealed class ProjectConf
	{
		public string Name;
		public string Version;
		public string[] Files;
		public Dictionary<string, object> Services;
		public Dictionary<string, object> Libraries;
	}
}
