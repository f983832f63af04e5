/*
 * Maps storage operations onto a physical directory of the web application. The constructor
 * resolves the container name with Server.MapPath, creates that directory when it is absent, and
 * records the request's scheme, host and port for public URLs. Operations that touch the disk pass
 * each caller path through EnsurePathIsRelative, then join it under the container and the optional
 * sub-root. Results come back as WindowsFileStorage and WindowsFolderStorage wrappers. Their
 * GetPath value is '/container/...' with forward slashes, made by cutting the container's physical
 * prefix off the full name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace NortaRo
{
	/// <summary>
	/// A flat-file system storage engine.
	/// </summary>
	public class FileSystem
	{
		/// <summary>
		/// Sub-folder placed between the container directory and every caller path; null becomes
		/// empty, which Path.Combine skips.
		/// </summary>
		private readonly string _root;
		/// <summary>
		/// The length of this string is cut from full names when the '/container/...' paths are
		/// built.
		/// </summary>
		private readonly string _absoluteRoot;
		private readonly string _baseUrl;

		public string ContainerName{ get; protected set; }

		public DirectoryInfo Container { get; private set; }

		public FileSystem(string containerName, string root, bool isPrivate, HttpContext Context)
		{
			_root = root ?? string.Empty;
			_absoluteRoot = Context.Server.MapPath(containerName);
			_baseUrl = Context.Request.Url.GetComponents( UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort, UriFormat.SafeUnescaped );

			this.ContainerName = containerName;
			this.Container = new DirectoryInfo( _absoluteRoot );
			if( !this.Container.Exists )
			{
				this.Container.Create();
			}
		}

		/// <summary>
		/// Refuses a leading '/', an http or https prefix, a path rooted for the platform, or a
		/// whole '..' segment under either separator. For example, a\..\b throws, while a..b/c
		/// passes because only whole segments are compared.
		/// </summary>
		private static void EnsurePathIsRelative(string path)
		{
			// Decoded first, so an escaped rooted path or parent segment is refused as well.
			path = UrlDecodeFully(path);
			if (path.StartsWith("/") || path.StartsWith("http://") || path.StartsWith("https://") || Path.IsPathRooted(path) || path.Split('/', '\\').Contains(".."))
			{
				throw new ArgumentException("Path must be relative");
			}
		}


		/// <summary>
		/// An empty argument returns the other one, and an http or https path2 replaces path1.
		/// Otherwise exactly one slash ends up between the parts when path1 has no trailing slash:
		/// 'a' + '/b' gives 'a/b', and 'a/' + 'b' gives 'a/b'.
		/// </summary>
		public string Combine(string path1, string path2)
		{
			if (path1 == null)
			{
				throw new ArgumentNullException("path1");
			}
			if (path2 == null)
			{
				throw new ArgumentNullException("path2");
			}

			if (string.IsNullOrEmpty(path2)) return path1;
			if (string.IsNullOrEmpty(path1)) return path2;
			if (path2.StartsWith("http://") || path2.StartsWith("https://"))
			{
				return path2;
			}

			if (path1[path1.Length - 1] == '/') return path1 + path2;
			return path1.TrimEnd('/') + '/' + path2.TrimStart('/');
		}

		/// <summary>
		/// Both arguments are appended to the container's physical path, and the result is the
		/// second path made relative to the first, with its escapes undone.
		/// </summary>
		public string GetRelativePath(string path1, string path2)
		{
			return Uri.UnescapeDataString(new Uri(_absoluteRoot + path1).MakeRelativeUri(new Uri(_absoluteRoot + path2)).ToString());
		}

		public IStorageFile GetFile (string path)
		{
			EnsurePathIsRelative(path);
			var fullPath = Path.Combine(_absoluteRoot, _root, path);
			var blob = new System.IO.FileInfo(fullPath);
			// With container 'media' and a file at <container>\a\b.txt, the cut and the slash swap
			// give '/media/a/b.txt'.
			var rootPath = string.Format("/{0}{1}", ContainerName, blob.FullName.Substring(_absoluteRoot.Length)).Replace('\\', '/');

			return new WindowsFileStorage(blob, rootPath);
		}

		public IStorageFolder GetDirectory (string path)
		{
			EnsurePathIsRelative(path);
			var fullPath = Path.Combine(_absoluteRoot, _root, path);
			var blob = new System.IO.DirectoryInfo(fullPath);
			// Folder paths end in '/', and WindowsFolderStorage.GetParent relies on that trailing
			// slash.
			var rootPath = string.Format("/{0}{1}/", ContainerName, blob.FullName.Substring(_absoluteRoot.Length)).Replace('\\', '/');

			return new WindowsFolderStorage(blob, rootPath);
		}

		public bool FileExists (string path)
		{
			EnsurePathIsRelative(path);
			var fullPath = Path.Combine(_absoluteRoot, _root, path);

			return File.Exists(fullPath);
		}

		public bool DirectoryExists (string path)
		{
			EnsurePathIsRelative(path);
			var fullPath = Path.Combine(_absoluteRoot, _root, path);

			return Directory.Exists(fullPath);
		}

		public IEnumerable<IStorageFile> ListFiles (string path)
		{
			EnsurePathIsRelative(path);
			var searchPath = Path.Combine(_absoluteRoot, _root, path);
			foreach (var file in new DirectoryInfo (searchPath).GetFiles ())
			{
				string rootPath = string.Format("/{0}{1}", ContainerName, file.FullName.Substring(_absoluteRoot.Length)).Replace('\\', '/');
				yield return new WindowsFileStorage(file, rootPath);
			}
		}

		public IEnumerable<IStorageFolder> ListFolders (string path)
		{
			EnsurePathIsRelative(path);
			var searchPath = Path.Combine(_absoluteRoot, _root, path);
			foreach (var folder in new DirectoryInfo (searchPath).GetDirectories ())
			{
				var rootPath = string.Format("/{0}{1}/", ContainerName, folder.FullName.Substring(_absoluteRoot.Length)).Replace('\\', '/');
				yield return new WindowsFolderStorage(folder, rootPath);
			}
		}

		public bool TryCreateFolder(string path)
		{
			try
			{
				// Returns false both when the folder already exists and when creation throws.
				// CreateFolder throws when the folder is not there afterwards.
				if (!DirectoryExists(path))
				{
					Directory.CreateDirectory(Path.Combine(_absoluteRoot, _root, path));
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		public void CreateFolder (string path)
		{
			// An invalid path is swallowed inside TryCreateFolder, but it surfaces here as the
			// ArgumentException thrown by the second DirectoryExists call.
			if (!TryCreateFolder(path) && !DirectoryExists(path))
			{
				throw new IOException("Folder " + path + " could not be created");
			}
		}

		public void DeleteFolder (string path)
		{
			EnsurePathIsRelative(path);
			// Without the recursive flag, Directory.Delete throws for a folder that is not empty.
			Directory.Delete(Path.Combine(_absoluteRoot, _root, path));
		}

		public void RenameFolder(string path, string newPath)
		{
			EnsurePathIsRelative(path);
			EnsurePathIsRelative(newPath);
			string oldPath = Path.Combine(_absoluteRoot, _root, path);
			string newAbsolutePath = Path.GetFullPath(Path.Combine(_absoluteRoot, _root, newPath));
			Directory.Move(oldPath, newAbsolutePath);
		}

		public void DeleteFile (string path)
		{
			EnsurePathIsRelative(path);
			var filePath = Path.Combine(_absoluteRoot, _root, path);
			File.Delete(filePath);
		}

		public void RenameFile(string path, string newPath)
		{
			EnsurePathIsRelative(path);
			EnsurePathIsRelative(newPath);
			string oldPath = Path.Combine(_absoluteRoot, _root, path);
			string newAbsolutePath = Path.GetFullPath(Path.Combine(_absoluteRoot, _root, newPath));
			File.Move(oldPath, newAbsolutePath);
		}

		public IStorageFile CreateFile (string path)
		{
			EnsurePathIsRelative(path);
			var fullPath = Path.Combine(_absoluteRoot, _root, path);
			// The check comes first because File.Create would otherwise truncate an existing file.
			// The new stream is closed at once, so the returned wrapper opens its own streams.
			if (File.Exists(fullPath))
			{
				throw new ArgumentException("File " + path + " already exists");
			}

			File.Create(fullPath).Close();
			var blob = new System.IO.FileInfo(fullPath);
			var rootPath = string.Format("/{0}{1}", ContainerName, blob.FullName.Substring(_absoluteRoot.Length)).Replace('\\', '/');

			return new WindowsFileStorage(blob, rootPath);
		}

		public string GetPublicUrl(string path)
		{
			return Path.Combine(_baseUrl, ContainerName, _root, path).Replace('\\', '/');
		}

		/// <summary>
		/// Decodes repeatedly until no '%' remains or a pass changes nothing, so '%252e%252e'
		/// becomes '%2e%2e' and then '..'. The no-change check ends the loop on a '%' that is not a
		/// valid escape.
		/// </summary>
		private static string UrlDecodeFully(string path)
		{
			while (path.Contains('%'))
			{
				var decoded = HttpUtility.UrlDecode(path);
				if (decoded == path)
				{
					break;
				}
				path = decoded;
			}
			return path;
		}

		private class WindowsFileStorage : IStorageFile
		{
			private System.IO.FileInfo _blob;

			private readonly string _rootPath;

			public WindowsFileStorage(System.IO.FileInfo blob, string rootPath)
			{
				_blob = blob;
				_rootPath = rootPath;
			}

			public string GetPath()
			{
				return _rootPath;
			}

			public string GetName()
			{
				return _blob.Name;
			}

			public long GetSize()
			{
				return _blob.Length;
			}

			public DateTime GetLastUpdated()
			{
				return _blob.LastWriteTimeUtc;
			}

			public string GetFileType()
			{
				// The extension comes from the root path and keeps its dot, e.g. '.txt'; it is
				// empty when the name has none.
				return Path.GetExtension(GetPath());
			}

			public Stream OpenRead()
			{
				return _blob.OpenRead();
			}

			/// <summary>
			/// Unlike UploadFromStream, this stream does not truncate, so existing bytes beyond
			/// what the caller writes stay in the file.
			/// </summary>
			public Stream OpenWrite()
			{
				return _blob.OpenWrite();
			}

			public void UploadFromStream(System.IO.Stream stream)
			{
				// FileMode.Create truncates, so shorter content leaves none of the old bytes.
				using (var blobStream = _blob.Open(FileMode.Create, FileAccess.Write))
				{
					stream.CopyTo(blobStream);
				}
			}

			public Stream CreateFile()
			{
				// File.Create creates or truncates the file and returns an open stream that the
				// caller must dispose.
				return System.IO.File.Create(_blob.FullName);
			}
		}

		private class WindowsFolderStorage : IStorageFolder
		{
			private readonly System.IO.DirectoryInfo _blob;
			private readonly string _rootPath;

			public WindowsFolderStorage(System.IO.DirectoryInfo blob, string rootPath)
			{
				_blob = blob;
				_rootPath = rootPath;
			}

			public string GetName()
			{
				return _blob.Name;
			}

			public string GetPath()
			{
				return _rootPath;
			}

			public long GetSize()
			{
				return GetDirectorySize(_blob);
			}

			public DateTime GetLastUpdated()
			{
				// Every folder reports DateTime.MinValue here instead of reading the directory's
				// timestamp.
				return DateTime.MinValue;
			}

			public IStorageFolder GetParent()
			{
				if (_blob.Parent != null)
				{
					// The parent path is found by removing "name/" from the end of this folder's
					// path. For example, /media/a/b/ with name b gives /media/a/.
					return new WindowsFolderStorage (_blob.Parent, _rootPath.Substring (0, _rootPath.Length - _blob.Name.Length - 1));
				}
				throw new ArgumentException("Directory " + _blob.FullName + " does not have a parent directory");
			}

			/// <summary>
			/// Sums the file lengths in this folder and in all subfolders recursively; a folder
			/// with no files gives 0.
			/// </summary>
			private static long GetDirectorySize(System.IO.DirectoryInfo directoryBlob)
			{
				long totalSize = 0;

				foreach (var fileBlob in directoryBlob.GetFiles())
				{
					totalSize += fileBlob.Length;
				}

				foreach (var subdirectoryBlob in directoryBlob.GetDirectories())
				{
					totalSize += GetDirectorySize(subdirectoryBlob);
				}
				
				return totalSize;
			}
		}
	}
}
