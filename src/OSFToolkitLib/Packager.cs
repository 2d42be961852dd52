/*
 * Builds, checks and extracts .osf packages: zip archives holding a manifest.json that maps
 * asset-group names to lists of files. DoAction clears the error and warning lists, runs Pack or
 * Validate, and turns any thrown exception into an error against the target path, so callers read
 * the outcome from Errors and Warnings. Both paths compare the manifest with what actually exists,
 * encrypt or decrypt a group's files as CMS envelopes when a certificate is configured for it, and
 * sign or verify a detached digest of all entries. SetOptions must be called first, since most
 * steps read settings from the shared options dictionary.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace OSFToolkitLib
{
	public class Packager
	{
		/// <summary>
		/// Each entry's Source holds the file or package path it concerns.
		/// </summary>
		public List<Exception> Errors = new ();
		public List<Exception> Warnings = new ();
		Dictionary<string, object> options;

		public void SetOptions (Dictionary<string, object> options)
		{
			this.options = options;
		}

		public bool DoAction (string action, Dictionary<string, object> actionOptions)
		{
			Errors.Clear ();
			Warnings.Clear ();
			// PackageFile wins when present; PackagePath is read by indexer outside the try block,
			// so options with neither key throw to the caller instead of being reported.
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
				Report (target, e.Message);
			}
			// Warnings alone never make the action fail.
			return Errors.Count == 0;
		}

		void Pack (string folder, string guid)
		{
			var manifestBytes = File.ReadAllBytes (Path.Combine (folder, "manifest.json"));
			var manifest = JsonSerializer.Deserialize<Dictionary<string, string[]>> (manifestBytes);
			// Lazy sequence, re-enumerated by each loop below; manifest.json counts as listed so
			// it is never flagged as extra.
			var listed = manifest.Values.SelectMany (files => files).Append ("manifest.json");
			foreach (var file in Directory.GetFiles (folder, "*", SearchOption.AllDirectories).Select (file => Path.GetRelativePath (folder, file)).Except (listed))
				Extra (file);
			foreach (var file in listed.Where (file => !File.Exists (Path.Combine (folder, file))))
				Report (file, "Listed file is missing");
			// Returning here means no package file is created when a listed file is missing or an
			// extra file was reported as an error.
			if (Errors.Count > 0)
				return;
			// An empty guid gets a fresh random one as the file name; Update mode lets DigestCms
			// read back the entries just written.
			using var zip = new ZipArchive (Create (Path.Combine ((string)options["OutputFolder"], (guid == "" ? Guid.NewGuid ().ToString () : guid) + ".osf")), ZipArchiveMode.Update);
			Write (zip, "manifest.json", manifestBytes);
			foreach (var group in manifest)
				foreach (var file in group.Value)
					Write (zip, file, File.ReadAllBytes (Path.Combine (folder, file)), Certificate (group.Key));
			if ((bool)options["Sign"])
			{
				// The digest covers every entry written so far, so signature.p7s has to be added
				// last.
				var signed = DigestCms (zip);
				signed.ComputeSignature (new CmsSigner (X509CertificateLoader.LoadPkcs12FromFile ((string)options["SigningCertificate"], (string)options["SigningPassword"])));
				Write (zip, "signature.p7s", signed.Encode ());
			}
		}

		void Validate (string packageFile, bool unpack)
		{
			using var zip = ZipFile.OpenRead (packageFile);
			var manifestEntry = zip.GetEntry ("manifest.json") ?? throw new Exception ("Package has no manifest");
			var manifest = JsonSerializer.Deserialize<Dictionary<string, string[]>> (Read (manifestEntry));
			// A listed file matches its plain entry or its encrypted name.p7m form; the manifest
			// is prepended with a null group key so it is counted as present and extracted without
			// decryption.
			var files = manifest.SelectMany (group => group.Value.Select (file => (group.Key, file, entry: zip.GetEntry (file) ?? zip.GetEntry (file + ".p7m")))).Prepend ((null, "manifest.json", manifestEntry));
			foreach (var item in files.Where (item => item.entry == null))
				Report (item.file, "Listed file is missing");
			// Entries matched by nothing above, other than signature.p7s, are extra; a missing
			// file's null name matches no entry.
			foreach (var name in zip.Entries.Select (entry => entry.FullName).Except (files.Select (item => item.entry?.FullName).Append ("signature.p7s")))
				Extra (name);
			var signature = zip.GetEntry ("signature.p7s");
			if (signature != null)
			{
				var signed = DigestCms (zip);
				signed.Decode (Read (signature));
				// Passing true verifies only the signature against the recomputed digest, not the
				// certificate chain, so self-signed certificates pass; a mismatch throws and
				// DoAction reports it.
				signed.CheckSignature (true);
			}
			if (!unpack || Errors.Count > 0)
				return;
			foreach (var item in files)
			{
				var bytes = Read (item.entry);
				// A differing name means the .p7m entry was found, so the bytes are a CMS
				// envelope.
				if (item.entry.FullName != item.file)
				{
					var cms = new EnvelopedCms ();
					cms.Decode (bytes);
					cms.Decrypt (new X509Certificate2Collection (Certificate (item.Key) ?? throw new Exception ("No certificate given for encrypted asset-group '" + item.Key + "'")));
					bytes = cms.ContentInfo.Content;
				}
				// Rejects absolute names and any '..' segment, such as '../x/readme.txt'; files
				// earlier in the loop are already written when this throws.
				if (Path.IsPathRooted (item.file) || item.file.Split ('/', '\\').Contains (".."))
					throw new Exception (item.file + " is outside the output folder");
				using var stream = Create (Path.Combine ((string)options["OutputFolder"], item.file));
				stream.Write (bytes);
			}
		}

		FileStream Create (string path)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			// Without ReplaceIfExists, CreateNew throws when the file exists, and DoAction reports
			// that as an error.
			return new FileStream (path, (bool)options["ReplaceIfExists"] ? FileMode.Create : FileMode.CreateNew);
		}

		X509Certificate2 Certificate (string group)
		{
			// Returns null for a group absent from EncryptCertificates, which makes Write store it
			// unencrypted; a missing password entry passes null to the loader.
			return ((Dictionary<string, string>)options["EncryptCertificates"]).TryGetValue (group, out var path) ? X509CertificateLoader.LoadPkcs12FromFile (path, ((Dictionary<string, string>)options["EncryptPasswords"]).GetValueOrDefault (group)) : null;
		}

		void Extra (string file)
		{
			// Extra files are warnings unless FailOnExtraFiles is set.
			Report (file, "File is not listed in the manifest", !(bool)options["FailOnExtraFiles"]);
		}

		void Report (string source, string message, bool warning = false)
		{
			(warning ? Warnings : Errors).Add (new Exception (message) { Source = source });
		}

		static SignedCms DigestCms (ZipArchive zip)
		{
			// One line per entry, excluding signature.p7s: its name, a space, the uppercase hex
			// SHA-256 of its stored (possibly encrypted) bytes, and a newline, in archive order;
			// true makes the content detached, so Validate rebuilds it from the archive.
			return new SignedCms (new ContentInfo (Encoding.UTF8.GetBytes (string.Concat (zip.Entries.Where (entry => entry.FullName != "signature.p7s").Select (entry => entry.FullName + " " + Convert.ToHexString (SHA256.HashData (Read (entry))) + "\n")))), true);
		}

		static void Write (ZipArchive zip, string name, byte[] bytes, X509Certificate2 certificate = null)
		{
			if (certificate != null)
			{
				var cms = new EnvelopedCms (new ContentInfo (bytes));
				cms.Encrypt (new CmsRecipient (certificate));
				(name, bytes) = (name + ".p7m", cms.Encode ());
			}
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
