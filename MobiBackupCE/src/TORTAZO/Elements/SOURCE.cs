/*
 * Records an item's absolute byte position in the archive, which defaults to 0, and declares a
 * SourceType enum with the values Archive and PPC.
 */
#region Using Directives


#endregion Using Directives

namespace TORTAZO.Elements
{
    public class SOURCE
    {
        // Use Interface in further.
        public enum SourceType
        {
            Archive, PPC
        }

        /// <summary>
        /// Absolute Position at Archive
        /// </summary>
        private long _Position;

        public SOURCE()
        { 
        }
        

        #region Accessors

        
        public long Position
        {
            get { return _Position; }
            set { _Position = value; }
        } 
        #endregion
    }
}
