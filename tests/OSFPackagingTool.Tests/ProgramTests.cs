/*
 * Runs the packaging tool's entry point in-process against a temporary input folder holding a
 * two-group manifest and its files, then checks the console text, exit code and files written.
 * Each test gets its own input and output folders, creates demo.osf through Pack and reads it
 * through Unpack or a validate run.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace OSFPackagingTool.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// Field initializers run per test instance, so no test sees another's files.
		/// </summary>
		readonly string input = Directory.CreateTempSubdirectory ().FullName, output = Directory.CreateTempSubdirectory ().FullName;
		string Package => Path.Combine (output, "demo.osf");
		/// <summary>
		/// readme.txt and img/logo.png sit in group 'default', keys.txt in group 'secret', the
		/// group the encryption test targets.
		/// </summary>
		static (string, string)[] files = [ ("manifest.json", "{\"default\": [\"readme.txt\", \"img/logo.png\"], \"secret\": [\"keys.txt\"]}"), ("readme.txt", "hello"), ("img/logo.png", "logo"), ("keys.txt", "key") ];

		public ProgramTests ()
		{
			Directory.CreateDirectory (Path.Combine (input, "img"));
			foreach (var (file, text) in files)
				File.WriteAllText (Path.Combine (input, file), text);
		}

		/// <summary>
		/// Standard output and error go to one writer, so assertions can match any message.
		/// </summary>
		static string Run (params string[] args)
		{
			var writer = new StringWriter ();
			Console.SetOut (writer);
			Console.SetError (writer);
			Assembly.Load ("OSFPackagingTool").EntryPoint.Invoke (null, [ args ]);
			return writer.ToString ();
		}

		string Pack (params string[] options)
		{
			return Run ([ "-p", "-o", output, "-n", "demo", .. options, input ]);
		}

		string Unpack (params string[] options)
		{
			return Run ([ "-u", "-o", output, .. options, Package ]);
		}

		[Fact]
		public void PackThenUnpackRestoresEveryFile ()
		{
			Pack ();
			Assert.Contains ("Success.", Unpack ());
			foreach (var (file, text) in files)
				Assert.Equal (text, File.ReadAllText (Path.Combine (output, file)));
			// The listed path climbs out of the input folder and back in, so packing finds the
			// file but unpacking's '..' check rejects it; -r is passed because demo.osf and the
			// unpacked files already exist.
			File.WriteAllText (Path.Combine (input, "manifest.json"), $$"""{"a": ["../{{Path.GetFileName (input)}}/readme.txt"]}""");
			Pack ("-r");
			Assert.DoesNotContain ("Success.", Unpack ("-r"));
		}

		[Fact]
		public void FailExtraAndReplaceRules ()
		{
			File.WriteAllText (Path.Combine (input, "stray.txt"), "");
			// With -x the stray file fails packing and no package is left behind.
			Assert.DoesNotContain ("Success.", Pack ("-x"));
			Assert.False (File.Exists (Package));
			Assert.Contains ("Warning: (stray.txt)", Pack ());
			// Without -r, a second pack runs into the existing demo.osf.
			Assert.Contains ("already exists", Pack ());
			Assert.Contains ("Success.", Pack ("-r"));
		}

		[Fact]
		public void ValidateFailsOnMissingListedFile ()
		{
			Pack ();
			Assert.Contains ("Success.", Run ("-v", Package));
			using (var zip = ZipFile.Open (Package, ZipArchiveMode.Update))
				zip.GetEntry ("keys.txt").Delete ();
			Assert.Contains ("(keys.txt) Listed file is missing", Run ("-v", Package));
			Assert.Equal (1, Environment.ExitCode);
		}

		[Fact]
		public void ArgumentErrors ()
		{
			Assert.Contains ("at least one target", Run ("-p"));
			Assert.Contains ("an action option", Run (input));
		}

		[Fact]
		public void SignedAndEncryptedPackage ()
		{
			var certificate = Path.Combine (output, "cert.p12");
			// One self-signed certificate, valid for a day, both signs the package and encrypts
			// group 'secret'.
			File.WriteAllBytes (certificate, new CertificateRequest ("CN=test", RSA.Create (), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned (DateTimeOffset.Now, DateTimeOffset.Now.AddDays (1)).Export (X509ContentType.Pkcs12, "pass"));
			string[] encrypt = [ "-e", "secret=" + certificate, "-ep", "secret=pass" ];
			Pack ([ "-s", certificate, "-sp", "pass", .. encrypt ]);
			// Without the encryption options keys.txt cannot be decrypted; manifest.json,
			// readme.txt and img/logo.png are already written by then, hence -r on the retry.
			Assert.Contains ("asset-group 'secret'", Unpack ());
			Assert.Contains ("Success.", Unpack ([ "-r", .. encrypt ]));
			Assert.Equal ("key", File.ReadAllText (Path.Combine (output, "keys.txt")));
			using (var zip = ZipFile.Open (Package, ZipArchiveMode.Update))
			using (var stream = zip.GetEntry ("readme.txt").Open ())
				stream.WriteByte (0);
			Assert.Contains ("Error:", Run ("-v", Package));
		}
	}
}
