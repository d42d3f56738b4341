using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EPDLPCollect
{
	public class Libs
	{
		/// <summary>
		/// Each "&lt;ver&gt;" becomes [0-9\.]+ and every other segment is escaped, so
		/// "a_&lt;ver&gt;.dll" gives ^a_[0-9\.]+\.dll$; the pattern must match the whole name.
		/// </summary>
		private static Regex buildPattern(string name)
		{
			string[] segs = name.Split(new string[] { "<ver>" }, StringSplitOptions.None);
			return new Regex("^" + string.Join(@"[0-9\.]+", segs.Select(seg => Regex.Escape(seg))) + "$");
		}

		/**
		 * Enumerates all existing files matching <path>
		 * Path templating is supported by adding placeholder <ver>, which would  match any given version specifier that
		 * consists of digits and dots.
		 *
		 * Multiple <ver> placeholders in a single path are supported, but not recommended, because when there are too
		 * many combinations, this function would take a long time to finish; also, C# regex might implode with a
		 * StackOverflow due to backtracking.
		 */
		public static List<string> EnumerateFilesWithPlaceholder(string module)
		{
			var result = new List<string>();
			// Without a placeholder the result holds the path only when that file exists,
			// otherwise it is empty.
			if (!module.Contains("<ver>"))
			{
				if (File.Exists(module))
				{
					result.Add(module);
				}
			}
			else
			{
				int ver_pos = module.IndexOf("<ver>");
				int last_dirsep = module.LastIndexOf(@"\");
				// Only the first "<ver>" decides the branch; any later ones are handled by
				// recursion on the expanded path.
				if (ver_pos < last_dirsep) // placeholder is in a directory component
				{
					// A placeholder in the first component has no parent folder to list, so that
					// pattern is rejected.
					int curr_dirsep = module.Substring(0, ver_pos).LastIndexOf(@"\");
					int next_dirsep_offs = module.IndexOf(@"\", ver_pos);
					if (curr_dirsep < 0)
					{
						throw new ArgumentException("unsupported path pattern `" + module + "`");
					}
					string dir = module.Substring(0, curr_dirsep);
					// Only the single folder component that holds the placeholder is matched, e.g.
					// "<ver>" in "drivers\<ver>\x.dll".
					var pattern = buildPattern(module.Substring(curr_dirsep + 1, next_dirsep_offs - curr_dirsep - 1));
					try
					{
						foreach (var candidate in Directory.EnumerateDirectories(dir))
						{
							string candidate_name = Path.GetFileName(candidate);
							if (pattern.IsMatch(candidate_name))
							{
								// The matched folder name replaces the templated component, and
								// the rest of the template is expanded again.
								string matched_path = module.Substring(0, curr_dirsep + 1)
								                      + candidate_name
								                      + module.Substring(next_dirsep_offs);
								result.AddRange(EnumerateFilesWithPlaceholder(matched_path));
							}
						}
					}
					catch (SystemException e)
					{
						Console.Error.WriteLine(e);
					}
				}
				else // placeholder is in last dir component (no further directory involved)
				{
					string dir = module.Substring(0, last_dirsep);
					var pattern = buildPattern(module.Substring(last_dirsep + 1));
					try
					{
						foreach (var candidate in Directory.EnumerateFiles(dir))
						{
							string candidate_name = Path.GetFileName(candidate);
							if (pattern.IsMatch(candidate_name))
							{
								result.Add(candidate);
							}
						}
					}
					catch (SystemException e)
					{
						Console.Error.WriteLine(e);
					}
				}
			}

			return result;
		}
	}
}
