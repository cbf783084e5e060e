/*
 * Returns the URL given at construction from every Next call.
 */
namespace PhotoDownloader
{
	class SingleUrlSource : IUrlSource
	{
		private readonly string url;

		public SingleUrlSource(string url)
		{
			this.url = url;
		}

		#region IUrlSource Members

		public string Next()
		{
			return url;
		}

		#endregion
	}
}
