using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using OfficeTabs.Core;
using Localization;

namespace App.Windowing;

/// <summary>
/// Office COM / ActiveDoc
/// </summary>
internal static class OfficeAppLocator
{
	// -------------------------------------------------------------------------
	// COM Interop
	// -------------------------------------------------------------------------

	[DllImport("oleaut32.dll", EntryPoint = "GetActiveObject")]
	private static extern int GetActiveObject(ref Guid clsid,
	                                          nint reserved,
	                                          [MarshalAs(UnmanagedType.IUnknown)] out object instance);

	[DllImport("ole32.dll", EntryPoint = "CLSIDFromProgID", CharSet = CharSet.Unicode)]
	private static extern int CLSIDFromProgID(string progId,
	                                          out Guid clsid);

	// -------------------------------------------------------------------------
	// COM object acquisition
	// -------------------------------------------------------------------------

	/// <summary>
	/// Gets the running COM object for an Office application via GetActiveObject.
	/// Returns null if the application is not running.
	/// </summary>
	private static object? GetRunningApp(OfficeApp office)
	{
		try
		{
			// A nonzero HRESULT from either call means the app cannot be reached, so null is
			// returned instead of throwing.
			if (CLSIDFromProgID(office.ProgId, out var clsid) != 0) return null;
			return GetActiveObject(ref clsid, nint.Zero, out var instance) == 0 ? instance : null;
		}
		catch (Exception x)
		{
			Log.Write($"{StringTable.GetText12()}{office.ProgId}{StringTable.GetText13()}{x.Message}");
			return null;
		}
	}

	/// <summary>
	/// Enumerates the document collection for the given Office app.
	/// </summary>
	private static IEnumerable<object> EnumerateDocuments(dynamic app,
	                                                      OfficeApp office)
	{
		// Unknown keys yield an empty sequence rather than an error.
		return office.Key switch
		{
			var key when key == StringTable.GetText14() => EnumerateCollection(app.Presentations),
			var key when key == StringTable.GetText15() => EnumerateCollection(app.Workbooks),
			var key when key == StringTable.GetText16() => EnumerateCollection(app.Documents),
			_                                             => Enumerable.Empty<object>()
		};
	}

	/// <summary>
	/// Enumerates a one-based COM collection.
	/// </summary>
	private static IEnumerable<object> EnumerateCollection(dynamic collection)
	{
		int count = collection.Count;

		// COM collections are one-based. Count is read once, so documents opened or closed during
		// the loop are not reflected.
		for (int index = 1; index <= count; index++)
			yield return collection[index];
	}

	private static bool HasFullName(dynamic doc)
	{
		try
		{
			// Any failure reading FullName counts as "no path", so such documents are skipped
			// everywhere.
			return !string.IsNullOrEmpty((string)doc.FullName);
		}
		catch
		{
			return false;
		}
	}

	// -------------------------------------------------------------------------
	// Public API
	// -------------------------------------------------------------------------

	/// <summary>
	/// Returns a map of window HWND to full document path for all open documents
	/// in the given Office application.
	/// </summary>
	public static Dictionary<nint, string> GetDocumentWindows(OfficeApp office)
	{
		var map = new Dictionary<nint, string>();
		// Apps without a document noun get an empty map without any COM call.
		if (office.DocNoun == null) return map;

		dynamic? app = GetRunningApp(office);
		if (app is null) return map;

		try
		{
			foreach (var doc in EnumerateDocuments(app, office))
			{
				if (!HasFullName(doc)) continue;

				string path = doc.FullName;

				foreach (var window in EnumerateCollection(doc.Windows))
				{
					// A failing window is logged and skipped, so the other windows and documents
					// are still mapped.
					try
					{
						// The handle property is read under a different name depending on the app
						// key. It is widened to long before being wrapped as a handle.
						long w = office.Key == StringTable.GetText16()
							? (long)window.Hwnd
							: (long)window.HWND;

						// Every window of one document maps to the same path. A handle seen again
						// overwrites the earlier entry.
						map[new IntPtr(w)] = path;
					}
					catch (Exception x)
					{
						Log.Write($"{StringTable.GetText28()}{x.Message}");
					}
				}
			}
		}
		catch (Exception x)
		{
			Log.Write($"{StringTable.GetText29()}{office.Key}{StringTable.GetText13()}{x.Message}");
		}

		return map;
	}

	/// <summary>
	/// Returns the full document path for the window via the COM mapping of the
	/// owning Office application, or the window's tag when no mapping exists.
	/// </summary>
	public static string GetDocumentPath(WindowEntry entry)
	{
		var office = entry.App().Office;
		// The whole window map is rebuilt on each call. The tag is used when the app has no Office
		// binding or the handle is not in the map.
		return office is not null && GetDocumentWindows(office).TryGetValue(entry.Handle(), out var path) ? path : entry.Tag;
	}

	/// <summary>
	/// Activates the open documents that have a file path in the given Office application,
	/// optionally only those with unsaved changes. Returns the number of activated documents.
	/// </summary>
	public static int ActivateDocuments(OfficeApp office, bool unsavedOnly = false)
	{
		dynamic? app = GetRunningApp(office);
		if (app is null) return 0;

		int n = 0;

		try
		{
			foreach (var doc in EnumerateDocuments(app, office))
			{
				if (!HasFullName(doc)) continue;

				// With unsavedOnly set, documents already marked saved are left alone.
				if (unsavedOnly && Convert.ToBoolean(doc.Saved)) continue;

				doc.Activate();
				n++;
			}
		}
		catch (Exception x)
		{
			Log.Write($"{StringTable.GetText32()}{office.Key}{StringTable.GetText13()}{x.Message}");
		}

		return n;
	}

	/// <summary>
	/// Activates the unsaved documents of every running Office app accepted by the filter.
	/// </summary>
	public static void ActivateUnsavedDocuments(Func<OfficeApp, bool> filter)
	{
		foreach (var office in OfficeApp.All)
		{
			if (office.DocNoun == null || !filter(office)) continue;
			// The process check avoids a COM lookup for apps that are not running.
			if (Process.GetProcessesByName(office.ProcessName).Length == 0) continue;

			int count = ActivateDocuments(office, true);
			// Only apps where at least one document was activated are logged.
			if (count > 0)
				Log.Write($"{StringTable.GetText33()}{office.DisplayName}{StringTable.GetText34()}{count}");
		}
	}

	/// <summary>
	/// Saves the open documents of the given application.
	/// </summary>
	public static void SaveAll(OfficeApp office)
	{
		dynamic? app = GetRunningApp(office);
		if (app is null) return;

		try
		{
			string key = office.Key;

			if (key == StringTable.GetText14())
			{
				foreach (dynamic presentation in EnumerateCollection(app.Presentations))
					presentation.Save();
			}
			else if (key == StringTable.GetText15())
			{
				foreach (dynamic workbook in EnumerateCollection(app.Workbooks))
					workbook.Save();
			}
			else if (key == StringTable.GetText16())
			{
				app.Documents.Save();
			}
			else if (key == StringTable.GetText35())
			{
				object instance = app;
				object? result = instance.GetType().InvokeMember(StringTable.GetText38(), BindingFlags.InvokeMethod, null, instance, new object[] { 0 });
				result!.GetType().InvokeMember(StringTable.GetText37(), BindingFlags.InvokeMethod, null, result, null);
			}
		}
		catch (Exception ex)
		{
			Log.Write($"{StringTable.GetText39()}{office.Key}{StringTable.GetText13()}{ex.Message}");
		}
	}

	/// <summary>
	/// Saves the open document at the given path under a new filename in the same directory,
	/// then deletes the original file.
	/// </summary>
	public static string? RenameDocument(WindowEntry entry, string path, string newName)
	{
		string extension = Path.GetExtension(path);
		// The old extension is appended only when newName has none. For example,
		// "C:\a\Report.docx" with "Final" gives "Final.docx", while "Final.txt" is kept as given.
		string fileName = Path.HasExtension(newName) ? newName : newName + extension;
		string target = Path.Combine(Path.GetDirectoryName(path)!, fileName);
		// Refuse when the target is the same file (ignoring case) or already exists, so SaveAs
		// never overwrites another file on disk.
		if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase) || File.Exists(target)) return null;

		var office = entry.App().Office;
		if (office is null) return null;

		dynamic? app = GetRunningApp(office);
		if (app is null) return null;

		try
		{
			foreach (dynamic doc in EnumerateDocuments(app, office))
			{
				if (!HasFullName(doc) || !string.Equals((string)doc.FullName, path, StringComparison.OrdinalIgnoreCase)) continue;

				doc.SaveAs(target);

				// The original is deleted only after the new file is confirmed on disk. If SaveAs
				// produced nothing, the old file stays and the caller gets null.
				if (!File.Exists(target)) return null;

				// Only the first document whose path matches is renamed. The method returns right
				// after it.
				File.Delete(path);
				return target;
			}
		}
		catch (Exception x)
		{
			Log.Write($"{StringTable.GetText42()}{path}{StringTable.GetText13()}{x.Message}");
		}

		return null;
	}
}
