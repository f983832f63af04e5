using System;
using System.IO;

namespace NortaRo
{
	/// <summary>
	/// A file of FileSystem's storage.
	/// </summary>
	public interface IStorageFile
	{
		string GetPath();
		string GetName();
		long GetSize();
		DateTime GetLastUpdated();
		string GetFileType();
		Stream OpenRead();
		Stream OpenWrite();
		void UploadFromStream(Stream stream);
		Stream CreateFile();
	}

	/// <summary>
	/// A folder of FileSystem's storage.
	/// </summary>
	public interface IStorageFolder
	{
		string GetName();
		string GetPath();
		long GetSize();
		DateTime GetLastUpdated();
		IStorageFolder GetParent();
	}
}
