/*
 * Pairs a directory name with a file name, both set by the constructor and changeable later
 * through the properties.
 */
#region Using Directives


#endregion Using Directives

namespace TORTAZO.Elements
{
    public class ManualProgresSet
    {
        private string _DirName;
        /// <summary>
        /// Tool tip text for directory names to Sync.
        /// </summary>
        public string DirName
        {
            get { return _DirName; }
            set { _DirName = value; }
        }

        private string _FileName;
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }


        public ManualProgresSet(string dirname, string filename)
        {
            _DirName = dirname;
            _FileName = filename;
        }


    }
}
