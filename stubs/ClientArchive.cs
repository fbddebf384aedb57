// Stand-in for the archive service's client, which can't be had: it stores the data as a file in the folder that
// the setting ArchiveFolder names, under the name it is given, which is also the identifier to fetch it by.
using System.Configuration;
using System.IO;

namespace NextWay.Archive.Client
{
	public class ClientArchive
	{
		public string StoreNIEData(string name, string data)
		{
			File.WriteAllText(Path.Combine(ConfigurationManager.AppSettings["ArchiveFolder"], name), data);
			return name;
		}
	}
}
