using System;

namespace Sage.Configuration {
	public class PathRegistrar {
		// A file: URL gives its local path; any other text is already a path.
		public static string ResolveUrl (string url)
		{
			if (url.StartsWith ("file:", StringComparison.OrdinalIgnoreCase)) {
				return new Uri (url).LocalPath;
			}
			return url;
		}
	}
}
