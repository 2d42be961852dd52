using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace OSFToolkitLib
{
	public class Packager
	{
		public List<Exception> Errors = new List<Exception> ();
		public List<Exception> Warnings = new List<Exception> ();
		Dictionary<string, object> options;

		public void SetOptions (Dictionary<string, object> options)
		{
			this.options = options;
		}

		public bool DoAction (string action, Dictionary<string, object> actionOptions)
		{
			Errors.Clear ();
			Warnings.Clear ();
			var target = (string)(actionOptions.GetValueOrDefault ("PackageFile") ?? actionOptions["PackagePath"]);
			try
			{
				if (action == "pack")
					Pack (target, (string)actionOptions["PackageGuid"]);
				else
					Validate (target, action == "unpack");
			}
			catch (Exception e)
			{
				Report (Errors, target, e.Message);
			}
			return Errors.Count == 0;
		}

		void Pack (string folder, string guid)
		{
			var manifestBytes = File.ReadAllBytes (Path.Combine (folder, "manifest.json"));
			var manifest = JsonSerializer.Deserialize<Dictionary<string, string[]>> (manifestBytes);
			var listed = manifest.Values.SelectMany (files => files).Append ("manifest.json");
			foreach (var file in Directory.GetFiles (folder, "*", SearchOption.AllDirectories).Select (file => Path.GetRelativePath (folder, file).Replace ('\\', '/')).Except (listed))
				Extra (file);
			foreach (var file in listed.Where (file => !File.Exists (Path.Combine (folder, file))))
				Report (Errors, file, "Listed file is missing");
			var outputFolder = (string)options["OutputFolder"];
			var packageFile = Path.Combine (outputFolder, (guid == "" ? Guid.NewGuid ().ToString () : guid) + ".osf");
			if (File.Exists (packageFile) && !(bool)options["ReplaceIfExists"])
				Report (Errors, packageFile, "Package exists already");
			if (Errors.Count > 0)
				return;
			var stream = new MemoryStream ();
			using (var zip = new ZipArchive (stream, ZipArchiveMode.Update, true))
			{
				Write (zip, "manifest.json", manifestBytes);
				foreach (var group in manifest)
					foreach (var file in group.Value)
						Write (zip, file, File.ReadAllBytes (Path.Combine (folder, file)));
			}
			Directory.CreateDirectory (outputFolder);
			File.WriteAllBytes (packageFile, stream.ToArray ());
		}

		void Validate (string packageFile, bool unpack)
		{
			using var zip = ZipFile.OpenRead (packageFile);
			var manifestEntry = zip.GetEntry ("manifest.json") ?? throw new Exception ("Package has no manifest");
			var manifest = JsonSerializer.Deserialize<Dictionary<string, string[]>> (Read (manifestEntry));
			var files = manifest.SelectMany (group => group.Value.Select (file => (group.Key, file, entry: zip.GetEntry (file)))).Prepend ((null, "manifest.json", manifestEntry)).ToList ();
			foreach (var item in files.Where (item => item.entry == null))
				Report (Errors, item.file, "Listed file is missing");
			foreach (var name in zip.Entries.Select (entry => entry.FullName).Except (files.Select (item => item.entry?.FullName)))
				Extra (name);
			if (!unpack || Errors.Count > 0)
				return;
			foreach (var item in files)
			{
				var path = Path.Combine ((string)options["OutputFolder"], item.file);
				if (File.Exists (path) && !(bool)options["ReplaceIfExists"])
				{
					Report (Errors, path, "File exists already");
					continue;
				}
				Directory.CreateDirectory (Path.GetDirectoryName (Path.GetFullPath (path)));
				File.WriteAllBytes (path, Read (item.entry));
			}
		}

		void Extra (string file)
		{
			Report ((bool)options["FailOnExtraFiles"] ? Errors : Warnings, file, "File is not listed in the manifest");
		}

		static void Report (List<Exception> list, string source, string message)
		{
			list.Add (new Exception (message) { Source = source });
		}

		static void Write (ZipArchive zip, string name, byte[] bytes)
		{
			using var stream = zip.CreateEntry (name).Open ();
			stream.Write (bytes);
		}

		static byte[] Read (ZipArchiveEntry entry)
		{
			using var input = entry.Open ();
			var stream = new MemoryStream ();
			input.CopyTo (stream);
			return stream.ToArray ();
		}
	}
}
