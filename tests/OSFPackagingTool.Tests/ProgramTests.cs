using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace OSFPackagingTool.Tests
{
	public class ProgramTests
	{
		readonly string folder = Directory.CreateTempSubdirectory ().FullName;
		string Input => Path.Combine (folder, "in");
		string Package => Path.Combine (folder, "out", "demo.osf");

		public ProgramTests ()
		{
			Directory.CreateDirectory (Path.Combine (Input, "img"));
			foreach (var (file, text) in new[] { ("manifest.json", "{ \"default\": [\"readme.txt\", \"img/logo.png\"], \"secret\": [\"keys.txt\"] }"), ("readme.txt", "hello"), ("img/logo.png", "\u0089PNG"), ("keys.txt", "key") })
				File.WriteAllText (Path.Combine (Input, file), text);
		}

		static string Run (params string[] args)
		{
			var output = new StringWriter ();
			Console.SetOut (output);
			Console.SetError (output);
			Assembly.Load ("OSFPackagingTool").GetType ("OSFPackagingTool.Program").GetMethod ("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke (null, [ args ]);
			return output.ToString ();
		}

		string Pack (params string[] options)
		{
			return Run ([ "-p", "-o", Path.Combine (folder, "out"), "-n", "demo", .. options, Input ]);
		}

		string Unpack (params string[] options)
		{
			return Run ([ "-u", "-o", Path.Combine (folder, "unpacked"), .. options, Package ]);
		}

		void AssertUnpacked (string file)
		{
			Assert.Equal (File.ReadAllBytes (Path.Combine (Input, file)), File.ReadAllBytes (Path.Combine (folder, "unpacked", file)));
		}

		[Fact]
		public void PackThenUnpackRestoresEveryFile ()
		{
			Assert.Contains ("Success.", Pack ());
			Assert.Contains ("Success.", Unpack ());
			foreach (var file in new[] { "manifest.json", "readme.txt", "img/logo.png", "keys.txt" })
				AssertUnpacked (file);
		}

		[Fact]
		public void ExistingOutputNeedsReplace ()
		{
			Pack ();
			Assert.Contains ("Package exists already", Pack ());
			Assert.Contains ("Success.", Pack ("-r"));
			Unpack ();
			Assert.Contains ("File exists already", Unpack ());
			Assert.Contains ("Success.", Unpack ("-r"));
		}

		[Fact]
		public void ExtraFileWarnsOrFailsWithFailExtra ()
		{
			File.WriteAllText (Path.Combine (Input, "stray.txt"), "");
			Assert.DoesNotContain ("Success.", Pack ("-x"));
			Assert.False (File.Exists (Package));
			Assert.Contains ("Warning: (stray.txt)", Pack ());
		}

		[Fact]
		public void ValidateFailsOnMissingListedFile ()
		{
			Pack ();
			Assert.Contains ("Success.", Run ("-v", Package));
			using (var zip = ZipFile.Open (Package, ZipArchiveMode.Update))
				zip.GetEntry ("keys.txt").Delete ();
			Assert.Contains ("Error: (keys.txt) Listed file is missing", Run ("-v", Package));
		}

		[Fact]
		public void ArgumentErrors ()
		{
			Assert.Contains ("You must specify at least one target", Run ("-p"));
			Assert.Contains ("You must specify an action option", Run (Input));
		}
	}
}
