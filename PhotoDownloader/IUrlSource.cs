/*
 * Supplies feed addresses; each Next call returns a URL string.
 */
namespace PhotoDownloader
{
	interface IUrlSource
	{
		string Next();
	}
}
