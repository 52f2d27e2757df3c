/*
 * Holds a device name and a numeric id, forcing the name to exactly 19 characters whenever it is
 * set.
 */
#region Using Directives



#endregion Using Directives
    
namespace TORTAZO.Elements
{
    public class DEVICE
    {
        // Devicename should be 20 chars (19 + 0 = "0")
        private string _DevName;
        
        // Should be 1.
        private int _DevId;

        #region Accessors

        public string DeviceName
        {
            get { return _DevName; }
            set
            {
                // Longer names are cut to 19 characters and shorter ones padded with spaces.
                // Example: "PDA" becomes "PDA" followed by 16 spaces. A null value throws.
                if (value.Length > 19)
                {
                    _DevName = value.Substring(0, 19).PadRight(19);
                    return;
                }
                _DevName = value.PadRight(19);
            }
        }

        public int DeviceId
        {
            get { return _DevId; }
            set { _DevId = value; }
        } 
        #endregion

        public DEVICE(string DeviceName, int id)
        {
            this.DeviceName = DeviceName;
            _DevId = id;
        }

    }
}
