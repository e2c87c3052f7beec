/*
 * Decides whether a path or any of its ancestors is in the set returned by the blacklisted-paths
 * provider, and rejects null or blank input with an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.Workdocs.Drive.Backup.BlacklistedPath;
using IxbeRex;

namespace Amazon.Workdocs.Drive.Backup.Validator
{
	public class BlacklistedPathValidator : IBlacklistedPathValidator
	{
		private readonly IBlacklistedPathsProvider blacklistedPathsProvider;

		public BlacklistedPathValidator(IBlacklistedPathsProvider blacklistedPathsProvider)
		{
			this.blacklistedPathsProvider = blacklistedPathsProvider;
		}

		public bool IsPathBlacklisted(string path)
		{
			if (String.IsNullOrWhiteSpace(path))
				throw new ArgumentException("path is null");

			ISet<string> blacklistedPaths = this.blacklistedPathsProvider.GetBlacklistedPaths();

			// Walks up toward the root. At each level a trailing root marker is trimmed, the exact
			// string is looked up, then the parent is taken. The walk ends when
			// Path.GetDirectoryName returns null at a root, or when only the marker itself is
			// left.
			while (!String.IsNullOrWhiteSpace(path) && !Constants.ROOT_RELATIVE_PATH.Equals(path))
			{
				if (path.EndsWith(Constants.ROOT_RELATIVE_PATH))
					path = path.Substring(0, path.Length - 1);

				if (blacklistedPaths.Contains(path))
					return true;

				path = Path.GetDirectoryName(path);
			}
			return false;
		}

	}
}
