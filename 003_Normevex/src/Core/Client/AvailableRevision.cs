/*
 * Finds installed upgrade images under the common application data folder and picks the file with
 * the highest version for each part number. GetAvailableUpgrades chooses a file pattern by upgrade
 * type, lists the matching files and hands them to GetVersionedPaths. GetVersionedPaths splits
 * each file name on underscores and dots, parses the major, minor and build numbers, and keeps the
 * newest entry per part number. GetAvailable looks up one part number in that result and rescans
 * the folder on every call.
 */
namespace Normevex.Core.Client
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using Normevex.Core.CommunicationDevice;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;


	public class AvailableRevision : IAvailableRevision
	{
		/// <summary>
		/// Indexes into the segments produced by splitting a file name on '_' and '.', with the
		/// part number first.
		/// </summary>
		public const int PartNumberSection = 0;
		public const int MajorRevisionSection = 1;
		public const int MinorRevisionSection = 2;
		public const int BuildNumberSection = 3;
		public const int UpgradeTypeSection = 4;

		public const string FirmwareDirectory = @"Setpoint\Firmware";
		public const string FirmwareExtension = ".bin";

		/// <summary>
		/// Opens the file for reading; the caller owns the returned stream and must dispose it.
		/// </summary>
		public Stream GetFile(string path)
		{
			return File.OpenRead(path);
		}

		// try to get the version and path of the latest revision file for a specified part number, otherwise null
		public Tuple<string, string> GetAvailable(UpgradeTypes type, string partNumber)
		{
			this.GetAvailableUpgrades(type).TryGetValue(partNumber, out var first);
			return first;
		}

		public Dictionary<string, Tuple<string, string>> GetAvailableUpgrades(UpgradeTypes upgradeType)
		{
			// Types not matched below keep "*", so every file in the folder is passed on and
			// filtering is left to GetVersionedPaths.
			var pattern = "*";
			if (upgradeType == UpgradeTypes.Metadata)
			{
				pattern = "*Metadata.bin";
			}
			else if (upgradeType == UpgradeTypes.Personality)
			{
				pattern = "*Personality.bin";
			}
			else if (upgradeType == UpgradeTypes.BootLoader)
			{
				pattern = "*Boot.bin";
			}

			// Directory.GetFiles throws if this folder does not exist.
			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FirmwareDirectory);
			var firmwareFiles = Directory.GetFiles(folder, pattern);

			return GetVersionedPaths(upgradeType, firmwareFiles);
		}

		/// <summary>
		///     Get Part Number, Latest Version, and Latest Revision from installed Revison files
		/// </summary>
		/// <param name="upgradeType"></param>
		/// <param name="files"></param>
		/// <returns>Dictionary of part number and latest version and path</returns>
		public static Dictionary<string, Tuple<string, string>> GetVersionedPaths(UpgradeTypes upgradeType, IList<string> files)
		{
			var versionedPaths = new Dictionary<string, Tuple<string, string, int, int, int>>();
			

			// Gather part number, sort by Version for each part number


			/* 
			 * We expect the files to have naming conventions as such 
			 * PH03FF.00.06A8_DPcTrFt_W01Bsc.bin
			 * PH03FF.00.06A8_DPcTrFt_Personality.bin
			 * PH03FF.02_Metadata.bin
			 */
			foreach (var file in files)
			{
				// Only the text after the last backslash is used, every ".bin" in it is removed,
				// and the rest is split on both '_' and '.'.
				var parts = file.Substring(file.LastIndexOf('\\') + 1).Replace(FirmwareExtension, "").Split('_', '.');

				int major = 0, minor = 0, build = 0;
				// Three segments for Firmware, or four whose last segment equals the type name,
				// carry only major and minor, so build stays 0.
				if ((parts.Length == 3 && upgradeType == UpgradeTypes.Firmware) || (parts.Length == 4 && upgradeType.Name() == parts[3]))
				{
					// PH03FF.02_Metadata.bin
					// BB.RR[.BB]
					try
					{
						// A segment that is not an integer is logged, and the numbers not yet
						// parsed stay 0, while the version string below still uses the raw text.
						major = Convert.ToInt32(parts[MajorRevisionSection]);
						minor = Convert.ToInt32(parts[MinorRevisionSection]);
					}
					catch (Exception e)
					{
						e.Log("Cannot get major, minor versions from: " + file);
					}

					// Minor is padded to two digits and the build is fixed at four zeros, so major
					// "1" and minor "2" give "1.02.0000".
					var partized = new Tuple<string, string, int, int, int>(parts[MajorRevisionSection] + "." + parts[MinorRevisionSection].PadLeft(2, '0') + ".0000", file, major, minor, build);
					Tuple<string, string, int, int, int> existing = Tuple.Create("", "", 0, 0, 0);
					if (versionedPaths.TryGetValue(parts[PartNumberSection], out existing))
					{
						// An entry is replaced only by a strictly higher major, then minor, then
						// build, so on a tie the file listed first stays.
						if (existing.Item3 < major || (existing.Item3 == major && existing.Item4 < minor) || (existing.Item3 == major && existing.Item4 == minor && existing.Item5 < build))
						{
							versionedPaths[parts[PartNumberSection]] = partized;
						}
					}
					else
					{
						versionedPaths[parts[PartNumberSection]] = partized;
					}
				}
				else if ((parts.Length == 4 && upgradeType == UpgradeTypes.Firmware && !Enum.GetNames(typeof(UpgradeTypes)).Any(name => name == parts[3])) || (parts.Length == 5 && upgradeType.Name() == parts[UpgradeTypeSection]))
				{
					// PH03FF.00.06A8_DPcTrFt_W01Bsc.bin
					// PH03FF.00.06A8_DPcTrFt_Personality.bin
					// BB.RR.BB[.BB]
					try
					{
						// Here Firmware accepts four segments whose last is not an UpgradeTypes
						// name, and other types need five segments ending in the type name.
						major = Convert.ToInt32(parts[MajorRevisionSection]);
						minor = Convert.ToInt32(parts[MinorRevisionSection]);
						build = Convert.ToInt32(parts[BuildNumberSection]);
					}
					catch (Exception e)
					{
						e.Log("Cannot get major, minor, build versions from: " + file);
					}

					// Major "2", minor "3" and build "45" give "2.03.0045".
					var partized = new Tuple<string, string, int, int, int>(parts[MajorRevisionSection] + "." + parts[MinorRevisionSection].PadLeft(2, '0') + "." + parts[BuildNumberSection].PadLeft(4, '0'), file, major, minor, build);
					Tuple<string, string, int, int, int> existing = Tuple.Create("", "", 0, 0, 0);
					if (versionedPaths.TryGetValue(parts[PartNumberSection], out existing))
					{
						if (existing.Item3 < major || (existing.Item3 == major && existing.Item4 < minor) || (existing.Item3 == major && existing.Item4 == minor && existing.Item5 < build))
						{
							versionedPaths[parts[PartNumberSection]] = partized;
						}
					}
					else
					{
						versionedPaths[parts[PartNumberSection]] = partized;
					}
				}
			}

			// Drop the numeric version parts so result is Version, Path
			var dictionary = new Dictionary<string, Tuple<string, string>>();
			foreach (var item in versionedPaths)
			{
				dictionary[item.Key] = Tuple.Create(item.Value.Item1, item.Value.Item2);
			}

			return dictionary;
		}

	}
}
