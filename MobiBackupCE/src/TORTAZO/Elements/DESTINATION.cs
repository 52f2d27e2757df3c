/*
 * Describes where a restored item is written: to its original location, under a new file name or
 * under a new base directory. The replacement path is kept in NewDestination.
 */
#region Using Directives


#endregion Using Directives

namespace TORTAZO.Elements
{
    public class DESTINATION
    {
        /// <summary>
        /// Create file with path and attributes from stream.
        /// </summary>
        public enum Target
        {
            Original,
            NewFileName,
            NewDirectoryBase
        }

        private DESTINATION.Target _target;

        private string _newdest; // New destination file.

        public DESTINATION(Target target)
        {
            _target = target;
        }

        /// <summary>
        /// Copies both the target kind and the path from another instance; throws if target is
        /// null.
        /// </summary>
        public DESTINATION(DESTINATION target)
        {
            _target = target.Destination;
            _newdest = target.NewDestination;
        }

        #region Accessors

        public Target Destination
        {
            get { return _target; }
            set { _target = value; }
        }

        public string NewDestination
        {
            get { return _newdest; }
            set { _newdest = value; }
        } 
        #endregion
    }
}
