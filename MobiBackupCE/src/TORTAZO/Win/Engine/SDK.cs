using System.IO;
using System.Windows.Forms;
using System.Text;
using TORTAZO.IO;

namespace TORTAZO.Win.Engine
{
	/// <summary>
	/// The TORTAZO.Win.Engine SDK presents a basic method for reading archive files. 
    /// The same can be done with the methods in ARCHIVE_HEADER()
	/// </summary>
	public class SDK
	{

		/// <summary>
		/// Returns the header of an archiv file
		/// </summary>
		/// <param name="filename"></param>
		public static ARCHIVE_HEADER GetHeaderFromTORTAZO(string filename)
		{

            ARCHIVE_HEADER header = new ARCHIVE_HEADER(string.Empty, 0, string.Empty);
            using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fs, System.Text.Encoding.Default))
            {
                header.ReadFromStream(reader);
                reader.Close();
                fs.Close();
                fs.Dispose();
            }
            return header;
		}

	}
}
