using System.IO;
using System.Security.Permissions;


namespace TORTAZO.IO
{
    /// <summary>
    /// Abstract class for header informations inside of a TORTAZO archive file. 
    /// </summary>
    public interface ABSTRACT_HEADER
    {

        void WriteToStream(BinaryWriter writer);
        void ReadFromStream(BinaryReader reader);

        /// <summary>
        /// Set the verification parameters
        /// </summary>
        /// <param name="verify"></param>
        void SetVerify(VERIFY verify);

        /// <summary>
        /// Gets the checksum validation parameter
        /// </summary>
        VERIFY Checksum {get;}

        void SetDataSectionIndexEntryPoint(long entrypoint);

        long IndexRef {get;}
        
        long LastIndexRef {get; set;}
        string SecurityCode { get; set; }
    }
}
