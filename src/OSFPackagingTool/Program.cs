/*
 * Runs a command-line front end that parses options with Mono.Options and checks that an action
 * and at least one target were given. It then hands one shared option dictionary to a single
 * Packager and runs the chosen action on each target in turn. Per-target options carry the
 * optional name and pass the path under a key that depends on the action. After each call, the
 * packager's errors and warnings are printed, and a failed target sets exit code 1 while later
 * targets still run.
 */
using System;
using System.Collections.Generic;
using Mono.Options;
using OSFToolkitLib;
using System.Linq;
using System.Diagnostics;

namespace OSFPackagingTool
{
	class Program
	{
		/// <summary>
		/// Prints the usage text, followed by the option descriptions that the OptionSet builds
		/// from its own entries.
		/// </summary>
		static void ShowHelp(OptionSet p)
		{
			Console.WriteLine ();
			Console.WriteLine ("Usage: OSFPackagingTool [OPTIONS]+ target [target2 [target3] ...]");
			Console.WriteLine ();
			Console.WriteLine ("Can pack or unpack OSF packages. Each target is a path to a file or folder to be processed by the specified action (pack, unpack or validate)");
			Console.WriteLine ();
			Console.WriteLine ("Options:");
			p.WriteOptionDescriptions (Console.Out);
		}

		static void Main (string[] args)
		{
			bool help = false;
			string action = string.Empty;
			string signCert = string.Empty;
			string signPass = string.Empty;
			bool replaceIfExists = false;
			bool failOnExtra = false;
			string outputFolder = ".";
			List<string> filenames = new List<string> ();
			// Maps an asset-group name to a certificate path; a repeated group name makes Add
			// throw.
			Dictionary<string, string> encryptCerts = new Dictionary<string, string> ();
			Dictionary<string, string> encryptPasswords = new Dictionary<string, string> ();

			var p = new OptionSet () {
				{ "p|pack", "Pack a directory into a package", v => action = "pack" },
				{ "u|unpack", "Unpacks a package to the output folder", v => action = "unpack" },
				{ "v|validate", "Validates the package.", v => action = "validate" },
				{ "o|output=", "A {FOLDER} in which to output the result, defaults to current directory.", (string v) => outputFolder = v },
				{ "e|encrypt=", "Specifies an asset-group and a path to the certificate with which to encrypt it, usage '-e default=mycert.p12'. This option can be used multiple times.", (string m, string v) => 
					{
						// For '-e default=mycert.p12', m is 'default' and v is 'mycert.p12'; a
						// missing group is raised as an OptionException so it is reported like
						// other usage errors.
						if (m == null)
							throw new OptionException("Missing asset-group name for --encrypt option", "-e");
						encryptCerts.Add(m, v);
					} 
				},
				{ "ep|encryptpassword=", "The password to use with the encryption certificate, this option can be used multiple times also. Usage '-ep default=mypa55w0rd'.", (m, v) => { encryptPasswords.Add(m, v); } }, 
				{ "s|sign=", "Indicates a certificate with which to sign the package. Only used when `pack` option is enabled.", v => signCert = v },
				{ "sp|signpassword=", "The password to use with the signing certificate.", (string v) => signPass = v },
				{ "n|name=", "Sets the filename of the output package when used with the `pack` option. If not specified then a random ID is assigned. If more than one target is given, then multiple name options can be given in the same order.", v => filenames.Add(v) },
				{ "r|replace", "If specified, output will replace any existing files at the output path", v => replaceIfExists = true },
				{ "x|failextra", "If specified, action will fail if the package contains files not listed in the manifest", v => failOnExtra = true },
				{ "h|?|help", "Displays this message", v => help = v != null }
			};

			// Holds every argument not consumed by an option; these are the targets.
			List<string> extra;
			try
			{
				extra = p.Parse (args);
				// Validation is skipped when help is requested, so '-h' alone works without a
				// target or action.
				if (!help)
				{
					if (extra.Count <= 0)
					{
						throw new OptionException ("You must specify at least one target", "target");
					}
					if (string.IsNullOrEmpty (action))
					{
						throw new OptionException ("You must specify an action option, e.g. `-p`, `-u` or `-v`", "action");
					}
				}
			}
			catch (OptionException e)
			{
				Console.WriteLine ();
				Console.Write ("OSFPackagingTool: ");
				Console.WriteLine (e.Message);
				Console.WriteLine ("Try `OSFPackagingTool --help` for more information");
				return;
			}

			if (help)
			{
				ShowHelp (p);
				return;
			}
		
			// These settings are shared by every target; Sign is derived from whether a signing
			// certificate was given, so '-s cert.p12' makes it true.
			var options = new Dictionary<string, object> () 
			{
				{ "OutputFolder", outputFolder },
				{ "Sign", !string.IsNullOrEmpty(signCert) },
				{ "SigningCertificate", signCert },
				{ "SigningPassword", signPass },
				{ "EncryptCertificates", encryptCerts },
				{ "EncryptPasswords", encryptPasswords },
				{ "ReplaceIfExists", replaceIfExists },
				{ "FailOnExtraFiles", failOnExtra }
			};

			var packer = new Packager ();
			packer.SetOptions (options);

			// The action can only be set by the three action flags and was checked as non-empty,
			// so the switch always matches; the text is used only for console output.
			var actionText = "Packing";
			switch (action)
			{
				case "pack":
					actionText = "Packing";
					break;
				case "unpack":
					actionText = "Unpacking";
					break;
				case "validate":
					actionText = "Validating";
					break;
			}

			Console.WriteLine ("Processing...");
			for (int i = 0; i < extra.Count; i++)
			{
				var filename = extra[i];
				var name = string.Empty;
				// Names pair with targets by position: with three targets and one '-n', the first
				// target gets that name and the other two pass an empty PackageGuid.
				if (filenames.Count > i)
				{
					name = filenames[i];
				}
				Console.WriteLine (actionText + " target '" + filename + "'");
				var actionOptions = new Dictionary<string, object> () { { "PackageGuid", name } };
				// Unpack and validate treat the target as a package file, while pack treats it as
				// the path to pack.
				if (action == "unpack" || action == "validate")
				{
					actionOptions.Add ("PackageFile", filename);
				}
				else if (action == "pack")
				{
					actionOptions.Add ("PackagePath", filename);
				}
				var success = packer.DoAction (action, actionOptions);
				// Errors and warnings are read from the same packer after each DoAction and
				// printed per target.
				foreach (var error in packer.Errors)
				{
					var message = "(" + error.Source + ") " + error.Message;
					message = "Error: " + message;
					Console.Error.WriteLine(message);
					Debug.WriteLine (message);
				}
				foreach (var warning in packer.Warnings)
				{
					var message = "(" + warning.Source + ") " + warning.Message;
					message = "Warning: " + message;
					Console.WriteLine (message);
					Debug.WriteLine (message);
				}
				// A failure sets the exit code to 1 but does not stop the loop, and a later
				// success does not reset the exit code.
				if (success)
				{
					Console.WriteLine ("Success.");
				}
				else
					Environment.ExitCode = 1;
			}
		}
	}
}
